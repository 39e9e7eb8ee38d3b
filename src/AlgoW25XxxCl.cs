/*
 * Describes one serial NOR flash part to the driver framework and builds the operation queue for a
 * job. The constructor fills in the identification, timing, register and footnote fields. Init
 * turns those fields into adapter and part lists, SPI command descriptors, one shared settings
 * object, and the operation objects that use it. ConstructOperationQueue then picks from those
 * objects in a fixed order, based on the flow type and the job enums, so Init must run first.
 * CollectDeviceInfo reports the unique ID held in the shared settings as JSON, and Validate passes
 * the operation lists to the base checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using Newtonsoft.Json;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

#pragma warning disable 1591

namespace AlgoWinW25
{
    public class AlgoW25XxxCl : AlgoW25
    {
        public AlgoW25XxxCl()
        {
            Name = "Winbond W25 SPI support";
            DriverFeature = "Flash and Status Register";
            AlgoTypeVersion = 0x00000001;
            Version = 0x00000001;
            AlgoFlavor = 0x00;
            Keywords = "Serial NOR Flash";
            DeviceId = 0xA9BC;
            MemorySize = "4MBit";
            Manufacturer = ManufacturerList.Winbond;
            DeviceMenuName = "W25X40CLUXIG";
            PartNamesString = "W25X40CLUXIG";
            DevicePackage = "USON8";
            AdapterListString = "120122";
            NumUserPages = 0x00000800;
            // Following tstKeyStsRegisterMask and tstKeyBpBits should be updated manully. No consistent register layout across device family.
            StatusRegisterMask = 0xBC;
            BpBits = 3;
            IoVoltage = VoltageLevel.V3_3;
            ChipId = new byte[] { 0xEF, 0x30, 0x13 };
            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so all
            // four are assigned before this line, and changing any of them changes the ID.
            DriverId = (byte)CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.MHz6;
            FootNotes = "Register definition: ";
            // The footnote text depends on BpBits. With BpBits = 3 only the second block is
            // appended, and any value other than 2 or 3 leaves FootNotes as just the heading.
            if (BpBits == 2)
            {
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                                 "  Bit        Name                            Settings:    \r\n" +
                                 "   7         Status Register Protect         0: Disabled(Default), 1: Enabled\r\n" +
                                 "   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM\r\n" +
                                 "  3-2        Block Protection Bits[1:0]      See Protected Area table";
            }
            if (BpBits == 3)
            {
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                                 "  Bit        Name                            Settings:    \r\n" +
                                 "   7         Status Register Protect         0: Disabled(Default), 1: Enabled\r\n" +
                                 "   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM\r\n" +
                                 "  4-2        Block Protection Bits[2:0]      See Protected Area table";
            }
            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        public override void Init()
        {
            // The lists are rebuilt from the string fields set in the constructor, so any change
            // to AdapterListString or PartNamesString must happen before Init.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // If FpgaApi is not an AlgoFpgaApiv04, the as-cast leaves FpgaApiV04 null, and every
            // operation built below receives that value.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            const uint PAGE_PROGRAM_COMMAND = 0x2;

            SQspiCommandParameters readCommand = new SQspiCommandParameters("Fast Read Dual", 0x3b, 0x01, 0x01, 0x02, 0x03, 0x00, 0x08);


            SQspiCommandParameters pageProgramCommand = new SQspiCommandParameters("Page Programming", PAGE_PROGRAM_COMMAND, 0x01, 0x01, 0x01, 0x03, 0x00, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);

            // This one settings object is shared by every operation created below. It copies this
            // instance's values at Init time, so later changes to the driver's own fields do not
            // reach it. ConstructOperationQueue later writes JobOperation into it.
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
                SecurityRegisterEnabled = SecurityRegisterEnabled,
                StatusRegisterMask = StatusRegisterMask
            };

            //***********   CreateOperations   ***********
            #region Region: Flash
            IDictionary<string, string> opArgs = new Dictionary<string, string>();
            opArgs.Add("MaxSubRangeSize", "4194304"); // 4 * 1024 * 1024

            // The same read command is passed for both read arguments, and the page program
            // command for writing.
            FlashCrc32 = new AlgoEvroliaBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, opArgs, FpgaApiV04, Parameters, readCommand, readCommand, pageProgramCommand);
            MemoryRegions.Add(FlashCrc32);
            #endregion
            PowerUp = new AlgoEvroliaBase.StdOperations.PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new AlgoEvroliaBase.StdOperations.PowerDownOperation(FpgaApiV04, Parameters);
            // The order of these three Adds fixes the indexes 0, 1 and 2 that
            // ConstructOperationQueue reads directly, so inserting or reordering here changes
            // which operation each job runs.
            PreRegionOperations.Add(new AlgoEvroliaBase.StdOperations.AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new global::AlgoW25.AlgoW25ReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoEvroliaBase.StdOperations.ClearStatusRegister(FpgaApiV04, Parameters, 0x00));
            // This is the only post-region operation. ConstructOperationQueue appends it at the
            // end of every queue when it is enabled, and always for a read.
            PostRegionOperations.Add(new AlgoEvroliaBase.StdOperations.StatusRegister(FpgaApiV04, Parameters, 0x00));
            EraseOperation = new AlgoW25Erase(FpgaApiV04, Parameters);
        }

        public override string CollectDeviceInfo()
        {
            // The unique ID buffer comes from Parameters at the time of the call. An empty
            // DeviceInfo is paired with it, and the pair is serialized to a JSON string.
            var uniqueId = new UniqueIdRecord<string>(FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId));
            var deviceInfo = new DeviceInfo();
            return JsonConvert.SerializeObject(new DeviceInfoReport<UniqueIdRecord<string>, DeviceInfo>(uniqueId, deviceInfo));
        }

        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();

            // The switch below treats 0 as Program then Verify and 1 as Verify only. Any other
            // value still sets JobOperation to Verify but queues neither.
            int jobProcessEnumAsInt = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.TypeProgramming)
            {
                // Job process 0 maps to Program and every other value to Verify; the check
                // below depends on that mapping.
                Parameters.JobOperation = jobProcessEnumAsInt == 0 ? JobOperation.Program : JobOperation.Verify;

                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOps, PreRegionOperations[0], null));
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOps, PreRegionOperations[1], null));

                // The status register clear only runs for Program. The
                // PreRegionOperations indexes follow the order in Init: 0 is the ID check, 1 the
                // unique ID read, 2 the status register clear.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOps, PreRegionOperations[2], null));
                }

                // The blank/erase steps come from this value. For example, 4 queues the smart
                // erase blank check, the erase and the blank check. 3 queues the erase and the
                // blank check, 2 only the blank check, and 1 only the erase. Any other value, such
                // as 0, queues none of them.
                int jobBceProcessEnumAsInt = Convert.ToInt32(JobBceProcessEnum);
                if (jobBceProcessEnumAsInt == 4)  // BWV 
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions));
                }

                // if BCE = Blank & PGM or Blank & Verify
                if (jobBceProcessEnumAsInt == 4 || jobBceProcessEnumAsInt == 3 || jobBceProcessEnumAsInt == 1)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionOps, EraseOperation, null));
                }
                // if BCE =  PGM or Verify or Blank & PGM or Blank & Verify
                if (jobBceProcessEnumAsInt == 4 || jobBceProcessEnumAsInt == 3 || jobBceProcessEnumAsInt == 2)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // With no enabled regions, a programming job still runs its pre-region, erase and
                // blank check steps but never programs or verifies.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // The Program and Verify entries carry the enabled region indexes. The region
                    // operations themselves are resolved outside this method.
                    switch (jobProcessEnumAsInt)
                    {
                        case 0: // Program Verify
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case 1: // Verify Only
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.TypeRead)
            {
                Parameters.JobOperation = JobOperation.Read;

                // A read queues only the ID check. The unique ID read and the status register
                // clear are not run.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOps, PreRegionOperations[0], null));

                // A read with a null or empty region list throws instead of returning a queue with
                // no read step.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                    throw new ViperException(ErrorCodes.RequestedOperationInvalidOrNotSupported, "ConstructOperationQueue has been called without a region enabled.");
            }
            // Flow types other than programming and read skip both branches above, so their queue
            // holds only the enabled post-region operations.
            foreach (var operation in PostRegionOperations)
            {
                // Post-region operations queue when enabled, and always on read, so a read
                // reports the status register even if the user disabled it.
                if (operation.Enabled || type == ExecutionFlowType.TypeRead)
                {
                    // Post-region operations are queued under the PreRegionOps type but after all
                    // other steps.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOps, operation, null));
                }
            }
            return operationQueue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The security register check and the pre-algo stack assertion run before the
            // operation lists are validated. Validate returns only the result of
            // ValidateOperations.
            CheckForSecurityRegisterData(MemoryRanges);
            AssertPreAlgoStackInTact();
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
