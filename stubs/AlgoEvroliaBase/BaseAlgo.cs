// Stand-in for the device-programmer host framework's algorithm base class and SPI settings.
// Written from the plug-in's callers and from what the host's part (example/) needs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoEvroliaBase
{
    /// <summary>
    /// Settings the operations share for one job.
    /// </summary>
    public class StdSpiAlgorithmSettings
    {
        public int DutId;
        public int PageSize;
        public long NumUserPages;
        public ClockFrequency ClockSpeed;
        public int DataWidth;
        public int DataMode;
        public VoltageLevel IoVoltage;
        public int InitTimeoutMs;
        public int BusyTimeoutMs;
        public int EraseTimeoutMs;
        public byte[] ChipId;
        public byte BlankState;
        public byte StatusRegisterMask = 0xFF;
        public bool Support4ByteAddressing;
        public JobOperation JobOperation;
    }

    /// <summary>
    /// A device algorithm as the host lists and runs it: the device description set by the
    /// constructor, the regions and operations built by Init, and the job the host selects.
    /// </summary>
    public abstract class BaseAlgo
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public uint DriverId { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; } = new List<string>();
        public string AdapterListString { get; set; }
        public List<uint> AdapterIds { get; set; } = new List<uint>();
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }

        public long NumUserPages { get; set; }
        public int PageSize { get; set; } = 256;
        public byte BlankState { get; set; } = 0xFF;
        public byte[] ChipId { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public bool Support4ByteAddressing { get; set; }
        public byte StatusRegisterMask { get; set; } = 0xFF;
        public int BpBits { get; set; }

        // Set by the host for each job.
        public IAlgoApi FpgaApi { get; set; }
        public int DutId { get; set; }
        public AlgorithmControlList JobProcessEnum { get; set; }
        public JobBceProcessControlList JobBceProcessEnum { get; set; }
        public IList<MemoryRange> MemoryRanges { get; set; } = new List<MemoryRange>();

        // Built by Init.
        public List<IMemoryRegion> MemoryRegions { get; } = new List<IMemoryRegion>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        public abstract void Init();

        /// <summary>
        /// True when the job must not start.
        /// </summary>
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string CollectDeviceInfo();

        /// <summary>
        /// "120104,220117" gives the adapter IDs 120104 and 220117.
        /// </summary>
        protected List<uint> CreateAdapterListFromAdapterString(string adapters)
        {
            return Split(adapters).Select(uint.Parse).ToList();
        }

        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return Split(partNames).ToList();
        }

        private static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>
        /// The device ID in the upper bits, then type version, version and flavor, 4 bits each.
        /// </summary>
        protected uint CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((uint)deviceId << 12) | (uint)((algoTypeVersion & 0xF) << 8) | (uint)((version & 0xF) << 4) | (uint)(algoFlavor & 0xF);
        }

        /// <summary>
        /// Validates every operation of the lists; true when an operation reported an error.
        /// </summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params IList<IRun>[] operationLists)
        {
            var failed = false;
            foreach (var operation in operationLists.SelectMany(list => list))
            {
                failed |= operation.Validate(errors);
            }
            return failed;
        }

        /// <summary>
        /// Init must have left the pre-region operations in place, with none missing.
        /// </summary>
        protected void AssertPreAlgoStackInTact()
        {
            if (PreRegionOperations.Count == 0 || PreRegionOperations.Any(operation => operation == null))
            {
                throw new ViperException(ErrorCodes.InternalError, "Pre-region operation stack is not intact - Init has not built it");
            }
        }
    }
}
