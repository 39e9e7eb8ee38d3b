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
    /// Describes a 4-Mbit, 1.8 V part. The constructor sets the device constants. Init builds the
    /// regions and four pre-region operations, which share one Parameters object.
    /// ConstructOperationQueue selects those operations by index.
    /// </summary>
    public class AlgoW25QxxEw : AlgoW25
    {
        public AlgoW25QxxEw()
        {
            Name = "Winbond W25 SPI support";
            DriverFeature = "Flash and 3 * 256Bytes Security Register, Status Register 1 and 2";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            Keywords = "Serial NOR Flash";
            DeviceId = 16811;
            MemorySize = "4MBit";
            Manufacturer = ManufacturerList.Winbond;
            DeviceMenuName = "W25Q40EWSNIG";
            PartNamesString = "W25Q40EWSNIG";
            DevicePackage = "SO8";
            // Single adapter number. Init turns this string into AdapterIds.
            AdapterListString = "130102"; //DaI 3.1
            // Page count for the flash region created in Init.
            NumUserPages = 2048;
            W25CheckFactoryQeBit = false;
            SecurityRegisterEnabled = true;
            // Two entries, one per status register. The clear-status operation in Init reads
            // indexes 0 and 1, so both must exist.
            W25StatusRegisterDefault = new byte[2];
            W25StatusRegisterMask = new byte[2] { 0xFC, 0x7A };
            // The device I/O voltage, copied into Parameters in Init.
            IoVoltage = VoltageLevel.V1_8;
            ChipId = new byte[3] { 0xef, 0x60, 0x13 };
            // Depends on the four values set above, so they must be assigned first.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.MHz33p3;
            FootNotes = "Register definition: ";
            // Built without regard to SecurityRegisterEnabled. The register 2 table has no row for
            // bit 10.
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n  Bit        Name                            Settings:    \r\n   7         Status Register Protect         0: Disabled(Default), 1: Enabled\r\n   6         Sector Protect                  0: 64k Sectors, 1: 4k Sectors\r\n   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM\r\n  4-2        Block Protection Bits[2:0]      See Protected Area table" +
                "\r\n\r\nStatus Register 2: S15 - S8\r\n  Bit        Name                            Settings:    \r\n   15        Suspend Status - read only \r\n   14        Complement Protect              0: non-reversed, 1: reversed \r\n 13-11       Secutiy Register Lock Bits 3-1  0: Unlocked, 1: Locked (OTP)\r\n   9         Quad Enable                     0: Disabled, 1: Enabled\r\n   8         Status Register Lock - volatile";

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
        /// Must run before ConstructOperationQueue. That method reads PreRegionOperations by index
        /// and relies on the Parameters object created here.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // This is an as-cast. It yields null when FpgaApi is not an AlgoFpgaApiv04, and that
            // value is passed to every region and operation below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Dual read, quad read and quad page program commands. They go only to the flash
            // region.
            SQspiCommandParameters readCmdSettings = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters readQuadCmdSettings = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters programCmdSettings = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // The shared settings object that every region and operation receives.
            // StatusRegisterCount is not set in this initializer.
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

            IDictionary<string, string> flashProperties = new Dictionary<string, string>();
            // 4194304 is 4 × 1024 × 1024, stored as a string property of the flash region.
            flashProperties.Add("MaxSubRangeSize", "4194304");
            // The flash region covers 2048 pages and is the first entry in MemoryRegions.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashProperties, FpgaApiV04, Parameters, readCmdSettings, readQuadCmdSettings, programCmdSettings);
            MemoryRegions.Add(FlashCrc32);

            // When this block is skipped, only the flash region is registered.
            if (SecurityRegisterEnabled)
            {
                SQspiCommandParameters readSecurityCmdSettings = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
                SQspiCommandParameters programSecurityCmdSettings = new SQspiCommandParameters("Write Information Row", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xFc, 0x00, 0xFF);

                IDictionary<string, string> securityRegisterProperties = new Dictionary<string, string>();
                // The three registers share one properties dictionary and the same read and
                // program commands, one page each. They differ only in name and in the final
                // argument: 0x10, 0x20 or 0x30.
                SecurityRegister1 = new AlgoW25SecurityRegister("Security Register 1", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSecurityCmdSettings, programSecurityCmdSettings, 0x10);
                MemoryRegions.Add(SecurityRegister1);

                SecurityRegister2 = new AlgoW25SecurityRegister("Security Register 2", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSecurityCmdSettings, programSecurityCmdSettings, 0x20);
                MemoryRegions.Add(SecurityRegister2);

                SecurityRegister3 = new AlgoW25SecurityRegister("Security Register 3", 1, securityRegisterProperties, FpgaApiV04, Parameters, readSecurityCmdSettings, programSecurityCmdSettings, 0x30);
                MemoryRegions.Add(SecurityRegister3);
            }

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // These are exactly four pre-region operations, at indexes 0 to 3 in this order.
            // ConstructOperationQueue uses all four by position, so reordering them changes which
            // step runs.
            PreRegionOperations.Add(new AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new global::AlgoW25.AlgoW25ReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoW25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // Bit 1 of the second status byte is forced on: default 0x00 | 0x02 gives 0x02. That
            // is bit S9, which the footnotes list as Quad Enable.
            PreRegionOperations.Add(new AlgoW25ClearStatusRegister(FpgaApiV04, Parameters, 0x02,
                W25StatusRegisterDefault[0], (byte)(W25StatusRegisterDefault[1] | 0x02), 0x00, 0xC7));

            // The only post-region operation. It is queued after the region steps when enabled,
            // and in every read flow.
            PostRegionOperations.Add(new AlgoW25StatusRegister2Bytes(FpgaApiV04, Parameters, false));
            // Queued only by the erase step of the programming flow.
            EraseOperation = new AlgoW25Erase(FpgaApiV04, Parameters);
        }

        /// <inheritdoc/>
        public override string CollectDeviceInfo()
        {
            // Reports only the unique ID, as the full buffer string with no cutting or trimming.
            // Nothing here logs or clears that buffer, so a later call shows the same bytes unless
            // an operation rewrites them.
            var coddCwsp = new
            {
                CoddCwspInfo = new
                {
                    UniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId)
                },
                Format = new { }
            };

            // Newtonsoft turns the anonymous object's property names into JSON keys, and the empty
            // Format object becomes {}.
            return Newtonsoft.Json.JsonConvert.SerializeObject(coddCwsp);
        }

        /// <inheritdoc/>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Only builds the queue, in execution order. Nothing runs here.
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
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
                // Both job kinds start with the ID check and the unique-ID read. This flow queues
                // no status-register read.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[0]));  // IdCheckOperation
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[1]));  // ReadUniqueId

                // Program jobs add the protection check and status clearing. The check is queued
                // whatever SecurityRegisterEnabled holds.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[2]));  // AlgoW25CheckSecurityRegisterProtection
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[3]));  // AlgoW25ClearStatusRegister
                }

                // Worked cases: BlankCheckEraseProgramVerify queues SmartEraseBlankCheck, Erase
                // and BlankCheck. EraseProgram queues Erase and BlankCheck. Erase queues only
                // Erase. ProgramVerify queues only BlankCheck. Any other value adds none of these.
                int jobBceProcessControlValue = Convert.ToInt32(this.JobBceProcessEnum);
                if ((JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.BlankCheckEraseProgramVerify)
                {
                    // The smart erase blank check is only part of the full
                    // blank-check/erase/program/verify sequence.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions));
                }
                if ((JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.BlankCheckEraseProgramVerify ||
                        (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.EraseProgram ||
                          (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.Erase)
                {
                    // Carries the erase operation itself and no region list.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }
                if ((JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.BlankCheckEraseProgramVerify ||
                        (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.EraseProgram ||
                          (JobBceProcessControlList)jobBceProcessControlValue == JobBceProcessControlList.ProgramVerify)
                {
                    // Blank check is enqueued regardless of enabledRegions. Only program and
                    // verify depend on it.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }
                // Without an enabled region, program and verify are left out, but every earlier
                // step stays queued.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Only ProgramVerify and Verify add steps. Any other value adds nothing here.
                    switch ((AlgorithmControlList)jobProcessControlValue)
                    {
                        case AlgorithmControlList.ProgramVerify:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            // A verify step follows program for the same regions.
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
                // No status read precedes reading the regions in this flow.
                Parameters.JobOperation = JobOperation.Read;
                // Read needs at least one enabled region. Otherwise the exception below escapes
                // and no queue is returned.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Execute, PreRegionOperations[0]));  // IdCheckOperation
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidConfiguration, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // If type is neither programming nor read, the queue holds only the enabled
            // post-region operations.
            foreach (var postRegionOperation in PostRegionOperations)
            {
                // In the read flow, post-region operations run even when disabled.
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
            // CheckForSecurityRegisterData runs on every validation here. The boolean returned is
            // the result of ValidateOperations over all four operation lists.
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
