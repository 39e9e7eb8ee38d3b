/*---------------------------------------------------------------------------------
 *
 * W25 SPI algorithm for Viper V04 BE
 *
 *--------------------------------------------------------------------------------*/

using AlgoApi;
using AlgoBase;
using AlgoEvroliaBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoWinW25
{
    /// <summary>
    /// Describes one serial NOR part. The constructor fixes the device constants. Init turns them
    /// into memory regions and operations that all share one Parameters object.
    /// ConstructOperationQueue then picks those operations by list position to build each job's
    /// queue.
    /// </summary>
    public class AlgoW25QxxBx : AlgoW25
    {
        /// <summary>
        /// Only assigns the fixed device description. Init copies most of these values into
        /// Parameters.
        /// </summary>
        public AlgoW25QxxBx()
        {
            Name = "Winbond W25QxxBx SPI support";
            DriverFeature = "Flash and 3 * 256Bytes Security Register, Status Register 1 and 2";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            Keywords = "Serial NOR Flash";
            DeviceId = 58450;
            MemorySize = "128MBit";
            Manufacturer = ManufacturerList.Winbond;
            DeviceMenuName = "W25Q128BVEIG";
            PartNamesString = "W25Q128BVEIG";
            DevicePackage = "WSON8";
            // Comma-separated adapter numbers. Init turns this string into AdapterIds through
            // CreateAdapterListFromAdapterString.
            AdapterListString = "120104,220117"; //DaI, DaI 2.2
            // Used as the page count of the flash region that Init creates.
            NumUserPages = 65536;
            W25CheckFactoryQeBit = false;
            SecurityRegisterEnabled = true;
            // Two entries, one per status register. Init copies this length into
            // StatusRegisterCount, and the clear-status operation in Init reads indexes 0 and 1,
            // so the array needs at least two entries.
            W25StatusRegisterDefault = new byte[2];
            // Masks pair entry for entry with the defaults above and reach the operations through
            // Parameters.
            W25StatusRegisterMask = new byte[2] { 0xFC, 0x7A };
            IoVoltage = VoltageLevel.V3_3;
            ChipId = new byte[3] { 0xef, 0x40, 0x18 };
            // Computed from the four values assigned above, so those assignments must stay before
            // this line.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.MHz33p3;
            FootNotes = "Register definition: ";
            // The status register 1 table is the same whatever the flag holds. Only the register 2
            // text below depends on SecurityRegisterEnabled.
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n  Bit        Name                            Settings:    \r\n   7         Status Register Protect 0       0: Disabled(Default), 1: Enabled\r\n   6         Sector Protect                  0: 64k Sectors, 1: 4k Sectors\r\n   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM\r\n  4-2        Block Protection Bits[2:0]      See Protected Area table";
            // SecurityRegisterEnabled is set to true a few lines above, so this constructor builds
            // the first text. The same flag also decides in Init whether the three security
            // regions exist, and in ConstructOperationQueue and Validate whether their checks run.
            if (SecurityRegisterEnabled)
            {
                FootNotes += "\r\nStatus Register 2: S15 - S8\r\n  Bit        Name                            Settings:    \r\n   15        Suspend Status - read only \r\n   14        Complement Protect              0: non-reversed, 1: reversed \r\n 13-11       Secutiy Register Lock Bits 3-1  0: Unlocked, 1: Locked (OTP)\r\n   10        Reserved\r\n   9         Quad Enable                     0: Disabled, 1: Enabled\r\n   8         Status Register Protect 1       0: Disabled, 1: Enabled";
            }
            else
            {
                FootNotes += "\r\nStatus Register 2: S15 - S8\r\n  Bit        Name                            Settings:    \r\n   15        Suspend Status - read only \r\n 14-10       Reserved   \r\n   9         Quad Enable                     0: Disabled, 1: Enabled\r\n   8         Status Register Protect 1       0: Disabled, 1: Enabled";
            }

            /* JTAG TCK   1*/
            /* JTAG TMS   9*/
            /* JTAG TDI  10*/
            /* JTAG TDO  11*/
            /*      TRSTn 12*/
            /*      DEBUG 18 */
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12&SKIP", "EX18" };

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Must run before ConstructOperationQueue. It creates the Parameters object that every
        /// operation shares, and it fills PreRegionOperations in the exact order that method
        /// indexes.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // This is an as-cast. If FpgaApi is not an AlgoFpgaApiv04, the result is null, and
            // that null is what every region and operation below receives.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Three flash command descriptions: dual read, quad read and quad page program. They
            // are handed only to the flash region below.
            SQspiCommandParameters readCmdSettings = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters readQuadCmdSettings = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters programCmdSettings = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // This single settings object is passed to every region and operation.
            // CollectDeviceInfo later reads the unique ID, both status-register snapshots, the
            // programmed-byte count and the failure text from it. StatusRegisterCount becomes 2
            // here, from the two-entry default array.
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
                StatusRegisterCount = W25StatusRegisterDefault.Length
            };

            IDictionary<string, string> flashProperties = new Dictionary<string, string>();
            // 4194304 is 4 × 1024 × 1024. It is stored as a string property of the flash region.
            flashProperties.Add("MaxSubRangeSize", "4194304");
            // The flash region spans NumUserPages (65536) pages. It is added to MemoryRegions
            // first, ahead of any security register.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashProperties, FpgaApiV04, Parameters, readCmdSettings, readQuadCmdSettings, programCmdSettings);
            MemoryRegions.Add(FlashCrc32);

            // When this block is skipped, MemoryRegions holds only the flash region.
            if (SecurityRegisterEnabled)
            {
                SQspiCommandParameters readSecurityCmdSettings = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
                SQspiCommandParameters programSecurityCmdSettings = new SQspiCommandParameters("Write Information Row", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xFc, 0x00, 0xFF);

                IDictionary<string, string> securityRegisterProperties = new Dictionary<string, string>();
                // The three security registers share one properties dictionary and the same read
                // and program commands, and each covers one page. They differ only in name and in
                // the final argument: 0x10, 0x20 or 0x30.
                SecurityRegister1 = new AlgoW25SecurityRegister("Security Register 1", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSecurityCmdSettings, programSecurityCmdSettings, 0x10);
                MemoryRegions.Add(SecurityRegister1);

                SecurityRegister2 = new AlgoW25SecurityRegister("Security Register 2", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSecurityCmdSettings, programSecurityCmdSettings, 0x20);
                MemoryRegions.Add(SecurityRegister2);

                SecurityRegister3 = new AlgoW25SecurityRegister("Security Register 3", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSecurityCmdSettings, programSecurityCmdSettings, 0x30);
                MemoryRegions.Add(SecurityRegister3);
            }

            // Power-up and power-down get the same Parameters and FPGA API as every other
            // operation.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // These five Adds fix indexes 0 to 4, which ConstructOperationQueue uses by position.
            // Inserting or reordering an entry changes which operation each queued step runs,
            // without any error.
            PreRegionOperations.Add(new AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new global::AlgoW25.AlgoW25ReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoW25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // The second status byte is the default ORed with 0x02, so bit 1 of status register 2
            // is always set. The footnotes list that bit, S9, as Quad Enable. With the default
            // 0x00 this gives 0x02.
            PreRegionOperations.Add(new AlgoW25ClearStatusRegister(FpgaApiV04, Parameters, 0x20,
                W25StatusRegisterDefault[0], (byte)(W25StatusRegisterDefault[1] | 0x02), 0x00, 0xC7));
            PreRegionOperations.Add(new AlgoW25ReadStatusRegister(FpgaApiV04, Parameters));

            // The only post-region operation. It runs when enabled, and always runs in the
            // read flow.
            PostRegionOperations.Add(new AlgoW25StatusRegister2Bytes(FpgaApiV04, Parameters, true));
            // Queued only by the erase step of the programming flow.
            EraseOperation = new AlgoW25Erase(FpgaApiV04, Parameters);
        }

        /// <inheritdoc/>
        public override string CollectDeviceInfo()
        {
            // Builds an anonymous object whose property names become the JSON keys. The unique ID
            // string is cut with Substring(0, 24), and each status snapshot with Substring(0,
            // StatusRegisterCount * 3), which is 6 characters for two registers. Substring throws
            // ArgumentOutOfRangeException when the string is shorter. ProgrammedBytes is written
            // as eight hex digits, so 4096 becomes "00001000". ChipId bytes 0xEF, 0x40, 0x18 give
            // ManufacturerId "EF" and DeviceId "40 18".
            var coddCwsp = new
            {
                CoddCwspInfo = new
                {
                    DutId = $"{DutId:X2}".TrimEnd(' '),
                    ManufacturerId = $"{Parameters.ChipId[0]:X2}".TrimEnd(' '),
                    DeviceId = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}".TrimEnd(' '),
                    UniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId).Substring(0, 24).TrimEnd(' '),
                    StatusRegisterBeforeComma = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming)
                                                .Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
                    StatusRegisterAfterComma = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming)
                                                .Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
                    ProgrammedBytes = $"{Parameters.ProgrammedBytes:X8}".TrimEnd(' '),
                    Failures = Parameters.Failures.TrimEnd(' ')
                },
                Format = new { }
            };

            // Serialized before the reset below, so the logged and returned JSON holds this run's
            // values.
            var jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(coddCwsp);
            AlgoEvroliaBase.BaseAlgo.Logger.Info("{0}", jsonResult);
            // Set it back to empty data. Codd cwsp should not send the same
            // data twice. Should not have the same StatusRegister and UniqueID again.
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            // The arrays are zeroed in place rather than replaced, so Parameters keeps the same
            // buffers, with the same lengths, for the operations that fill them.
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            // These are the count and failure text that a later call reports if nothing updates
            // them in between.
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";
            return jsonResult;
        }

        /// <inheritdoc/>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Only builds the queue, in the exact order the steps will run. Nothing is executed
            // here.
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            // JobProcessEnum is compared by its integer value with AlgorithmControlList members.
            int jobProcessControlValue = Convert.ToInt32(this.JobProcessEnum);
            if (type == ExecutionFlowType.TypeProgramming)
            {
                // Ignore the user selected combo box value and set the correct
                // job operation from the operation.
                if (jobProcessControlValue == (int)(AlgorithmControlList.ProgramVerify))
                {
                    Parameters.JobOperation = JobOperation.Program;
                }
                else
                {
                    Parameters.JobOperation = JobOperation.Verify;
                }
                // These three steps run for both Program and Verify jobs: the ID check, the
                // unique-ID read, then the status-register read at index 4.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[0]));  // IdCheckOperation
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[1]));  // ReadUniqueId
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[4]));  // AlgoW25ReadStatusRegister, Secreg2

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    if (SecurityRegisterEnabled)
                    {
                        // The security-register protection check runs only when the registers
                        // exist and the job programs.
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[2]));  // AlgoW25CheckSecurityRegisterProtection
                    }
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[3]));  // AlgoW25ClearStatusRegister
                }

                // Worked cases: BlankCheckEraseProgramVerify queues SmartEraseBlankCheck, Erase
                // and BlankCheck. EraseProgram queues Erase and BlankCheck. Erase queues only
                // Erase. ProgramVerify queues only BlankCheck. Any other value adds none of these.
                int jobBceProcessControlValue = Convert.ToInt32(this.JobBceProcessEnum);
                if ((JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.BlankCheckEraseProgramVerify)
                {
                    // The smart erase blank check happens only in the full
                    // blank-check/erase/program/verify sequence, and it comes before the erase.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions));
                }
                if ((JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.BlankCheckEraseProgramVerify ||
                        (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.EraseProgram ||
                          (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.Erase)
                {
                    // Unlike the region steps, erase carries the erase operation and no region
                    // list.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }
                if ((JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.BlankCheckEraseProgramVerify ||
                        (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.EraseProgram ||
                          (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.ProgramVerify)
                {
                    // Blank check is enqueued even when enabledRegions is null or empty. Only
                    // program and verify below are skipped in that case.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }
                // With no enabled region, program and verify are left out entirely.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Only ProgramVerify and Verify add steps. Any other job value leaves program
                    // and verify out, even with regions enabled.
                    switch ((AlgorithmControlList)jobProcessControlValue)
                    {
                        case AlgorithmControlList.ProgramVerify:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            // After program, a verify step follows for the same regions.
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case AlgorithmControlList.Verify:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.TypeRead)
            {
                // The read flow needs at least one enabled region. Otherwise it
                // throws InvalidConfiguration before the queue is returned.
                Parameters.JobOperation = JobOperation.Read;
                // The read flow skips the unique-ID read and both clearing steps. Only the ID
                // check and status read come before the region read.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[0]));  // IdCheckOperation
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[4]));  // Secreg2
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidConfiguration, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post-region operations are appended last in both flows. If type is neither
            // programming nor read, the queue holds only the enabled post-region operations.
            foreach (var postRegionOperation in PostRegionOperations)
            {
                // In the read flow, post-region operations run whether or not they
                // are enabled.
                if (postRegionOperation.Enabled || type == ExecutionFlowType.TypeRead)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, postRegionOperation));
                }
            }
            return operationQueue;
        }

        /// <inheritdoc/>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Security-register data is checked only when those regions exist. The boolean
            // returned is the result of ValidateOperations over all four operation lists.
            if (SecurityRegisterEnabled)
            {
                CheckForSecurityRegisterData(MemoryRanges);
            }
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
