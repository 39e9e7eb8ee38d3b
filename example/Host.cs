/*
 * Command-line host that runs W25 flash algorithms against a simulated part. The arguments give
 * the algorithm, chip ID and die count, and then a list of flows; each flow takes a snapshot of
 * the job, blank-check/erase choice and settings named before it. One simulated part and one API
 * object are built once and shared by every flow, which run in order, each as a separate job on a
 * fresh algorithm instance. The algorithm's queue runs its own operation entries, but region
 * entries (blank check, program, verify, read) are carried out here by cutting data into slices.
 * Run turns known errors into a single output line and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoApi;
using AlgoApi.Simulation;
using AlgoBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoWinW25.Example
{
    /// <summary>
    /// The host's part, and no more: picks an algorithm, puts a simulated part in the socket and runs
    /// each flow as one job on it.
    /// usage: Algorithm [--chip XXXXXX] [--dies N] [--job N] [--bce N] [--set Name=Value]... flow...
    /// with flow: program [region=file]... | read region=file...
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// A flow's own copy of the options in force when its "program" or "read" word was parsed,
        /// so later options never reach it.
        /// </summary>
        private class Flow
        {
            public ExecutionFlowType Type;
            public int Job;
            public int Bce;
            public List<KeyValuePair<string, string>> Settings;
            /// <summary>
            /// Sorted by region index, so regions are passed to the queue in ascending order; a
            /// region index given twice keeps the last file.
            /// </summary>
            public SortedDictionary<int, string> Files = new SortedDictionary<int, string>();
        }

        /// <summary>
        /// Consecutive slices of a region with their own copy of the data.
        /// </summary>
        private class MultiSlice : IMultiSlice
        {
            /// <summary>
            /// Counted in slices, not bytes: Slices stores the byte offset divided by the slice
            /// size.
            /// </summary>
            public long SliceOffset { get; set; }
            public long NumberOfSlices { get; set; }
            public long Length => Data.Length;
            public byte[] Data { get; set; }
        }

        /// <summary>
        /// Returns 0 when every flow succeeds, 1 on a reported failure; exceptions of other types
        /// are not caught here.
        /// </summary>
        public static int Run(string[] args, TextWriter output)
        {
            try
            {
                return RunFlows(args, output);
            }
            catch (ViperException e)
            {
                output.WriteLine($"FAILED {e.ErrorCode}: {e.Message}");
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException || e is OverflowException)
            {
                output.WriteLine($"ERROR: {e.Message}");
            }
            return 1;
        }

        private static int RunFlows(string[] args, TextWriter output)
        {
            if (args.Length == 0)
            {
                throw new ArgumentException("usage: <Algorithm> [--chip XXXXXX] [--dies N] [--job N] [--bce N] [--set Name=Value]... program [<region>=<file>]... | read <region>=<file>...");
            }
            // The first argument must be the exact simple name of exactly one type in AlgoW25's
            // assembly that can be assigned to AlgoW25; no match gives "unknown algorithm".
            var type = typeof(AlgoW25).Assembly.GetTypes()
                .SingleOrDefault(t => t.Name == args[0] && typeof(AlgoW25).IsAssignableFrom(t))
                ?? throw new ArgumentException($"unknown algorithm {args[0]}");
            // This instance only supplies defaults and the description printed below; every job
            // creates its own instance in RunJob.
            var device = (AlgoW25)Activator.CreateInstance(type);
            // The algorithm's own chip ID is used unless --chip gives hex digits, e.g. "0A0B0C"
            // becomes the bytes 0x0A, 0x0B, 0x0C.
            byte[] chipId = device.ChipId;
            var dies = 1;
            int job = 0, bce = 0;
            var settings = new List<KeyValuePair<string, string>>();
            var flows = new List<Flow>();
            // Options are positional: "--job 2 program 0=a.bin --job 0 read 0=b.bin" programs with
            // job 2 and reads with job 0.
            for (var i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--chip":
                        chipId = Convert.FromHexString(args[++i]);
                        break;
                    case "--dies":
                        dies = int.Parse(args[++i]);
                        break;
                    case "--job":
                        job = int.Parse(args[++i]);
                        break;
                    case "--bce":
                        bce = int.Parse(args[++i]);
                        break;
                    case "--set":
                        // Splits at the first '=' only, so "Name=a=b" sets Name to "a=b".
                        var setting = args[++i].Split('=', 2);
                        settings.Add(new KeyValuePair<string, string>(setting[0], setting[1]));
                        break;
                    case "program":
                    case "read":
                        // Settings is copied with ToList, so a --set that comes after this flow
                        // does not reach it.
                        var flow = new Flow
                        {
                            Type = args[i] == "program" ? ExecutionFlowType.TypeProgramming : ExecutionFlowType.TypeRead,
                            Job = job,
                            Bce = bce,
                            Settings = settings.ToList()
                        };
                        // Takes following arguments as region files while they contain '=' and
                        // start with a digit; "program 0=a.bin 2=b.bin read 0=c.bin" gives the
                        // first flow regions 0 and 2. The loop advances i itself, so the outer
                        // loop resumes after the last file.
                        for (; i + 1 < args.Length && args[i + 1].Contains('=') && char.IsDigit(args[i + 1][0]); i++)
                        {
                            var file = args[i + 1].Split('=', 2);
                            flow.Files[int.Parse(file[0])] = file[1];
                        }
                        flows.Add(flow);
                        break;
                    default:
                        throw new ArgumentException($"unknown argument {args[i]}");
                }
            }

            // The part is sized from the algorithm's user pages times page size, and this part and
            // API instance serve every flow in order.
            var part = new SimulatedW25Part(chipId, device.NumUserPages * device.PageSize, dies);
            var api = new AlgoFpgaApiv04(part);
            output.WriteLine($"Algorithm: {type.Name} - {device.Name}");
            output.WriteLine($"Part names: {device.PartNamesString}");
            output.WriteLine($"Memory size: {device.MemorySize}");
            output.WriteLine($"Adapters: {device.AdapterListString}");
            output.WriteLine($"Footnotes: {device.FootNotes}");
            // Flows run in order, and the first failing job stops the rest.
            foreach (var flow in flows)
            {
                if (!RunJob(type, flow, api, output))
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// One job: a new instance of the algorithm, Init, Validate, power up, its queue, power down
        /// and the device info.
        /// </summary>
        private static bool RunJob(Type type, Flow flow, AlgoFpgaApiv04 api, TextWriter output)
        {
            output.WriteLine($"== {flow.Type} job {flow.Job}, blank check/erase {flow.Bce}");
            // A new instance per job, so settings and state from earlier jobs do not carry over to
            // the algorithm; the part and API are still shared.
            var algo = (AlgoW25)Activator.CreateInstance(type);
            var files = flow.Files;
            // Only program flows load their files, all of them before anything runs. Read flows
            // get no data, so their MemoryRanges list is empty and their Program and Verify
            // entries never match below.
            var data = flow.Type == ExecutionFlowType.TypeProgramming ? files.ToDictionary(f => f.Key, f => File.ReadAllBytes(f.Value)) : new Dictionary<int, byte[]>();
            // Each setting is first tried against a public writable member of the algorithm
            // itself, before Init so Init sees it. Names not found there are kept and tried
            // against the operations once Init has run.
            var operationSettings = flow.Settings.Where(s => !Set(algo, s.Key, s.Value)).ToList();
            algo.FpgaApi = api;
            algo.DutId = 1;
            algo.JobProcessEnum = (AlgorithmControlList)flow.Job;
            algo.JobBceProcessEnum = (JobBceProcessControlList)flow.Bce;
            // Each file becomes a range starting at offset 0 of its region, e.g. a 300-byte file
            // for region 1 gives MemoryRange(1, 0, 300).
            algo.MemoryRanges = data.Select(d => new MemoryRange(d.Key, 0, d.Value.Length)).ToList();
            algo.Init();
            // The loop exists only to throw at the first bad index. An index is bad when it has no
            // region, or when its loaded file is longer than the region's slice count times slice
            // size; && binds before ||.
            foreach (var index in files.Keys.Where(i => i >= algo.MemoryRegions.Count || data.ContainsKey(i) && data[i].Length > RegionSize(algo.MemoryRegions[i])))
            {
                throw new ArgumentException($"{type.Name} region {index} cannot take {files[index]}");
            }
            // Any stops at the first operation that accepts a setting, so only the first operation
            // in this order with a matching [Configurable] member is set. A null EraseOperation
            // simply never matches, because Set returns false for a null target.
            var operations = algo.PreRegionOperations.Concat(algo.PreRegionOperationsSet2).Concat(algo.PostRegionOperations)
                .Concat(algo.PostRegionOperationsSet2).Append(algo.EraseOperation).ToList();
            foreach (var setting in operationSettings)
            {
                if (!operations.Any(operation => Set(operation, setting.Key, setting.Value, typeof(ConfigurableAttribute))))
                {
                    throw new ArgumentException($"{type.Name} has no setting {setting.Key}");
                }
            }

            var errors = new Collection<DriverValidationError>();
            // Validate returns true when the job is invalid; the errors are printed in either
            // case.
            var invalid = algo.Validate(ref errors);
            foreach (var error in errors)
            {
                output.WriteLine($"Validation: {error}");
            }
            if (invalid)
            {
                output.WriteLine("FAILED: validation - the job does not start");
                return false;
            }

            // A program flow with no files still passes region 0, so region-independent steps such
            // as erase still run, while its Program and Verify entries find no data and do
            // nothing.
            var regions = (flow.Type == ExecutionFlowType.TypeProgramming && files.Count == 0 ? new[] { 0 } : files.Keys.ToArray());
            Queue<DriverOperation> queue;
            try
            {
                // A failure to build the queue ends the job before power-up.
                queue = algo.ConstructOperationQueue(flow.Type, regions);
            }
            catch (ViperException e)
            {
                output.WriteLine($"FAILED {e.ErrorCode}: {e.Message}");
                return false;
            }

            var ok = true;
            // Outside the try block, so a failing power-up throws on to Run, which reports it and
            // returns 1.
            algo.PowerUp.Run();
            try
            {
                // Set by a SmartEraseBlankCheck entry and read by a later erase entry; it keeps
                // its last value for the rest of the queue.
                var skipErase = false;
                foreach (var entry in queue)
                {
                    // Prints the operation name or, for region entries, the region list, e.g.
                    // "Program: 0,2".
                    output.WriteLine($"  {entry.Type}: {entry.Operation?.Name ?? string.Join(",", entry.Regions ?? new int[0])}");
                    if (entry.Operation != null)
                    {
                        // A reference comparison: only the algorithm's own EraseOperation can be
                        // skipped, and every other operation always runs.
                        if (skipErase && entry.Operation == algo.EraseOperation)
                        {
                            output.WriteLine("    skipped: already blank");
                        }
                        else
                        {
                            entry.Operation.Run();
                        }
                        continue;
                    }
                    // The sequence is lazy, so the All below blank-checks regions one at a time
                    // and stops at the first region that is not blank.
                    var entryRegions = (entry.Regions ?? new int[0]).Select(index => (index, region: (MemoryRegionV3)algo.MemoryRegions[index]));
                    if (entry.Type == DriverOperationType.SmartEraseBlankCheck)
                    {
                        // The erase that follows is skipped when every region is already blank.
                        skipErase = entryRegions.All(r => IsBlank(r.region, api));
                        continue;
                    }
                    foreach (var (index, region) in entryRegions)
                    {
                        // Entry types with no case here are passed over. Program and Verify act
                        // only on regions that have loaded data.
                        switch (entry.Type)
                        {
                            case DriverOperationType.BlankCheck:
                                BlankCheck(region, api);
                                break;
                            case DriverOperationType.Program when data.ContainsKey(index):
                                // Program uses the region's first IConsumeData operation and
                                // Verify its first IConsumeDataV3 operation, in the order of the
                                // region's Operations list.
                                Write(region, region.Operations.OfType<IConsumeData>().First(), data[index], api);
                                break;
                            case DriverOperationType.Verify when data.ContainsKey(index):
                                Compare(region, region.Operations.OfType<IConsumeDataV3>().First(), data[index], api);
                                break;
                            case DriverOperationType.Read:
                                // The file gets the whole region, whatever size the file had
                                // before.
                                File.WriteAllBytes(files[index], Read(region));
                                break;
                        }
                    }
                }
            }
            catch (ViperException e)
            {
                // A failing entry stops the rest of the queue; the finally block still powers
                // down, and any other exception type propagates after power-down.
                output.WriteLine($"FAILED {e.ErrorCode}: {e.Message}");
                ok = false;
            }
            finally
            {
                algo.PowerDown.Run();
            }
            // Printed even after a failed queue, since the failure was caught above.
            output.WriteLine($"Device info: {algo.CollectDeviceInfo()}");
            return ok;
        }

        /// <summary>
        /// Sets a public setting of target by name, or only one marked with the attribute given;
        /// false when there is none.
        /// </summary>
        private static bool Set(object target, string name, string value, Type attribute = null)
        {
            // The name is matched exactly among public instance members. The first writable
            // property or field is taken, and when an attribute is given, only a member marked
            // with it. A null target gives false.
            var member = target?.GetType().GetMember(name, BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => (m is PropertyInfo p && p.CanWrite || m is FieldInfo) && (attribute == null || m.IsDefined(attribute)));
            if (member == null)
            {
                return false;
            }
            var memberType = member is PropertyInfo property ? property.PropertyType : ((FieldInfo)member).FieldType;
            // A bool is parsed with bool.Parse. A "0x" prefix is parsed as a hex ulong and then
            // converted, so "0x1F" into a byte gives 31, while "0x1FF" overflows a byte and
            // reaches Run as an error. Anything else is converted with the invariant culture, so
            // "1.5" reads the same in any locale.
            object converted = memberType == typeof(bool) ? bool.Parse(value)
                : value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ChangeType(ulong.Parse(value.Substring(2), NumberStyles.HexNumber), memberType)
                    : Convert.ChangeType(value, memberType, CultureInfo.InvariantCulture);
            if (member is PropertyInfo p2)
            {
                p2.SetValue(target, converted);
            }
            else
            {
                ((FieldInfo)member).SetValue(target, converted);
            }
            return true;
        }

        /// <summary>
        /// The data as slices of the region's slice size, padded with the blank value, at most
        /// MaxSubRangeSize bytes each.
        /// </summary>
        private static IEnumerable<MultiSlice> Slices(MemoryRegionV3 region, byte[] data)
        {
            var sliceSize = region.SliceSizeBytes;
            // Rounds up to whole slices and fills the tail with the blank value: with 256-byte
            // slices, 600 bytes of data become 768 bytes, and bytes 600 to 767 are blank. Empty
            // data gives no slices.
            var padded = new byte[(data.Length + sliceSize - 1) / sliceSize * sliceSize];
            Array.Fill(padded, region.BlankValue);
            data.CopyTo(padded, 0);
            // MaxSubRangeSize is rounded down to whole slices but kept to at least one slice:
            // "512" gives 512-byte chunks, and "100" gives 256. Without the feature, everything
            // goes as one chunk.
            var chunk = region.RegionFeatures.TryGetValue("MaxSubRangeSize", out var max) ? Math.Max(sliceSize, long.Parse(max) / sliceSize * sliceSize) : padded.Length;
            for (long offset = 0; offset < padded.Length; offset += chunk)
            {
                var length = Math.Min(chunk, padded.Length - offset);
                // From the 768 bytes with 512-byte chunks this yields (SliceOffset 0, 2 slices)
                // and then (SliceOffset 2, 1 slice). Each slice gets its own array, which Read
                // fills and then copies back.
                yield return new MultiSlice { SliceOffset = offset / sliceSize, NumberOfSlices = length / sliceSize, Data = padded.AsSpan((int)offset, (int)length).ToArray() };
            }
        }

        /// <summary>
        /// The range is opened at slice 0, because transfers always cover the region from its
        /// start, and only when the operation also implements ISliceOperation.
        /// </summary>
        private static void Write(MemoryRegionV3 region, IConsumeData operation, byte[] data, AlgoFpgaApiv04 api)
        {
            (operation as ISliceOperation)?.BeginRange(region, 0);
            Transfer(region, data, api, operation.BeginWrite, operation.EndWrite);
            (operation as ISliceOperation)?.EndRange();
        }

        /// <summary>
        /// Like Write, but through the V3 interfaces, closing the range with an empty CRC list.
        /// </summary>
        private static void Compare(MemoryRegionV3 region, IConsumeDataV3 operation, byte[] data, AlgoFpgaApiv04 api)
        {
            (operation as ISliceOperationV3)?.BeginRange(region, 0);
            Transfer(region, data, api, operation.BeginWrite, operation.EndWrite);
            (operation as ISliceOperationV3)?.EndRange(new int[0]);
        }

        /// <summary>
        /// Hands each slice's data to the API between the operation's BeginWrite and EndWrite.
        /// </summary>
        private static void Transfer(MemoryRegionV3 region, byte[] data, AlgoFpgaApiv04 api, Action<IMultiSlice> beginWrite, Action<IMultiSlice> endWrite)
        {
            foreach (var slice in Slices(region, data))
            {
                // For each slice, the data is handed to the API between the operation's begin and
                // end, so each end call covers exactly the slice its begin announced.
                beginWrite(slice);
                api.WriteSliceData(slice.Data);
                endWrite(slice);
            }
        }

        /// <summary>
        /// The whole region against its blank check operation's repeat data.
        /// </summary>
        private static void BlankCheck(MemoryRegionV3 region, AlgoFpgaApiv04 api)
        {
            var operation = region.BlankCheckOperation.OfType<IRepeatDataV3>().First();
            var pattern = operation.RepeatData;
            // Builds the expected image by repeating the pattern across the whole region, cutting
            // the last copy short: a 256-byte pattern over 1000 bytes gives 3 full copies and 232
            // bytes.
            var data = new byte[RegionSize(region)];
            for (var i = 0; i < data.Length; i += pattern.Length)
            {
                pattern.AsSpan(0, Math.Min(pattern.Length, data.Length - i)).CopyTo(data.AsSpan(i));
            }
            // The blank check is a compare against that image through the check operation, so a
            // region that is not blank shows up as whatever that operation throws.
            Compare(region, operation, data, api);
        }

        private static long RegionSize(IMemoryRegion region)
        {
            // E.g. 4096 slices of 256 bytes give 1048576 bytes.
            return region.NumberOfSlices * region.SliceSizeBytes;
        }

        /// <summary>
        /// True when the blank check passes; only a ViperException counts as not blank, and other
        /// exceptions pass through.
        /// </summary>
        private static bool IsBlank(MemoryRegionV3 region, AlgoFpgaApiv04 api)
        {
            try
            {
                BlankCheck(region, api);
                return true;
            }
            catch (ViperException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the whole region through its first IProduceData operation, slice by slice.
        /// </summary>
        private static byte[] Read(MemoryRegionV3 region)
        {
            var operation = region.Operations.OfType<IProduceData>().First();
            var data = new byte[RegionSize(region)];
            operation.BeginRange(region, 0);
            // Slices builds its padded copy of the still-zero buffer before any slice is read, so
            // copying results back into data does not change later slices. The region size is a
            // whole number of slices, so no padding is added.
            foreach (var slice in Slices(region, data))
            {
                operation.Read(slice);
                // SliceOffset is in slices, so it is scaled back to bytes for the copy.
                slice.Data.CopyTo(data, slice.SliceOffset * region.SliceSizeBytes);
            }
            operation.EndRange();
            return data;
        }
    }
}
