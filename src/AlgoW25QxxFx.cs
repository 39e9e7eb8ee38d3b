/*
 * Defines a Winbond serial NOR flash profile for a 16 Mbit, 1.8 V part and turns it into a job
 * pipeline. The constructor fills in fixed device facts. Init runs per job: it copies those facts
 * into a shared settings object and builds the flash region, three security-register regions,
 * power operations, pre-region checks, a post-region status-register step and an erase operation,
 * all bound to one FPGA API reference and those settings. ConstructOperationQueue then picks from
 * these objects by flow type, job process and erase option, and it addresses the pre-region list
 * by position, so Init must run first. CollectDeviceInfo reports the unique ID as JSON, and
 * Validate checks the operation lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using AlgoEvroliaBase.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoWinW25
{
    /// <summary>
    /// Inherits the common W25 behaviour; this class supplies the part-specific definition and the
    /// way a job's steps are assembled from it.
    /// </summary>
    public class AlgoW25QxxFx : AlgoW25
    {
        /// <summary>
        /// Algorithm Constructor
        /// </summary>
        public AlgoW25QxxFx()
        {
            #region Algo
	        #region Target Definition

	        //WinbondSPINorFlash algo 
	        Name = "Winbond W25QxxxFx SPI support";
	        DriverFeature = "Flash and 3 * 256Bytes Security Register, Status Register 1, 2 and 3";
            Keywords = "Serial NOR Flash";
	        Manufacturer = ManufacturerList.Winbond;
	        AlgoTypeVersion = 0x01;
	        Version = 1;
	        AlgoFlavor = 0;
	        DeviceId = 0x50C0; // 16M
	        MemorySize = "16MBit";
	        DeviceMenuName = "W25Q16FWSNIQ";
	        PartNamesString = "W25Q16FWSNIQ";
	        DevicePackage = "SO8";
	        AdapterListString = "130102";
	        NumUserPages = 8 * 1024; // 8k Pages, 1 page = 256B, 8 * 1024 * 256 = 2097152B = 0x200000B = 16Mb
        	W25CheckFactoryQeBit = true;
        	W25CheckFactoryAdpBit = false;
        	SecurityRegisterEnabled = true;
        	Support4ByteAddressing = false;
        	// One byte per status register, index 0 to 2 for registers 1 to 3 as the footnotes
        	// number them; Init passes the array to the settings and feeds all three bytes to the
        	// status register clear step.
        	W25StatusRegisterDefault = new Byte[] { 0x00, 0x02, 0x60 };
        	// Same three-byte layout as the default array; it is handed to the settings unchanged.
        	W25StatusRegisterMask    = new Byte[] { 0xFC, 0x7A, 0xE4 };
	        IoVoltage = VoltageLevel.V1_8;
	        ChipId = new Byte[] { 0xEF, 0x60, 0x15 };
	        // Must stay after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
	        // because the driver ID is computed from their current values.
	        DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
	        InitTimeoutMs = 3000; 
	        BusyTimeoutMs = 500; // 500 ms
	        ClockSpeed = ClockFrequency.MHz24; //24000 kHz, max. officially supported clock speed

            // Descriptive text only; no code in this class reads FootNotes back.
            FootNotes = "Register definition: ";
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "   7         Status Register Protect 0       0: Disabled(Default), 1: Enabled\r\n" +
                        "   6         Sector Protect                  0: 64k Sectors, 1: 4k Sectors\r\n" +
                        "   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM\r\n" +
                        "  4-2        Block Protection Bits[2:0]      See Protected Area table\r\n" +
                        "\r\n" +
                        "Status Register 2: S15 - S8\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "   15        Suspend Status - read only \r\n" +
                        "   14        Complement Protect              0: non-reversed, 1: reversed \r\n" +
                        " 13-11       Security Register Lock Bits 3-1 0: Unlocked, 1: Locked (OTP)\r\n" +
                        "   9         Quad Enable                     0: Disabled, 1: Enabled\r\n" +
                        "   8         Status Register Protect 1 - volatile          \r\n" +
                        "\r\n" +
                        "Status Register 3: S23 - S16\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "   23        Hold/Reset (if implemented)     0: Hold, 1: Reset \r\n" +
                        " 22-21       Output Drive Strength 1-0       00:100%, 01:75%, 10:50%, 11:25%(Default)\r\n" +
                        "   18        Write Protect Selection         0: CMP-SEC-TB-BP[2:0], 1: Individual Block Lock";

	        PinResourceFilter = new string[]	{"EX1&SKIP",
												"EX9",
												"EX10",
												"EX11",
												"EX12&SKIP",
												"EX18"
    										};
	        AlgoVersioning = new AlgoVersioning("spi_V04");
	        #endregion Target Definition
            #endregion Algo
        }

        /// <summary>
        /// The Init() method is executed on every Job and before the Job is added to the DriverJobQueue.
        /// </summary>
        public override void Init()
        {
            // init the adapter list etc. from the definitions in the constructor
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // Init reads the string fields set by the constructor, so changes to AdapterListString
            // or PartNamesString take effect here on the next job.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as-cast yields null when FpgaApi is not an AlgoFpgaApiv04; every region and
            // operation built below receives this cast reference rather than FpgaApi itself.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;


            // Command descriptors are rebuilt on each Init; the two reads and the quad page
            // program below go only to the flash region.
            SQspiCommandParameters DualSpiRead = new SQspiCommandParameters("Fast Read Dual", 0x3B, 0x1, 0x1, 0x2, 0x03, 0x0, 0x8);
            SQspiCommandParameters QuadSpiRead = new SQspiCommandParameters("Fast Read Quad", 0x6B, 0x1, 0x1, 0x4, 0x03, 0x0, 0x8);

            SQspiCommandParameters QuadSpiPageProgramming = new SQspiCommandParameters("Page Programming Quad",0x32, 0x1, 0x1, 0x4, 0x3, 0x0, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);

            // The security-register read and write descriptors are shared by all three
            // security-register regions.
            SQspiCommandParameters SpiReadSecurityRegister = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 0x1, 0x1, 0x1, 0x03, 0x0, 0x8);
            SQspiCommandParameters SpiWriteInformationRow = new SQspiCommandParameters("Write Information Row", 0x42, 0x1, 0x1, 0x1, 0x03, 0x0, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);

            // Every region and operation below gets this same settings object, so values written
            // to it later, such as JobOperation in ConstructOperationQueue, are seen by all of
            // them. PageSize, DutId, EraseTimeoutMs and BlankState are not assigned in this class
            // and come from the base.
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
                CheckFactoryAdpBit = W25CheckFactoryAdpBit,
                SecurityRegisterEnabled = SecurityRegisterEnabled,
                W25StatusRegisterDefault = W25StatusRegisterDefault,
                W25StatusRegisterMask = W25StatusRegisterMask,

                Support4ByteAddressing = Support4ByteAddressing,
            };

            IDictionary<string, string> extParameters = new Dictionary<string, string>();
            // 4194304 is twice the flash size of 2097152 bytes, that is 8192 pages of 256 bytes.
            extParameters.Add("MaxSubRangeSize", "4194304");
            FlashCrc32 = new AlgoEvroliaBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, extParameters, FpgaApiV04, Parameters, DualSpiRead, QuadSpiRead, QuadSpiPageProgramming);
            MemoryRegions.Add(FlashCrc32);

            // A fresh dictionary keeps MaxSubRangeSize away from the security registers, and the
            // three of them then share this one empty instance.
            extParameters = new Dictionary<string, string>(); // Clear externally defined params
            // Each security register is one page of OtpPageSize 256 bytes; the three regions
            // differ only in name and the final argument.
            SecurityRegister1 = new AlgoW25SecurityRegister("Security Register 1", 1, extParameters, FpgaApiV04, Parameters, SpiReadSecurityRegister, SpiWriteInformationRow, 0x10);
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoW25SecurityRegister("Security Register 2", 1, extParameters, FpgaApiV04, Parameters, SpiReadSecurityRegister, SpiWriteInformationRow, 0x20);
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoW25SecurityRegister("Security Register 3", 1, extParameters, FpgaApiV04, Parameters, SpiReadSecurityRegister, SpiWriteInformationRow, 0x30);
            MemoryRegions.Add(SecurityRegister3);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue addresses this list by index: 0 ID check, 1 unique ID read,
            // 2 security-register protection check, 3 status register clear. Inserting or
            // reordering entries here changes which step runs.
            PreRegionOperations.Add(new AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new global::AlgoW25.AlgoW25ReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoW25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // Passes the three default bytes with bit 1 of the second forced on, which is bit 9
            // overall, named Quad Enable in the footnotes. With the default 0x02 this gives 0x02 |
            // 0x02 = 0x02; a default of 0x00 would also become 0x02.
            PreRegionOperations.Add(new AlgoW25ClearStatusRegister(FpgaApiV04, Parameters, 3, W25StatusRegisterDefault[0], (Byte)(W25StatusRegisterDefault[1] | 0x02), W25StatusRegisterDefault[2], 0xC7));

            // The only post-region entry; ConstructOperationQueue appends it at the end of each
            // queue when it is enabled, and always in the read flow.
            PostRegionOperations.Add(new AlgoW25StatusRegister3Bytes(FpgaApiV04, Parameters));

            EraseOperation = new AlgoW25Erase(FpgaApiV04, Parameters);
        }

        public override string CollectDeviceInfo()
        {
            // Takes the unique ID from the shared settings, so the report carries whatever that
            // field holds at the moment of the call; DeviceInfo is sent as a fresh default
            // instance.
            var uniqueId = new UniqueIdRecord<string>(this.FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId));
            var deviceInfo = new DeviceInfo();
            // Newtonsoft serialises the ID record and device info together into one JSON string.
            return JsonConvert.SerializeObject(new DeviceInfoReport<UniqueIdRecord<string>, DeviceInfo>(uniqueId, deviceInfo));
        }

        /// <summary>        
        /// Builds the queue of driver operations for the given execution flow
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            int jobProcess = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.TypeProgramming)
            {
                // Any job process other than Program is recorded as Verify here. The switch
                // further down, however, queues no program or verify step for values that are
                // neither Program nor Verify.
                Parameters.JobOperation = ((jobProcess == (int)AlgoW25AlgorithmSettings.Operation.Program) ? JobOperation.Program : JobOperation.Verify);
                // The ID check and the unique ID read run for Program and Verify jobs alike.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));  // Check Id
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1], null));  // GetUniqueId
                

                // Security register protection check and status register clear run only for a
                // Program job; a Verify job skips both and leaves the status registers as
                // found.
                if(Parameters.JobOperation == JobOperation.Program)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[2], null));  // Check Security Register Protection 
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[3], null));  // Clear Status Register 
                }

                // The erase and blank-check steps below depend only on this option, so they are
                // queued for Verify jobs as well. Traced: ProgramEraseSR gives smart blank check,
                // erase and blank check; EraseSR gives erase and blank check; EraseOnly gives
                // erase; ProgramOnly gives blank check; any other value gives none of them.
                int valueBceJobOption = Convert.ToInt32(JobBceProcessEnum);

                // Only ProgramEraseSR blank-checks the regions before the erase (smart erase);
                // EraseSR and EraseOnly erase without this earlier check.
                if (valueBceJobOption == (int)W25BceProcessEnum.ProgramEraseSR)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions));
                }

                if (valueBceJobOption == (int)W25BceProcessEnum.ProgramEraseSR || valueBceJobOption == (int)W25BceProcessEnum.EraseSR || valueBceJobOption == (int)W25BceProcessEnum.EraseOnly)
                {
                    // Erase carries no region array; it runs the single EraseOperation built in
                    // Init.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));    // Erase
                }

                // The blank check is queued for every option except EraseOnly, so an erase-only
                // job erases without checking the regions afterwards.
                if (valueBceJobOption == (int)W25BceProcessEnum.ProgramEraseSR || valueBceJobOption == (int)W25BceProcessEnum.EraseSR || valueBceJobOption == (int)W25BceProcessEnum.ProgramOnly)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // Only program and verify are guarded against a null or empty region list; the
                // blank-check steps above receive enabledRegions as given.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    switch (jobProcess)
                    {
                        // Program writes the regions and then verifies them; Verify (job
                        // process 1) only verifies them.
                        case (int)AlgoW25AlgorithmSettings.Operation.Program:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)AlgoW25AlgorithmSettings.Operation.Verify:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        default:
                            // do nothing
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.TypeRead)
            {
                Parameters.JobOperation = JobOperation.Read;
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0], null));  // Check Id

                // The read flow has no meaningful work without a region, so it
                // fails here instead of returning a queue that only checks the ID.
                if (enabledRegions == null || enabledRegions.Length == 0)
                {
                    // Throwing discards the queue, including the ID check already enqueued above.
                    throw new ViperException(ErrorCodes.ViperThirdPartyInitialization, "ConstructOperationQueue has been called without a region enabled.");
                }
                else
                {
                    // The read takes the whole enabled region array in one operation; the ID check
                    // is the only pre-region step in this flow.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
            }

            // Runs for every flow type; a type that is neither programming nor read reaches here
            // with an empty queue, so it returns only the enabled post-region operations.
            foreach (var postRegionOperation in PostRegionOperations)
            {
                // In the read flow every post-region operation is queued even if
                // disabled, so the status register step always runs there.
                if (postRegionOperation.Enabled || type == ExecutionFlowType.TypeRead) operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, postRegionOperation, null));
            }

            return operationQueue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Runs the security-register data check on the memory ranges before the operation
            // lists are validated. The return value comes only from ValidateOperations, which also
            // receives the Set2 lists and can add entries to errors.
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
