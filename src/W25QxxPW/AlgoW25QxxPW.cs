/*
 * Configures a driver for one 64-Mbit serial NOR flash part and builds the sequence of operations
 * that programs, verifies or reads it. The constructor sets the device constants and derives the
 * addressing mode, the driver id and the footnote text from them. Init copies those values into
 * one settings object and creates the flash region, three security register regions, and the
 * pre-region, post-region and erase operations; all of these share that settings object and the
 * FPGA API. ConstructOperationQueue picks pre-region operations by list index, so Init must run
 * first and must keep its Add order. CollectDeviceInfo reports the values gathered during a run as
 * JSON and then resets them for the next run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using ViperExceptions;
using AlgoEvroliaBase;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoWinW25.W25QxxRx;

namespace AlgoWinW25.W25QxxPW
{
    public class AlgoW25QxxPW : AlgoW25
    {
        public AlgoW25QxxPW()
        {
            Name = "Winbond W25 SPI support";
            DriverFeature = "Flash and 3 * 256Bytes Security Register, Status Register 1, 2, and 3";
            Keywords = "Serial NOR Flash";
            ReleaseStatus = DriverReleaseStatus.InDevelopment;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            Manufacturer = ManufacturerList.Winbond;

            DeviceId = 0x10411;
            MemorySize = "64MBit";
            DeviceMenuName = "W25Q64PWSSIQ";
            PartNamesString = "W25Q64PWSSIQ";
            DevicePackage = "SO8";
            AdapterListString = "130104,330104";

            W25CheckFactoryQeBit = true;
            // NumUserPages drives three things: Support4ByteAddressing below, the choice of Status
            // Register 1 footnote, and the 131072 checks in ConstructOperationQueue.
            NumUserPages = 32768; //64Mb
            ChipId = new byte[] {0xEF, 0x60, 0x17 };

            W25StatusRegisterDefault = new byte[] { 0x00, 0x06, 0x40 };
            W25StatusRegisterMask = new byte[] { 0xFC, 0x7E, 0x68 };
            // With 32768 pages this comparison is false, so Init keeps the 3-byte command
            // descriptors.
            Support4ByteAddressing = (NumUserPages >= 131072);

            // DriverId is computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor as
            // assigned above, so those assignments must come before this line.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            IoVoltage = VoltageLevel.V1_8;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.MHz25;

            FootNotes = "Register definition: ";

            // Exactly 131072 pages selects the first layout. The 32768 set above takes the else
            // branch, which lists a Sector Protect bit and three block protection bits.
            if (this.NumUserPages == 131072)
            {
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                     "  Bit        Name                               Settings:    \r\n" +
                     "   7         Status Register Protect            0: Disabled (Default), 1: Enabled\r\n" +
                     "   6         Tob/Bottom Protection              0: Top (Default), 1: Bottom\r\n" +
                     "  5-2        Block Protection Bits[3:0]         See Protected Area table";
            }
            else
            {
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                     "  Bit        Name                               Settings:    \r\n" +
                     "   7         Status Register Protect            0: Disabled (Default), 1: Enabled\r\n" +
                     "   6         Sector Protect                     0: 64k Sectors (Default), 1: 4k Sectors\r\n" +
                     "   5         Tob/Bottom Protection              0: Top (Default), 1: Bottom\r\n" +
                     "  4-2        Block Protection Bits[2:0]         See Protected Area table";
            }

            FootNotes += "\r\n\r\nStatus Register 2: S15 - S8\r\n" +
                     "  Bit        Name                               Settings:    \r\n" +
                     "   14        Complement Protect                 0: Non-reversed (Default), 1: Reversed \r\n" +
                    " 13-11       Security Register Lock Bits 3-1    0: Unlocked (Default), 1: Locked (OTP)\r\n" +
                    "   10        SFDP Security Register             1: Default Locked (OTP)\r\n";

            // Bit 0x02 of the second default byte chooses the Quad Enable line. With the default
            // 0x06 the test passes, so the footnote reads permanently enabled.
            if ((this.W25StatusRegisterDefault[1] & 0x02) == 0x02)
            {
                FootNotes += "   9         Quad Enable                        1: Permanently Enabled";
            }
            else
            {
                FootNotes += "   9         Quad Enable                        0: Disabled (Default), 1: Enabled";
            }

            FootNotes += "\r\n\r\nStatus Register 3: S23 - S16\r\n" +
                         "  Bit        Name                               Settings:";

            // Lines for Status Register 3 appear only for bits set in the third mask byte. With
            // 0x68 the 0x80 and 0x06 tests fail and the 0x08 test passes, so Recovery for Erase is
            // the only optional line, next to the drive strength line that is always listed.
            if ((this.W25StatusRegisterMask[2] & 0x80) == 0x80)
            {
                FootNotes += "\r\n   23        Hold/Reset                         0: Hold (Default), 1: Reset";

            }
            FootNotes += "\r\n 22-21       Output Drive Strength 1-0          00: 25-ohm, 01: 33-ohm, 10: 50-ohm (Default), 11: 100-ohm";

            if ((this.W25StatusRegisterMask[2] & 0x08) == 0x08)
            {
                FootNotes += "\r\n   19        Recovery for Erase                 0: Disabled (Default), 1: Enabled";
            }

            if ((this.W25StatusRegisterMask[2] & 0x06) == 0x06)
            {
                FootNotes += "\r\n   18        Write Protect Selection            0: Individual Block Lock Bits Disabled (Default) 1: Individual Block Lock Bits Enabled\r\n" +
                             "   17        Power-Up Address Mode              0: 3-Byte Mode (Default) 1: 4-Byte Mode\r\n";
            }

            PinResourceFilter = new string[] { "EX1&SKIP","EX9","EX10","EX11","EX12", "EX18&SKIP" };
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// This value is copied into Parameters when Init builds it, so a change made after Init
        /// does not reach the settings the operations hold.
        /// </summary>
        [Configurable]
        public bool W25CheckFactorySfdpBit { get; set; }

        public override void Init()
        {
            // The adapter and part name lists are parsed here from the strings set in the
            // constructor.
            this.AdapterIds = CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // Every region and operation created below receives this same FpgaApiV04 reference and
            // the Parameters object built next.
            FpgaApiV04 = this.FpgaApi as AlgoFpgaApiv04;
            // These descriptors use the 3-byte forms by default. The 4-byte block below swaps each
            // opcode (0x3B to 0x3C, 0x6B to 0x6C, 0x32 to 0x34) and changes the sixth argument
            // from 3 to 4.
            SQspiCommandParameters fastReadDualCmdParams = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters fastReadQuadCmdParams = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters pageProgramQuadCmdParams = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            if (Support4ByteAddressing)
            {
                fastReadDualCmdParams = new SQspiCommandParameters("Fast Read Dual", 0x3C, 1, 1, 2, 4, 0, 8);
                fastReadQuadCmdParams = new SQspiCommandParameters("Fast Read Quad", 0x6C, 1, 1, 4, 4, 0, 8);
                pageProgramQuadCmdParams = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
            }

            // The security register descriptors keep their opcodes in both addressing modes; only
            // the sixth argument changes, from 3 to 4.
            SQspiCommandParameters readSecurityRegCmdParams = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters writeInformationRowCmdParams = new SQspiCommandParameters("Write Information Row", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            if (Support4ByteAddressing)
            {
                readSecurityRegCmdParams = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 4, 0, 8);
                writeInformationRowCmdParams = new SQspiCommandParameters("Write Information Row", 0x42, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
            }

            // Parameters is a snapshot of the device values at this point and is shared by every
            // region and operation. CollectDeviceInfo later reads run results such as UniqueId,
            // the status registers and Failures back from it.
            Parameters = new AlgoW25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,

                OtpPageSize = 256,
                CheckFactoryQeBit = W25CheckFactoryQeBit,
                CheckFactoryAdpBit = false,
                SecurityRegisterEnabled = true,
                        W25StatusRegisterDefault = W25StatusRegisterDefault,
        W25StatusRegisterMask = W25StatusRegisterMask,
        StatusRegisterCount = 3,
        Support4ByteAddressing = Support4ByteAddressing,
        W25CheckFactorySfdpBit = W25CheckFactorySfdpBit,
    };

        // Only the flash region gets a MaxSubRangeSize property. The security registers below
        // receive a new, empty dictionary.
        IDictionary<string, string> regionProperties = new Dictionary<string, string>();
        regionProperties.Add("MaxSubRangeSize", "2097152");
            this.FlashCrc32 = new AlgoEvroliaBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, regionProperties, FpgaApiV04, Parameters, fastReadDualCmdParams, fastReadQuadCmdParams, pageProgramQuadCmdParams);
            this.MemoryRegions.Add(this.FlashCrc32);

            regionProperties = new Dictionary<string, string>();
            // The three security register regions share one empty property dictionary and the same
            // command descriptors. They differ only in name and in the final argument: 0x10, 0x20
            // and 0x30.
            SecurityRegister1 = new AlgoW25SecurityRegister("Security Register 1", 1, regionProperties, FpgaApiV04, Parameters, readSecurityRegCmdParams, writeInformationRowCmdParams, 0x10);
            this.MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoW25SecurityRegister("Security Register 2", 1, regionProperties, FpgaApiV04, Parameters, readSecurityRegCmdParams, writeInformationRowCmdParams, 0x20);
            this.MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoW25SecurityRegister("Security Register 3", 1, regionProperties, FpgaApiV04, Parameters, readSecurityRegCmdParams, writeInformationRowCmdParams, 0x30);
            this.MemoryRegions.Add(SecurityRegister3);

            this.PowerUp = new AlgoEvroliaBase.StdOperations.PowerUpOperation(FpgaApiV04, Parameters);
            this.PowerDown = new AlgoEvroliaBase.StdOperations.PowerDownOperation(FpgaApiV04, Parameters);

            // The order of these Add calls fixes the indices: 0 IdCheck, 1 ReadUniqueId, 2
            // CheckSecurityRegisterProtection, 3 ClearStatusRegister, 4 ReadStatusRegister, 5
            // ClearFlexBlocks, 6 4ByteAddressMode. ConstructOperationQueue enqueues by these
            // indices, so inserting or reordering entries here changes which operation each step
            // runs.
            this.PreRegionOperations.Add(new AlgoEvroliaBase.StdOperations.AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));
            this.PreRegionOperations.Add(new global::AlgoW25.AlgoW25ReadUniqueId(FpgaApiV04, Parameters));
            this.PreRegionOperations.Add(new AlgoW25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // The second status value is ORed with 0x02, so that bit is always passed set. With
            // the default 0x06 the value stays 0x06.
            this.PreRegionOperations.Add(new AlgoW25ClearStatusRegister(FpgaApiV04, Parameters, (byte)Parameters.StatusRegisterCount, Parameters.W25StatusRegisterDefault[0], (byte)(Parameters.W25StatusRegisterDefault[1] | 0x02), Parameters.W25StatusRegisterDefault[2], 0xC7));
            this.PreRegionOperations.Add(new AlgoW25ReadStatusRegister(FpgaApiV04, Parameters));
            this.PreRegionOperations.Add(new AlgoW25QxxRx_ClearFlexBlocks(FpgaApiV04, Parameters));
            this.PreRegionOperations.Add(new AlgoW25QxxRx_4ByteAddressMode(FpgaApiV04, Parameters));

            // This is the single post operation. It is queued on every read and on programming
            // runs only when it is Enabled.
            this.PostRegionOperations.Add(new AlgoW25StatusRegister3Bytes(FpgaApiV04, Parameters));
            // Erase is kept out of the pre-region list. It is queued only by the erase choices in
            // ConstructOperationQueue.
            this.EraseOperation = new AlgoW25QxxRx_Erase(FpgaApiV04, Parameters);
        }



        /// <summary>
        /// Formats the run results as strings, nests them under keysValues beside an empty
        /// keysUnits object, and serializes the whole object with Newtonsoft.Json. The JSON is
        /// logged and also returned.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            string dutId = String.Format("{0:X2}", DutId);
            string chipIdL = String.Format("{0:X2}", Parameters.ChipId[0]);
            // The first chip id byte is reported alone as chipIdL and the other two,
            // space-separated, as chipIdH. With the constructor's bytes, chipIdH is "60 17".
            string chipIdH = String.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);
            string uniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            string statusRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming);
            string statusRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming);
            string programmedBytes = String.Format("{0:X8}", Parameters.ProgrammedBytes);

            // Fixed-length prefixes are taken before trimming: 24 characters of the unique id, and
            // StatusRegisterCount * 3 characters of each status register string, which is 9 for
            // three registers.
            var keysValues = new
            {
                dutId = dutId.TrimEnd(' '),
                chipIdL = chipIdL.TrimEnd(' '),
                chipIdH = chipIdH.TrimEnd(' '),
                uniqueId = uniqueId.Substring(0, 24).TrimEnd(' '),
                statusRegisterBeforeProgramming = statusRegisterBeforeProgramming.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
                statusRegisterAfterProgramming = statusRegisterAfterProgramming.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
                programmedBytes = programmedBytes.TrimEnd(' '),
                failures = Parameters.Failures.TrimEnd(' ')
            };

            var keysUnits = new { };

            var dataCollect = new
            {
                keysValues,
                keysUnits
            };

            var jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(dataCollect);
            BaseAlgo.Logger.Info("{0}", jsonResult);

            // Clearing happens after serialization, so the logged JSON keeps this run's values.
            // The next run then starts from zeroed buffers, zero programmed bytes and a Failures
            // value of "None".
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";
            return jsonResult;
        }

        /// <summary>
        /// Builds the ordered steps for one run. It reads PreRegionOperations by index and writes
        /// Parameters.JobOperation, so Init must have run first.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // With an enabled region, jobProcess 0 queues program then verify, and 1 queues verify
            // alone.
            int jobProcess = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.TypeProgramming)
            {
                // Process value 0 means a program job; every other value is treated as a verify
                // job for the status steps below.
                Parameters.JobOperation = (jobProcess == 0) ?
                    JobOperation.Program :
                    JobOperation.Verify;

                queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[0], null)); //IdCheck
                queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[1], null)); //ReadUniqueId
                queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[4], null)); //ReadStatusRegister

               // With the constructor's 32768 pages this check and the other 131072 checks are
               // false, so this part gets no address-mode or flex-block steps.
               if (this.NumUserPages >=131072)
                {
                queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[6], null)); //4ByteAddressing
                } 

                // Security register protection check and status register reset run only for a
                // program job, after the status register has been read.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    if (this.NumUserPages >=131072)
                    {
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[5], null)); //ClearFlexBlocks
                    }
                    // The security register protection check is queued ahead of the status
                    // register reset, and both follow ReadStatusRegister, so the status read sees
                    // the device as it was before the reset.
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[2], null)); // CheckSecurityRegisterProtection
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[3], null)); //ClearStatusRegister
                }

                // 4 adds a smart erase blank check, then erase and blank check; 3 adds erase and blank
                // check; 1 adds erase only; 2 adds blank check only. Any other value adds none of
                // these.
                int jobBce = Convert.ToInt32(JobBceProcessEnum);

                // Example: jobBce 3, jobProcess 0 and one enabled region queue IdCheck,
                // ReadUniqueId, ReadStatusRegister, CheckSecurityRegisterProtection,
                // ClearStatusRegister, Erase, BlankCheck, Program and Verify, followed by the
                // enabled post operations.
                if (jobBce == 4)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions)); //Smart Erase Blank Check
                }

                if ((jobBce == 4) || (jobBce == 3) || (jobBce == 1))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }

                if ((jobBce == 4) || (jobBce == 3) || (jobBce == 2))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // With no enabled region the programming flow does not throw; it just queues no
                // program or verify step. A jobProcess other than 0 or 1 also queues neither step,
                // even though JobOperation was set to Verify.
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    switch (jobProcess)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;

                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }

            }
            else if (type == ExecutionFlowType.TypeRead)
            {
                // The read flow queues no status register read, reset, erase or blank check, only
                // the identification steps and the read itself.
                Parameters.JobOperation = JobOperation.Read;

                queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[0], null)); //IdCheck
                queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[1], null)); //ReadUniqueId
               if (this.NumUserPages >=131072)
                    {
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, PreRegionOperations[6], null)); //4ByteAddressing
                }

                // Unlike the programming flow, the read flow refuses to run without a region,
                // since its only region step is the read.
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }

                else
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.AlgoCsmFailureGeneralFailure, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            foreach (IRun operation in this.PostRegionOperations)
            {
                // Outside the read flow, only enabled post operations are queued. The operations run in
                // the order they were added.
                if (operation.Enabled || type == ExecutionFlowType.TypeRead) //post operations are always added on read
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionIndependentRun, operation, null));
                }
            }

            return queue;
        }

        /// <summary>
        /// CheckForSecurityRegisterData runs on the requested memory ranges before the operation
        /// lists are checked. The returned result and the errors come from ValidateOperations
        /// alone.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            CheckForSecurityRegisterData(MemoryRanges);

            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }


    }
}
