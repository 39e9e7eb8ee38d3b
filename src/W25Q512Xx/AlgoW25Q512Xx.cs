/*
 * Describes one Winbond serial NOR device to the programmer framework and builds the steps that
 * drive it. The constructor sets the device constants and the status-register default and mask
 * bytes, and writes the register footnote text from the same flags. Init turns those values into
 * one shared settings object and creates the regions and steps from it. All of them use the same
 * FPGA API and settings: the flash region, three security-register regions, power steps, five
 * pre-region steps, one post-region step and the erase step. ConstructOperationQueue picks steps
 * by position and by the job and blank-check/erase selections to set the run order. Validate adds
 * a warning for conflicting selections before the shared validation, and CollectDeviceInfo
 * serializes the unique IDs held in the settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using AlgoApi;
using AlgoFoundation;
using AlgoEvroliaBase.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoWinW25.W25Q512Xx
{
    public class AlgoW25Q512Xx : AlgoW25
    {
        /// <summary>
        /// Die count; it decides whether the multi-die footnote is written and how many unique IDs
        /// CollectDeviceInfo reports. Init copies it into Parameters, so a later change here does
        /// not reach the operations.
        /// </summary>
        public uint NumberOfDies;

        /// <summary>
        /// Must be set before the status register mask and the footnotes are built, because both
        /// read it. It also picks the 0x7E/0x7A mask byte and the 0xC3/0xC7 byte given to the
        /// status-register clear step.
        /// </summary>
        public bool DeviceHasSfdpLockBit; // Set if device has SFDP lock bit - false 

        /// <summary>
        /// Settings object shared by reference with every step Init creates. It is null until Init
        /// runs, so ConstructOperationQueue and CollectDeviceInfo need Init to have been called
        /// first.
        /// </summary>
        public AlgoW25Q512XxAlgorithmSettings Parameters;

        public AlgoW25Q512Xx()
        {
            Name = "Winbond W25 SPI support";
            DriverFeature = "Flash and 3 * 256Bytes Security Register, Status Register 1, 2 and 3";
            Keywords = "Serial NOR Flash";

            AlgoTypeVersion = 1;

            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 38686;
            MemorySize = "256MBit";
            Manufacturer = ManufacturerList.Winbond;
            DeviceMenuName = "W25Q256JVFIQ";
            PartNamesString = "W25Q256JVFIQ,W25Q256JVFJQ,W25Q256JVFBQ,W25Q256JVFAQ,W25Q256JVFSQ";
            DevicePackage = "SO16";
            AdapterListString = "130106,330106";
            W25CheckFactoryQeBit = true;
            DeviceHasSfdpLockBit = false;
            NumUserPages = 131072; // 32MB, 1 Die
            NumberOfDies = 1;
            IoVoltage = VoltageLevel.V3_3;
            ChipId = new byte[] {0xEF, 0x40, 0x19};
            W25StatusRegisterDefault = new byte[] {0x00, 0x02, 0x60};
            // With the flags set above, the mask bytes come out as 0xFC, 0x7A (no SFDP lock bit)
            // and 0x66. Because the factory QE check is on, the third byte is 0x66 whatever
            // W25NoResetHoldBit holds.
            W25StatusRegisterMask = new byte[] {0xFC, (byte) (DeviceHasSfdpLockBit ? 0x7E : 0x7A), (byte) (W25CheckFactoryQeBit || W25NoResetHoldBit ? 0x66 : 0xE6)}; // S9 - Quad Enable bit is volatile and can be written to
            W25CheckFactoryAdpBit = false;

            // Derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must come
            // after all four are assigned; changing any of them later leaves DriverId stale.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // With 131072 pages of 256 bytes the flash spans 33554432 bytes, the 32 MiB / 256 Mbit
            // stated above.
            PageSize = 256;

            InitTimeoutMs = 3000; // Nothing special, just a low number
            BusyTimeoutMs = 500; // Low number necessary to overcome reading 20ms or so during program and erase operations

            ClockSpeed = ClockFrequency.MHz1; // 1 MHz nice slow clock

            // Foot note details
            FootNotes = "Register definition: ";
            // The footnote uses the same flags as the masks, so the listed bits follow the device
            // configuration. The SFDP row goes between bits 13-11 and bit 9 only when the lock bit
            // exists.
            FootNotes += "\r\n"
                         + "Status Register 1: S7 - S0\r\n"
                         + $"  Bit        Name                            Settings:    \r\n"
                         + "   7         Status Register Protect         0: Disabled(Default), 1: Enabled\r\n"
                         + "   6         Tob/Bottom Protection           0: TOP, 1: BOTTOM\r\n"
                         + "  5-2        Block Protection Bits[3:0]      See Protected Area table\r\n\r\n"
                         + "Status Register 2: S15 - S8\r\n"
                         + $"  Bit        Name                            Settings:    \r\n"
                         + "   15        Suspend Status - read only \r\n"
                         + "   14        Complement Protect              0: non-reversed, 1: reversed \r\n"
                         + " 13-11       Security Register Lock Bits 3-1 0: Unlocked, 1: Locked (OTP)";
            if(DeviceHasSfdpLockBit)
            {
                FootNotes += "\r\n"
                            + $"   10        SFDP Lock Bit                   0: Unlocked (Default), 1: Locked (OTP)";
            }
            FootNotes += "\r\n"
                        + $"   9         Quad Enable                     0: Disabled, 1: Enabled\r\n"
                        + $"   8         Status Register Lock - volatile         \r\n\r\n"
                        + "Status Register 3: S23 - S16\r\n"
                        + $"  Bit        Name                            Settings:";
            // Bit 23 is listed as Hold/Reset only when neither the factory QE check nor
            // W25NoResetHoldBit is set; here the QE check is on, so the Reserved row is used.
            if (!W25CheckFactoryQeBit && !W25NoResetHoldBit)
            {
                FootNotes += "\r\n"
                            + $"   23        Hold/Reset                      0: Hold, 1: Reset";
            }
            else
            {
                FootNotes += "\r\n"
                            + $"   23        Reserved";
            }

            // Exactly one of the four drive-strength rows is added, chosen by bits 6-5 of the
            // third default byte. The default 0x60 masks to 0x60, which marks 25% as the default.
            if((W25StatusRegisterDefault[2] & 0x60) == 0x00)
            {
                FootNotes += "\r\n" + $" 22-21       Output Drive Strength 1-0       00:100%(Default), 01:75%, 10:50%, 11:25%";
            }
            if ((W25StatusRegisterDefault[2] & 0x60) == 0x20)
            {
                FootNotes += "\r\n" + $" 22-21       Output Drive Strength 1-0       00:100%, 01:75%(Default), 10:50%, 11:25%";
            }
            if ((W25StatusRegisterDefault[2] & 0x60) == 0x40)
            {
                FootNotes += "\r\n" + $" 22-21       Output Drive Strength 1-0       00:100%, 01:75%, 10:50%(Default), 11:25%";
            }
            if ((W25StatusRegisterDefault[2] & 0x60) == 0x60)
            {
                FootNotes += "\r\n" + $" 22-21       Output Drive Strength 1-0       00:100%, 01:75%, 10:50%, 11:25%(Default)";
            }

            FootNotes += "\r\n"
                        + $"   18        Write Protect Selection         0: CMP-TB-BP[3:0], 1: Individual Block Lock\r\n"
                        + $"   17        Power-Up Address Mode           0: 3-Byte Mode(Default) 1: 4-Byte Mode\r\n"
                        + $"   16        Current Address Mode - read only";
            // Skipped here, since NumberOfDies is set to 1 above.
            if (NumberOfDies > 1)
            {
                FootNotes += "\r\n\r\nMultiple Die Information:"
                            + "\r\n    Each die has it's own 64-bit unique ID."
                            + "\r\n    The following status registers bits are unique to each die:"
                            + "\r\n    - Status Register-1 BUSY bit (SR1[0]) (read only)"
                            + "\r\n    - Status Register-2 Suspend (SR2[15]) bit (read only)";
            }
            PinResourceFilter = new[] {"EX1&SKIP", "EX9", "EX10", "EX11", "EX12&SKIP", "EX18"};

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }


        public override void Init()
        {
            // Everything below is built from the fields set in the constructor, so those fields
            // must be changed before Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as cast gives null if FpgaApi is not an AlgoFpgaApiv04, and every region and
            // step below receives FpgaApiV04.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            
            // The dual and quad read commands differ only in opcode and in the fourth argument (2
            // vs 4). The program commands carry extra trailing arguments that the read commands
            // lack.
            SQspiCommandParameters readCmdParms = new SQspiCommandParameters("Fast Read Dual", 0x3C,
                1, 1, 2, 4, 0, 8);

            SQspiCommandParameters quadReadCmdParms = new SQspiCommandParameters("Fast Read Quad", 0x6C,
                1, 1, 4, 4, 0, 8);

            SQspiCommandParameters writeCmdParms = new SQspiCommandParameters("Page Programming Quad", 0x34,
                1, 1, 4, 4, 0,
                0, 5, 6, 0xFC, 0x0, 0xFF);

            SQspiCommandParameters securityRegisterReadCommand = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1,
                1, 1, 3, 0, 8);

            SQspiCommandParameters securityRegisterWriteCommand = new SQspiCommandParameters("Write Information Row", 0x42, 1,
                1, 1, 3, 0, 0, 5, 6, 0xFC, 0x0, 0xFF);

            // One settings object goes to every region and step, so state one step writes into it
            // is seen by the others and by CollectDeviceInfo.
            Parameters = new AlgoW25Q512XxAlgorithmSettings(this)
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
                SecurityRegisterEnabled = true,
                W25StatusRegisterDefault = W25StatusRegisterDefault,
                W25StatusRegisterMask = W25StatusRegisterMask,
                NumberOfDies = NumberOfDies,
            };

            IDictionary<string, string> flashProperties = new Dictionary<string, string>();
            // 4194304 bytes is 4 MiB, one eighth of the 32 MiB array.
            flashProperties.Add("MaxSubRangeSize", "4194304");
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashProperties, FpgaApiV04, Parameters, readCmdParms,
                quadReadCmdParms, writeCmdParms);
            // MemoryRegions ends up ordered flash first, then security registers 1, 2 and 3.
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> securityRegisterProperties = new Dictionary<string, string>();
            // The three security registers share one properties dictionary and the same read/write
            // commands. Only the name and the last argument (0x10, 0x20, 0x30) differ.
            SecurityRegister1 = new AlgoW25SecurityRegister("Security Register 1", 1, securityRegisterProperties, FpgaApiV04, Parameters,
                securityRegisterReadCommand, securityRegisterWriteCommand, 0x10);
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoW25SecurityRegister("Security Register 2", 1, securityRegisterProperties, FpgaApiV04, Parameters,
                securityRegisterReadCommand, securityRegisterWriteCommand, 0x20);
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoW25SecurityRegister("Security Register 3", 1, securityRegisterProperties, FpgaApiV04, Parameters,
                securityRegisterReadCommand, securityRegisterWriteCommand, 0x30);
            MemoryRegions.Add(SecurityRegister3);
            
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // ConstructOperationQueue picks these steps by index: 0 ID check, 1 device setup, 2
            // unique ID, 3 security protection check, 4 status register clear. The order of these
            // Add calls must therefore stay as it is.
            PreRegionOperations.Add(new AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoW25Q512XxDeviceSetup(FpgaApiV04));
            PreRegionOperations.Add(new AlgoW25Q512XxReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoW25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // The final byte is 0xC7 for this device, because DeviceHasSfdpLockBit is false.
            PreRegionOperations.Add(new AlgoW25ClearStatusRegister(FpgaApiV04, Parameters, 3, 0x00, 0x02, 0x00,
                (byte) (DeviceHasSfdpLockBit ? 0xC3 : 0xC7)));
            PostRegionOperations.Add(new AlgoW25Q512XxStatusRegister3Bytes(FpgaApiV04, Parameters));
            // ConstructOperationQueue queues this as a BlankCheck entry for blank-check/erase
            // selections 1, 3 and 4.
            EraseOperation = new AlgoW25Q512XxErase(FpgaApiV04, Parameters);
        }

        public override string CollectDeviceInfo()
        {
            // ExpandoObject lets the property names vary with the die count, and Json.NET still
            // writes them as ordinary members.
            dynamic deviceInfo = new ExpandoObject();
            // A single die reports one UniqueId from Parameters.UniqueId. More dies report dies 0
            // and 1, and dies 2 and 3 only when the count is exactly 4.
            if (NumberOfDies > 1)
            {
                // Each die's entry is one of the 8-byte buffers in Parameters.UniqueIds, formatted
                // with an empty prefix; nothing in this class writes those buffers.
                deviceInfo.UniqueIdDie0 = FpgaApi.CreateStringFromBuffer(@"", Parameters.UniqueIds[0]);
                deviceInfo.UniqueIdDie1 = FpgaApi.CreateStringFromBuffer(@"", Parameters.UniqueIds[1]);
                if(NumberOfDies == 4)
                {
                    deviceInfo.UniqueIdDie2 = FpgaApi.CreateStringFromBuffer(@"", Parameters.UniqueIds[2]);
                    deviceInfo.UniqueIdDie3 = FpgaApi.CreateStringFromBuffer(@"", Parameters.UniqueIds[3]);
                }
            }
            else
            {
                deviceInfo.UniqueId = FpgaApi.CreateStringFromBuffer(@"", Parameters.UniqueId);
            }

            // The error log is always serialized as an empty JSON object.
            var errorLogDictionary = new { };
            return JsonConvert.SerializeObject(new { DeviceInformation = deviceInfo, ErrorLogDictionary = errorLogDictionary });
        }


        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();

            // Numeric job selection: 0 means program then verify, 1 means verify only, and any
            // other value queues neither program nor verify.
            int operationIndex = Convert.ToInt32(JobProcessEnum);

            // powerup/init, setup, printid, optional unique id, verify power up register (optional verify in erase)
            queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0]));
            // Steps 0 and 1 are queued for every flow type, before any branch.
            queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1]));

            // see all implementations, except for read
            if (type == ExecutionFlowType.TypeProgramming)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2]));
                // JobOperation is written to the shared settings while the queue is built, so the
                // queued steps see it when they run later.
                Parameters.JobOperation = ((operationIndex == 0) ? JobOperation.Program : JobOperation.Verify);

                // security register protection and status register clearing are skipped under verify-only
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[4]));
                }
                // 1 erase, 2 blank check, 3 both, 4 smart erase blank check plus both; any other
                // value skips blank check and erase.
                int operationBce = Convert.ToInt32(JobBceProcessEnum);
                
                // see erase
                if (operationBce == 4)
                {
                    // Only selection 4 adds the smart erase blank check, and it goes ahead of the
                    // other two entries.
                    queue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions));
                }
                
                // see blank-check, erase and blank/erase
                if (operationBce == 4 || operationBce == 3 || operationBce == 1)
                {
                    // Selections 1, 3 and 4 get the entry carrying EraseOperation, and 2, 3 and 4
                    // get the region blank check. Selection 3 therefore queues the erase entry
                    // first and the blank check second.
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, EraseOperation));
                }
                
                // see erase, program
                if (operationBce == 4 || operationBce == 3 || operationBce == 2)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // With null or empty enabledRegions, a programming flow leaves out program and
                // verify without throwing, unlike the read flow below.
                if (enabledRegions != null && enabledRegions.Length > 0)
                    switch (operationIndex)
                    {
                        // program and verify
                        case 0:
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        }
                        // see verify and verify-only
                        case 1:
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        }
                    }
            }
            else if (type == ExecutionFlowType.TypeRead)
            {
                Parameters.JobOperation = JobOperation.Read;
                // The read flow queues the ID check a second time, after device setup, then one
                // Read over the enabled regions.
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0]));
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidRegion,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            foreach (var regionOperation in PostRegionOperations)
            {
                // Post-region operations always run for read jobs, even when disabled.
                if (regionOperation.Enabled || type == ExecutionFlowType.TypeRead)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, regionOperation));
            }

            return queue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            CheckForSecurityRegisterData(MemoryRanges);

            var operationBce = Convert.ToInt32(JobBceProcessEnum);

            // A verify-only job (1) with an erase selection (1, 3 or 4) gets warning 200. The
            // queue builder still queues the erase entries in that case, because the erase
            // selection is checked apart from the job selection.
            if (Convert.ToInt32(JobProcessEnum) == 1)
            {
                if (operationBce == 3 || operationBce == 1 || operationBce == 4)
                {
                    errors.Add(new DriverValidationError(200,
                        "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }

            // The warning is only added to errors; the return value comes from ValidateOperations
            // over both the pre- and post-region sets.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
