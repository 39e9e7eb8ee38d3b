using System;
using System.Collections.Generic;
using AlgoApi;
using AlgoEvroliaBase.StdOperations;
using AlgoFoundation;
using ViperExceptions;
using Newtonsoft.Json;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoWinW25.W25R064Xx
{
    /// <summary>
    /// Driver for one W25R part. The constructor fixes the part's geometry, register defaults and
    /// masks, and Init builds the command sets and operation lists from them.
    /// </summary>
    public class AlgoW25R064Xx : AlgoW25
    {
        public AlgoW25R064Xx()
        {
            Name = "Winbond W25R SPI support";
            Manufacturer = ManufacturerList.Winbond;
            DriverFeature = "Flash and 3 * 256Bytes Security Register, Status Register 1, 2 and 3";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;				// Version does not match AlgoFlavor.
            Version = 1;						// Flash drivers start 1
            AlgoFlavor = 0;				        // Customer Definable field
            EnableRpmcSupport = false;

            DeviceId = 0x969A;
            MemorySize = "512MBit"; // W25R Family: "64MBit", "128MBit", "256MBit", "512MBit"
            DeviceMenuName = "W25R512JVEIN";
            PartNamesString = "W25R512JVEIN";
            DevicePackage = "WSON8"; // WSON8 or SOP16
            AdapterListString = "120104";
            // The page count is derived from a bit count: 268435456 / 1024 gives 262144 pages,
            // which is 64 MiB (512 Mbit) if PageSize is 256 bytes.
            NumUserPages = 268435456 / 1024;
            IoVoltage = VoltageLevel.V3_3;
            ChipId = new byte[] { 0xEF, 0x40, 0x20 };
            W25StatusRegisterDefault = new byte[] { 0x00, 0x02, 0x20 };
		    // 4-byte addressing is needed once the array reaches 32 MiB (2^25 bytes), past the 16
		    // MiB that 3-byte addresses can reach. At 262144 pages of 256 bytes this part is 64
		    // MiB, so it is true.
		    Support4ByteAddressing = NumUserPages * PageSize >= 33554432;
		    // Mask shows the bits that can be changed.
		    // The 4-byte layout also allows bit 7 of SR1 to change, giving 0xFC instead of 0x7C.
		    // This matches the SR1 footnote, where bit 7 is Status Register Protect 0 only in that
		    // layout.
		    // In SR3 the 4-byte mask adds bit 1 (0x66 against 0x64), which sits at S17 (Power-Up
		    // Address Mode) in the 4-byte footnote.
		    W25StatusRegisterMask = new byte[] { (byte)(Support4ByteAddressing ? 0xfc : 0x7c), 0x7a, (byte)(Support4ByteAddressing ? 0x66 : 0x64) };
            W25CheckFactoryQeBit = true;
            SecurityRegisterEnabled = true;
            W25CheckFactoryAdpBit = false;

            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it
            // must run after all four are assigned above.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            InitTimeoutMs = 3000;       // 3 seconds
            BusyTimeoutMs = 500;        // 0.5 seconds
            ClockSpeed = ClockFrequency.MHz24;       // See Electrical spec

            FootNotes = "Register definition: ";
		    // The footnote text must follow the same 4-byte choice as the masks, or the register
		    // help shown to the user will disagree with the bits the driver can change.
		    if (!Support4ByteAddressing)
            {
                FootNotes += "\nStatus Register 1: S7 - S0" +
                             "\n  Bit        Name                            Settings:" +
                             "\n   6         Sector Protect                  0: 64k Sectors, 1: 4k Sectors" +
                             "\n   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM" +
                             "\n  4-2        Block Protection Bits[2:0]      See Protected Area table" +
                             "\n" +
                             "\nStatus Register 2: S15 - S8" +
                             "\n  Bit        Name                            Settings:    " +
                             "\n   15        Suspend Status - read only " +
                             "\n   14        Complement Protect              0: non-reversed, 1: reversed " +
                             "\n 13-11       Security Register Lock Bits 3-1 0: Unlocked, 1: Locked (OTP)" +
                             "\n   9         Quad Enable                     1: Enabled (Default) Permanently Enabled" +
                             "\n   8         Status Register Lock - volatile" +
                             "\n" +
                             "\nStatus Register 3: S23 - S16" +
                             "\n  Bit        Name                            Settings:    " +
                             "\n 22-21       Output Drive Strength 1-0       00:100%, 01:75%, 10:50%, 11:25%" +
                             "\n   18        Write Protect Selection         0: CMP-SEC-TB-BP[2:0], 1: Individual Block Lock";
		    }
            else
            {
                FootNotes += "\nStatus Register 1: S7 - S0" +
                             "\n  Bit        Name                            Settings:" +
                             "\n   7         Status Register Protect 0       0: Unprotected, 1: Protected" +
                             "\n   6         Tob/Bottom Protection           0: TOP, 1: BOTTOM" +
                             "\n  5-2        Block Protection Bits[3:0]      See Protected Area table" +
                             "\n" +
                             "\nStatus Register 2: S15 - S8" +
                             "\n  Bit        Name                            Settings:    " +
                             "\n   15        Suspend Status - read only " +
                             "\n   14        Complement Protect              0: non-reversed, 1: reversed " +
                             "\n 13-11       Security Register Lock Bits 3-1 0: Unlocked, 1: Locked (OTP)" +
                             "\n   9         Quad Enable                     1: Enabled (Default) Permanently Enabled" +
                             "\n   8         Status Register Protect 1 - volatile" +
                             "\n" +
                             "\n Status Register 3: S23 - S16" +
                             "\n  Bit        Name                            Settings:    " +
                             "\n 22-21       Output Drive Strength 1-0       00:100%, 01:75%, 10:50%, 11:25%" +
                             "\n   18        Write Protect Selection         0: CMP-SEC-TB-BP[2:0], 1: Individual Block Lock" +
                             "\n   17        Power - Up Address Mode         0: 3 - Byte Mode(Default) 1: 4 - Byte Mode" +
                             "\n   16        Current Address Mode - read only";
            }

            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12&SKIP", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Only the constructor sets this, and it sets it to false, so the RpmcSetup branch in Init
        /// never runs here.
        /// </summary>
        private bool EnableRpmcSupport { get; set; }

        /// <summary>
        /// Builds the command sets, settings, memory regions and operation lists.
        /// ConstructOperationQueue reads PreRegionOperations by index, so the order of the Add
        /// calls below is part of the contract.
        /// </summary>
        public override void Init()
        {
            // Create the list of Adapters
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The 'as' cast yields null if FpgaApi is not the v04 API. Every operation below is
            // then handed that null.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Default read and program commands use 3-byte addresses. The branch below swaps in
            // the 4-byte opcodes and addrLength 4 so the upper half of the array can be reached.
            SQspiCommandParameters fastReadDualCmdParams = new SQspiCommandParameters(
                "Fast Read Dual" /* cmdName */, 0x3B /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 2 /* dataLane */,
                3 /* addrLength */, 0x00 /* dummyValue */, 8 /* dummyCount */);
            SQspiCommandParameters fastReadQuadCmdParams = new SQspiCommandParameters(
                "Fast Read Quad" /* cmdName */, 0x6B /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 4 /* dataLane */,
                3 /* addrLength */, 0x00 /* dummyValue */, 8 /* dummyCount */);
            SQspiCommandParameters pageProgramQuadCmdParams = new SQspiCommandParameters(
                "Page Programming Quad" /* cmdName */, 0x32 /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 4 /* dataLane */,
                3 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
                5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 0xFC /* busyStatusMask */, 0 /* addrValueLength */, 0xFF /* timeoutMicroSec */);
            if (Support4ByteAddressing)
            {
                fastReadDualCmdParams = new SQspiCommandParameters(
                    "Fast Read Dual" /* cmdName */, 0x3C /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 2 /* dataLane */,
                    4 /* addrLength */, 0x00 /* dummyValue */, 8 /* dummyCount */);
                fastReadQuadCmdParams = new SQspiCommandParameters(
                    "Fast Read Quad" /* cmdName */, 0x6C /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 4 /* dataLane */,
                    4 /* addrLength */, 0x00 /* dummyValue */, 8 /* dummyCount */);
                pageProgramQuadCmdParams = new SQspiCommandParameters(
                    "Page Programming Quad" /* cmdName */, 0x34 /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 4 /* dataLane */,
                    4 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
                    5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 0xFC /* busyStatusMask */, 0 /* addrValueLength */, 0xFF /* timeoutMicroSec */);
            }

            // The security register commands stay at 3-byte addresses even when 4-byte addressing
            // is on.
            SQspiCommandParameters readSecurityRegCmdParams = new SQspiCommandParameters(
                "Read/Verify Security Register" /* cmdName */, 0x48 /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 1 /* dataLane */,
                3 /* addrLength */, 0x00 /* dummyValue */, 8 /* dummyCount */);
            SQspiCommandParameters writeInformationRowCmdParams = new SQspiCommandParameters(
                "Write Information Row" /* cmdName */, 0x42 /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 1 /* dataLane */,
                3 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
                5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 0xFC /* busyStatusMask */, 0 /* addrValueLength */, 0xFF /* timeoutMicroSec */);
                
            // Settings are copied from the driver's properties at Init time, so changes made to
            // those properties after Init do not reach the operations.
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
                Support4ByteAddressing = Support4ByteAddressing
            };

            IDictionary<string, string> flashMetadata = new Dictionary<string, string>();

            // The flash region is given a maximum sub-range size of 4194304 bytes (4 MiB).
            flashMetadata.Add("MaxSubRangeSize", "4194304");

            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashMetadata,
                FpgaApiV04, Parameters,
                fastReadDualCmdParams, fastReadQuadCmdParams, pageProgramQuadCmdParams);            

            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> srMetadata = new Dictionary<string, string>();
            // Each security register is one page, selected by the last argument (0x10, 0x20,
            // 0x30).
            SecurityRegister1 = new AlgoW25SecurityRegister("Security Register 1", 1, srMetadata, FpgaApiV04, Parameters, readSecurityRegCmdParams, writeInformationRowCmdParams, 0x10);
            MemoryRegions.Add(SecurityRegister1);
            SecurityRegister2 = new AlgoW25SecurityRegister("Security Register 2", 1, srMetadata, FpgaApiV04, Parameters, readSecurityRegCmdParams, writeInformationRowCmdParams, 0x20);
            MemoryRegions.Add(SecurityRegister2);
            SecurityRegister3 = new AlgoW25SecurityRegister("Security Register 3", 1, srMetadata, FpgaApiV04, Parameters, readSecurityRegCmdParams, writeInformationRowCmdParams, 0x30);
            MemoryRegions.Add(SecurityRegister3);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // Index 0 is the ID check, used by both flows in ConstructOperationQueue.
            PreRegionOperations.Add(new AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));
            // Index 1 must stay the write-protection clear, which runs before the Unique ID read
            // at index 2.
            PreRegionOperations.Add(new AlgoW25R064XxClearWriteProtection(FpgaApiV04));
            PreRegionOperations.Add(new global::AlgoW25.AlgoW25ReadUniqueId(FpgaApiV04, Parameters));			    // Read and Output the Flash Device's Unique Id
            PreRegionOperations.Add(new AlgoW25CheckSecurityRegisterProtection(FpgaApiV04, Parameters)); // Check Security Registers for Lock Down
            // Index 4 writes the three power-up default status bytes. The trailing 0xC7 is passed
            // as it stands.
            PreRegionOperations.Add(new AlgoW25ClearStatusRegister(FpgaApiV04, Parameters,
                3 /* numBytes */, W25StatusRegisterDefault[0], W25StatusRegisterDefault[1], W25StatusRegisterDefault[2], 0xC7)); // Power-Up initialization of SR

            // Blank check always uses the dual fast-read command chosen above, so it follows the
            // same 3-byte or 4-byte choice.
            PreRegionOperationsSet2.Add(new AlgoW25R064XBlankCheck(FpgaApiV04, Parameters, fastReadDualCmdParams));
            PostRegionOperations.Add(new AlgoW25StatusRegister3Bytes(FpgaApiV04, Parameters));

            /* Erase Operation */
            EraseOperation = new AlgoW25R064XxErase(FpgaApiV04, Parameters);

            if (EnableRpmcSupport)
            {
                PostRegionOperationsSet2.Add(new RpmcSetup(FpgaApiV04, Parameters));	// Write, read, and verify RPMC key
            }
        }

        /// <summary>
        /// Returns the Unique ID and an empty DeviceInfo as JSON. Parameters.UniqueId is filled by
        /// the ReadUniqueId operation, which only runs in Program jobs.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var uid = new UniqueIdRecord<string>(FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId));
            var info = new DeviceInfo();
            return JsonConvert.SerializeObject(new DeviceInfoReport<UniqueIdRecord<string>, DeviceInfo>(uid, info));
        }

        /* Construct operation queue based on ExecutionFlowType and region list */
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, Int32[] enabledRegions)
        {
            // Builds the ordered step list for one job. Any flow type other than the two handled
            // here returns only the post-region operations.
            var queue = new Queue<DriverOperation>();

            var jobProcess = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.TypeProgramming)
            {
                // JobProcess 0 means program and verify. Any other value is treated as verify
                // only, and that path skips the Unique ID read, the security lock check and the
                // status register init.
                Parameters.JobOperation = jobProcess == 0 ? JobOperation.Program : JobOperation.Verify; // Job Operation needed for RPMC

                queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, PreRegionOperations[0], null)); // ID Check
                queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, PreRegionOperations[1], null)); // Clear Device Write Protection 

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, PreRegionOperations[2], null)); // Read Unique ID
                    queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, PreRegionOperations[3], null)); // Check the Security Register Locked Status
                    queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, PreRegionOperations[4], null)); // Initialize the Flash Status Registers to Power-Up default

                }

                // The BCE value picks the steps: 4 runs smart erase blank check, erase and blank
                // check; 3 runs erase and blank check; 1 runs erase only; 2 runs blank check only.
                // Any other value adds none of them.
                var jobBceProcess = Convert.ToInt32(JobBceProcessEnum);

                if (jobBceProcess == 4)
                {
                    // Blank Check
                    queue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions)); // Choose the Flash Regions to BlankCheck
                }

                if (jobBceProcess == 4 || jobBceProcess == 3 || jobBceProcess == 1)
                {
                    // Erase
                    queue.Enqueue(new DriverOperation(DriverOperationType.EraseFlash, EraseOperation, null)); // Erase
                }

                if (jobBceProcess == 4 || jobBceProcess == 3 || jobBceProcess == 2)
                {
                    // Blank Check
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // If enabled regions are specified by caller (they should be for this function)
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // JobProcess values other than 0 and 1 add no program or verify step.
                    switch (jobProcess)
                    {
                        // Add program/verify regions
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        // Add verify regions (RPMC)
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.TypeRead)
            {
                // Do not use write or table since we are performing a read of the device
                Parameters.JobOperation = JobOperation.Read;

                queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, PreRegionOperations[0], null));		// ID Check

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Read Flash
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    // A read with no regions is rejected here, before any post-region
                    // step is queued.
                    throw new ViperException(ErrorCodes.HardwareError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Add the post-region operations (CRC)
            foreach (var operation in PostRegionOperations)
            {
                // Post-region operations always run after the array steps, and a read
                // forces even disabled ones into the queue.
                if (operation.Enabled || (type == ExecutionFlowType.TypeRead)) // For Reads, add these operations even if they are disabled
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, operation, null));
                }
            }
			foreach (var operation in PostRegionOperationsSet2)
			{
				if (operation.Enabled || (type == ExecutionFlowType.TypeRead)) // For Reads, add these operations even if they are disabled
				{
					queue.Enqueue(new DriverOperation(DriverOperationType.NonArrayOperation, operation, null));
				}
			}
            return queue;
        }

        /* Validate the RPMC settings (or any/all algorithm settings) to ensure proper use of driver */
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
			// Verify-only jobs that still include an erase get warning code 200 but stay allowed.
			// The result comes only from ValidateOperations.
			CheckForSecurityRegisterData(MemoryRanges);
			var jobBceProcess = Convert.ToInt32(JobBceProcessEnum);
			if (Convert.ToInt32(JobProcessEnum) == 1)
			{
				if(jobBceProcess == 3 || jobBceProcess == 1 || jobBceProcess == 4)
				{
					errors.Add(new DriverValidationError(200, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
				}
			}
			return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }

    /// <summary>
    /// Clears write protection only when SR3 bit 2 (Write Protect Selection) selects individual
    /// block locking.
    /// </summary>
    [Serializable]
    public class AlgoW25R064XxClearWriteProtection : IRun
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;

        /* Any flash device specific operations not needed or tested in main functions */   
        public bool Optional
        {
            get { return true; }
        }

        public string Name => "Device Setup";

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        public AlgoW25R064XxClearWriteProtection(IAlgoApi api)
        {
            _api = api;
            Enabled = true;
        }

        /* Execute Operation */
        public void Run()
        {
			// Read Status Register 3
			apiResponseDetails readResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
			if (readResponse.Status != spiApiResponseStatus.spiApiSuccessful)
			{
				throw new ViperException(ErrorCodes.IoFailure, " Failed to read Status Register 3 ");
			}
			if((readResponse.ResponseData[0] & 0x04) == 0x04)
			{
				Logger.Info("Write Protection is selected clearing individual block protection");
				// Unlock all the write protections
                uint status;
				// The call returning true is treated as failure, and status goes into the
				// message.
				if (_api.SendCommand(out status, 0x98, 0, 0, 0))
				{
					throw new ViperException(ErrorCodes.VerificationError, string.Format(" Failed to clear Individual Block Protection Bits - Status: {0:X}  ", status));
				}
			}
        }

        /* Do not Validate Operation */
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /* Do not Test Operation */
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }


        /* Operations has no setting or data so GetData routine is not used */
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /* Operations has no setting or data so GetData routine is not used */
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

    }

    [Serializable]
    public class AlgoW25R064XxErase : IRun
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        private AlgoFpgaApiv04 _api;
        private AlgoW25AlgorithmSettings _parms;

        private bool _enabled = true;

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Winbond Erase Operation"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /* Constructor related to flash erase */
        public AlgoW25R064XxErase(AlgoFpgaApiv04 api, AlgoW25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        /* Flash Erase Execute Operation */
        public void Run()
        {
            // Erase walks the array in steps of 32 blocks of 64K (2 MB per EraseDevice call). For
            // example, 262144 pages / 256 = 1024 blocks, which takes 32 calls at addresses 0,
            // 0x200000, 0x400000 and so on.
            const uint blockSize = 0x10000; // 64K
            var maxBlockEraseCount = 32u; // 64K*32=2MB
            SQspiCommandParameters params64KBlockEraseCommand = new SQspiCommandParameters(
                "Block Erase Command - 64K" /* cmdName */, 0xD8 /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 1 /* dataLane */,
                3 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
                5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 0xFFFFFFFE /* busyStatusMask */, 0 /* addrValueLength */, 0xFFFFFFFF /* timeoutMicroSec */);
            if (_parms.Support4ByteAddressing)
            {
                params64KBlockEraseCommand = new SQspiCommandParameters(
                    "Block Erase Command - 64K" /* cmdName */, 0xDC /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 1 /* dataLane */,
                    4 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
                    5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 0xFFFFFFFE /* busyStatusMask */, 0 /* addrValueLength */, 0xFFFFFFFF /* timeoutMicroSec */);
            }
            uint i = 0;
            // Dividing by 256 assumes 256-byte pages, so that 256 pages make one 64K block and i
            // counts blocks. If NumUserPages/256 is not a multiple of 32, the last call still asks
            // for 32 blocks.
            while (i < _parms.NumUserPages / 256)
            {
                uint addr = i * blockSize;
                _api.EraseDevice(params64KBlockEraseCommand, maxBlockEraseCount, blockSize, addr, blockSize);
                // The result is waited on with a 20000 timeout for each 2 MB chunk. The first
                // failure throws with that chunk's start address.
                var eraseResponse = _api.EndVerifyData(20000);
                if (eraseResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.EraseError, string.Format(" {0} at address 0x{1:X} ", eraseResponse.ResponseString, addr));
                }
                i += maxBlockEraseCount;
            }
            
            if (_parms.SecurityRegisterEnabled)  // handle security registers if needed
            {
                SQspiCommandParameters params4KSectorEraseCommand = new SQspiCommandParameters(
                    "Erase Security Register" /* cmdName */, 0x44 /* cmd */, 1 /* cmdLane */, 1 /* addrLane */, 1 /* dataLane */,
                    3 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
                    5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 0xFFFFFFFE /* busyStatusMask */, 0 /* addrValueLength */, 0xFFFFFFFF /* timeoutMicroSec */);

                // SR2 is read once, before any security register is erased. Bits 3, 4 and 5 (LB1
                // to LB3, the one-time lock bits) decide which of the three registers are skipped.
                apiResponseDetails readResponse = _api.ReadSpecialData(0x35/* cmd */, 1 /* cmdLength */, 10 /* count */, 0);
                byte statusRegisterProtectionMask = 0x08;
                // The loop index maps to the register: index 1 gives 0x1000 with mask 0x08, index
                // 2 gives 0x2000 with mask 0x10, and index 3 gives 0x3000 with mask 0x20.
                for (uint index = 1; index < 4; index++)
                {
                    if ((readResponse.ResponseData[0] & statusRegisterProtectionMask) == 0)
                    {
                        //Security Regeister Page 0/1/2 is not locked then let us erase it
                        uint addr = index * 0x1000;
                        _api.EraseDevice(params4KSectorEraseCommand, 1, 0x1000, addr, 0x1000);
                        var eraseResponse = _api.EndVerifyData(20000);
                        if (eraseResponse.Fail)
                        {
                            throw new ViperException(ErrorCodes.EraseError, string.Format(" {0} at address 0x{1:X} ", eraseResponse.ResponseString, addr));
                        }
                    }
                    statusRegisterProtectionMask <<= 1;
                }
            }

        }


        /* Do not Validate Operation */
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /* Do not Test Operation */
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }


        /* Operations has no setting or data so GetData routine is not used */
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /* Operations has no setting or data so GetData routine is not used */
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

    }
}
