/*
 * Describes one serial NOR flash device for a programmer driver and builds the steps that program,
 * verify, read or erase it. The constructor fills fixed device data: identity, sizes, status
 * register defaults and masks, and footnote text derived from those values. Init turns that data
 * into SPI command sets, one flash region, three security register regions and an ordered list of
 * pre-region and post-region operations, all sharing one Parameters object.
 * ConstructOperationQueue picks those operations by list index for each flow. CollectDeviceInfo
 * reports what the operations recorded in Parameters as JSON and then resets it. The erase
 * operation erases the flash in batches of 64 KB blocks, then erases each security register whose
 * lock bit is clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoEvroliaBase.StdOperations;
using AlgoFoundation;
using AlgoW25;
using AlgoWinW25.W25QxxRx;

namespace AlgoWinW25
{ 
	////////////////////////////////////////////////////////////////////////////
	// Algorithm Definition
	////////////////////////////////////////////////////////////////////////////
	public class AlgoW25QxxRx : AlgoW25
	{
		//======================================================================
		// Public AlgoEvroliaBase.BaseAlgo.BaseAlgo Overrides
		//======================================================================
		#region Public BaseAlgo Overrides

		////////////////////////////////////////////////////////////////////////
		// Constructor
		////////////////////////////////////////////////////////////////////////
		public AlgoW25QxxRx()
		{
			Name = "Winbond W25 SPI support";
			DriverFeature = "Flash and 3 * 256Bytes Security Register, Status Register 1, 2 and 3";
			Keywords = "Serial NOR Flash";
			
			//Update the Driver status
			ReleaseStatus = DriverReleaseStatus.Production;

			// Specify versioning
			AlgoTypeVersion = 1;
			// Version, AlgoTypeVersion and AlgoFlavor are combined with DeviceId into DriverId
			// further down, so changing any of them changes DriverId.
			Version = 2;
			AlgoFlavor = 0;

			Manufacturer = ManufacturerList.Winbond;
			DeviceId = 0x10509;
			MemorySize = "128MBit";
			DeviceMenuName = "W25Q12RVCSIQ";
			PartNamesString = "W25Q12RVCSIQ,W25Q12RVCSJQ";
			DevicePackage = "SO8";
			AdapterListString = "130104,330104";
			// Several later choices compare this count against fixed thresholds. With 65536 pages,
			// the check against 32768 turns on 4-byte addressing, the extra Status Register 3
			// footnote lines and the flex block and address mode steps. The check against 16384
			// fails, so bit 10 is footnoted as Reserved. The erase uses 65536 / 256 = 256 blocks
			// of 64 KB, which is 16 MB and matches MemorySize.
			NumUserPages = 65536L;

			// Device operating parameters
			W25StatusRegisterMask = new byte[] { 0xFC, 0x7A, 0xF6 };
			ChipId = new byte[] { 0xEF, 0x40, 0x18 };
			// Byte 1 has bit 0x02 set, so the footnote lists Quad Enable as permanently enabled.
			// Init also ORs 0x2 into this byte when it builds the clear status register step.
			W25StatusRegisterDefault = new byte[] { 0x00, 0x02, 0x40 };
			// This value reaches the operations only through Parameters.CheckFactoryQeBit, which
			// Init sets from it.
			W25CheckFactoryQeBit = true;
			// The flag is derived from NumUserPages, so it must be assigned after NumUserPages. It
			// selects the 4-byte command variants in Init and the 4- or 3-byte address length in
			// the erase commands.
			Support4ByteAddressing = NumUserPages >= 32768L;
			// This must stay after the versioning fields and DeviceId are set, because it reads
			// their current values.
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
			IoVoltage = VoltageLevel.V3_3;
			InitTimeoutMs = 3000;
			BusyTimeoutMs = 500;
			ClockSpeed = (ClockFrequency)9;
			// FootNotes is built up by appending, so the if blocks below decide which register
			// rows appear and in what order.
			FootNotes = "Register definition: ";
			FootNotes += "\r\nStatus Register 1: S7 - S0\r\n"
				       + "  Bit        Name                               Settings:    " + "\r\n"
				       + "   7         Status Register Protect            0: Disabled (Default), 1: Enabled" + "\r\n"
				       + "   6         Sector Protect                     0: 64k Sectors (Default), 1: 4k Sectors" + "\r\n"
				       + "   5         Tob/Bottom Protection              0: Top (Default), 1: Bottom" + "\r\n"
				       + "  4-2        Block Protection Bits[2:0]         See Protected Area table\r\n"
				       + "\r\nStatus Register 2: S15 - S8\r\n"
				       + "  Bit        Name                               Settings:    " + "\r\n"
				       + "   14        Complement Protect                 0: Non-reversed (Default), 1: Reversed \r\n"
					   + " 13-11       Security Register Lock Bits 3-1    0: Unlocked (Default), 1: Locked (OTP)";
			// With 65536 pages the else branch runs and bit 10 is listed as Reserved.
			if (NumUserPages <= 16384L)
			{
				FootNotes += "\r\n   10        SFDP Security Register             1: Default Locked (OTP)";
			}
			else
			{
				FootNotes += "\r\n   10        Reserved";
			}
			// The default byte 1 is 0x02, and 0x02 & 0x02 = 0x02, so the permanently enabled
			// wording is chosen.
			if ((W25StatusRegisterDefault[1] & 0x02) == 0x02)
			{
				FootNotes += "\r\n   9         Quad Enable                        1: Permanently Enabled";
			}
			else
			{
				FootNotes += "\r\n   9         Quad Enable                        0: Disabled (Default), 1: Enabled";
			}
            FootNotes += "\r\n\r\nStatus Register 3: S23 - S16\r\n"
					   + "  Bit        Name                               Settings:";
			// The mask byte 2 is 0xF6, and 0xF6 & 0x80 = 0x80, so the Hold/Reset row is included.
			if ((W25StatusRegisterMask[2] & 0x80) == 0x80)
			{
				FootNotes += "\r\n   23        Hold/Reset                         0: Hold (Default), 1: Reset";
			}
			FootNotes += "\r\n 22-21       Output Drive Strength 1-0          00: 25-ohm, 01: 33-ohm, 10: 50-ohm (Default), 11: 100-ohm";
			// This uses the same 32768 threshold as Support4ByteAddressing, so these rows appear
			// exactly when 4-byte addressing is on.
			if (NumUserPages >= 32768L)
			{
				FootNotes += "\r\n   20        Data Strobe                        0: Disable (Default), 1: Enable" + 
					"\r\n   18        Write Protect Selection            0: All Flex Blocks are Unlocked (Default), 1: All Flex Blocks are Locked" +
					"\r\n   17        Power - Up Address Mode            0: 3-Byte Address Mode (Default), 1: 4-Byte Address Mode" +
					"\r\n";
			}
			
			PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12&SKIP", "EX18" };

			// IDriverVersioning must know about "public string DriverId"
			AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
		}


		////////////////////////////////////////////////////////////////////////
		// Init
		////////////////////////////////////////////////////////////////////////
		public override void Init()
		{
			// Both lists are parsed from the comma-separated strings set in the constructor. Init
			// therefore depends on those strings being filled first.
			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

			// The as cast yields null instead of throwing when FpgaApi is another type, and every
			// region and operation below receives this value.
			FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

			// These parameters are required to create the flash region
			SQspiCommandParameters fastReadDual = new SQspiCommandParameters(
				"Fast Read Dual", 0x3b, 1, 1, 2, 3, 0, 8);
			// Each command is first built with 3 as its sixth argument, the same position where
			// the erase code passes 3 or 4 address bytes.
			SQspiCommandParameters fastReadQuad = new SQspiCommandParameters(
				"Fast Read Quad", 0x6b, 1, 1, 4, 3, 0, 8);
			SQspiCommandParameters quadPageProgramming = new SQspiCommandParameters(
				"Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xfc, 0x00, 0xff);
			// In 4-byte mode the read and quad program commands are replaced with different
			// opcodes and an address length of 4.
			if (Support4ByteAddressing)
			{
				fastReadDual = new SQspiCommandParameters(
					"Fast Read Dual", 0x3c, 1, 1, 2, 4, 0, 8);
				fastReadQuad = new SQspiCommandParameters(
					"Fast Read Quad", 0x6c, 1, 1, 4, 4, 0, 8);
				quadPageProgramming = new SQspiCommandParameters(
						"Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0, 5, 6, 0xfc, 0x00, 0xff);
			}
			SQspiCommandParameters r48ReadSecurityRegister = new SQspiCommandParameters(
				"Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
			SQspiCommandParameters r42ProgramSecurityRegister = new SQspiCommandParameters(
				"Write Information Row", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xfc, 0x00, 0xff);
			// The security register commands keep opcodes 0x48 and 0x42 in 4-byte mode, and only
			// the address length changes from 3 to 4.
			if (Support4ByteAddressing)
			{
				r48ReadSecurityRegister = new SQspiCommandParameters(
				"Read/Verify Security Register", 0x48, 1, 1, 1, 4, 0, 8);
				r42ProgramSecurityRegister = new SQspiCommandParameters(
					"Write Information Row", 0x42, 1, 1, 1, 4, 0, 0, 5, 6, 0xfc, 0x00, 0xff);
			}
			// init Algo parameter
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
				OtpPageSize = 256L,
				CheckFactoryQeBit = W25CheckFactoryQeBit,
				CheckFactoryAdpBit = false,
				SecurityRegisterEnabled = true, // customer requirement, allow to program all 3 byte security registers by default
				W25StatusRegisterDefault = W25StatusRegisterDefault,
				W25StatusRegisterMask = W25StatusRegisterMask,
				StatusRegisterCount = 3, // always do 3 since algo does not know which chip software is talking to
				Support4ByteAddressing = Support4ByteAddressing
			};
			// The class to handle the PHD
			IDictionary<string, string> configDictionary = new Dictionary<string, string>();

			// The value is passed to the flash region as text, not as a number.
			configDictionary.Add("MaxSubRangeSize", "2097152");

			// The flash region gets the full page count and the dual read, quad read and quad
			// program commands chosen above.
			FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, configDictionary,
				FpgaApiV04, Parameters, fastReadDual, fastReadQuad, quadPageProgramming);
			// MemoryRegions is filled in the order flash, then security registers 1, 2 and 3.
			MemoryRegions.Add(FlashCrc32);

			IDictionary<string, string> securityConfigDictionary = new Dictionary<string, string>();
			// Each security register region is one page long and differs only in name and its last
			// argument, 0x10, 0x20 or 0x30. All three share the same empty config dictionary
			// instance.
			SecurityRegister1 = new AlgoW25SecurityRegister("Security Register 1", 1L, securityConfigDictionary,
				FpgaApiV04, Parameters, r48ReadSecurityRegister, r42ProgramSecurityRegister, 0x10);
			MemoryRegions.Add(SecurityRegister1);
			SecurityRegister2 = new AlgoW25SecurityRegister("Security Register 2", 1L, securityConfigDictionary,
				FpgaApiV04, Parameters, r48ReadSecurityRegister, r42ProgramSecurityRegister, 0x20);
			MemoryRegions.Add(SecurityRegister2);
			SecurityRegister3 = new AlgoW25SecurityRegister("Security Register 3", 1L, securityConfigDictionary,
				FpgaApiV04, Parameters, r48ReadSecurityRegister, r42ProgramSecurityRegister, 0x30);
			MemoryRegions.Add(SecurityRegister3);

			// POWER UP
			PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);

			// POWER DOWN
			PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

			// INIT
			PreRegionOperations.Add(new AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));

			// READ FLASH UNIQUE ID
			PreRegionOperations.Add(new AlgoW25ReadUniqueId(FpgaApiV04, Parameters));

			// READ AND CHECK SECURITY REGISTER PROTECTIONS
			PreRegionOperations.Add(new AlgoW25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));

			// CLEAR STATUS REGISTER AX301-4593 (C1119)
			PreRegionOperations.Add(new AlgoW25ClearStatusRegister(FpgaApiV04, Parameters,
				3, Parameters.W25StatusRegisterDefault[0],
                (byte)(Parameters.W25StatusRegisterDefault[1] | 0x2), Parameters.W25StatusRegisterDefault[2], 0xC7));

			// READ STATUS REGISTER 1, 2 and 3
			PreRegionOperations.Add(new AlgoW25ReadStatusRegister(FpgaApiV04, Parameters));

			// IF FLEX BLOCK OR BIG FLEX BLOCKS ARE ENABLED, DISABLE THEM
			PreRegionOperations.Add(new AlgoW25QxxRx_ClearFlexBlocks(FpgaApiV04, Parameters));

			// SET 4BYTE ADDRESS MODE
			PreRegionOperations.Add(new AlgoW25QxxRx_4ByteAddressMode(FpgaApiV04, Parameters));

			// WRITE STATUS REGISTER 1, 2 and 3 IN verify_only MODE
			PostRegionOperations.Add(new AlgoW25StatusRegister3Bytes(FpgaApiV04, Parameters));

			// EraseOperation is kept outside PreRegionOperations, and ConstructOperationQueue
			// enqueues it directly. The indices used there are: 0 id check, 1 unique id, 2
			// protection check, 3 clear status register, 4 read status register, 5 clear flex
			// blocks, 6 4-byte address mode. Changing the Add order above changes which step each
			// index runs.
			EraseOperation = new AlgoW25QxxRx_Erase(FpgaApiV04, Parameters);
		}

		////////////////////////////////////////////////////////////////////////
		// CollectDeviceInfo
		////////////////////////////////////////////////////////////////////////
		public override String CollectDeviceInfo()
		{
			// X2 pads DutId to at least two uppercase hex digits.
			string dutId = string.Format("{0:X2}", DutId);
			string chipId1 = string.Format("{0:X2}", Parameters.ChipId[0]);
			string chipId23 = string.Format("{0:X2} {1:X2}", Parameters.ChipId[1], Parameters.ChipId[2]);
			// Substring(0, 24) throws ArgumentOutOfRangeException if the unique ID string is
			// shorter than 24 characters.
			string uniqueID = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
			// Three characters are kept per status register, so with StatusRegisterCount 3 the
			// first 9 characters are used before trailing spaces are trimmed.
			string statusRBefore = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming);
			string statusRAfter = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming);
			// X8 gives eight hex digits, so 256 programmed bytes become 00000100.
			string programmedBytes = string.Format("{0:X8}", Parameters.ProgrammedBytes);
			DeviceInfoRecord<string, string, string, string, string, string, string, string> deviceInfo =
				new DeviceInfoRecord<string, string, string, string, string, string, string, string>(dutId.TrimEnd(' '),
											    chipId1.TrimEnd(' '),
											    chipId23.TrimEnd(' '),
											    uniqueID.Substring(0, 24).TrimEnd(' '),
											    statusRBefore.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
											    statusRAfter.Substring(0, Parameters.StatusRegisterCount * 3).TrimEnd(' '),
											    programmedBytes.TrimEnd(' '),
											    Parameters.Failures.TrimEnd(' '));
			// The second part of the report is a default DeviceInfo, and only the record carries
			// device values.
			DeviceInfo devResult = new DeviceInfo();

			DeviceInfoReport<DeviceInfoRecord<string, string, string, string, string, string, string, string>, DeviceInfo> jsonResult =
				new DeviceInfoReport<DeviceInfoRecord<string, string, string, string, string, string, string, string>, DeviceInfo>(deviceInfo, devResult);
			// The same JSON string is logged and returned, so the caller gets exactly what was
			// logged.
			string jsonDevInfoString = JsonConvert.SerializeObject(jsonResult);
			Logger.Info("{0}", jsonDevInfoString);

			// Clear Parameters
			Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
			// The reset runs only after serializing, so the next device starts with zeroed
			// buffers, zero programmed bytes and Failures set to None.
			Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
			Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
			Parameters.ProgrammedBytes = 0L;
			Parameters.Failures = "None";

			return jsonDevInfoString;
		}
		
		////////////////////////////////////////////////////////////////////////
		// ConstructOperationQueue
		////////////////////////////////////////////////////////////////////////
		public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
		{
			// A new queue is built on each call. Nothing from an earlier call is reused except the
			// operation objects themselves.
			Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
			// Convert.ToInt32 gives the underlying enum numbers that the comparisons below test.
			int jobP = Convert.ToInt32(JobProcessEnum);
			int bceP = Convert.ToInt32(JobBceProcessEnum);
			if (type == ExecutionFlowType.TypeProgramming)
			{
				// jobP 0 selects Program. Any other value selects Verify, which skips
				// the protection check, the status clear and the flex block clearing.
				Parameters.JobOperation = (jobP == 0) ? JobOperation.Program : JobOperation.Verify;
				// Every programming flow starts with the id check, the unique id read and the
				// status register read (index 4), in that order.
				operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[0]));
				operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[1]));
				operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[4]));
				if (NumUserPages >= 32768)
				{
					// In 4-byte mode the address mode step runs before any flex block clearing or
					// region step.
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[6]));
				}
				if (Parameters.JobOperation == JobOperation.Program)
				{
					if (NumUserPages >= 32768)
					{
						// Flex block clearing (index 5) runs only for Program on large parts, and
						// always before the protection check and the status clear.
						operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[5]));
					}
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[2]));
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[3]));
				}
				// bceP 4 runs smart erase blank check, erase and blank check. bceP 3 runs erase and
				// blank check. bceP 1 runs erase only. bceP 2 runs blank check only.
				if (bceP == 4) // Blank Check Erase
				{
					// Region steps pass null as the operation and carry enabledRegions. For bceP 4
					// the queue order is smart erase blank check, erase, then blank check.
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, enabledRegions));
				}
				if (bceP == 4 || bceP == 3 || bceP == 1)
				{
					// Erase is queued without enabledRegions, because EraseOperation erases the
					// whole flash and any unlocked security registers regardless of which regions
					// are enabled.
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
				}
				if (bceP == 4 || bceP == 3 || bceP == 2)
				{
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
				}
				// Program and verify are queued only when at least one region is enabled. jobP 0
				// programs then verifies, jobP 1 only verifies, and other values add neither.
				if (enabledRegions != null && enabledRegions.Length > 0)
				{
					// This switches on jobP rather than Parameters.JobOperation, so a jobP of 2
					// runs Verify-mode pre-steps but queues no region step here.
					switch (jobP)
					{
						case 0:
							operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
							operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
							break;
						case 1:
							operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
							break;
					}
				}
			}
			// The read flow builds its queue from scratch. It uses only indices 0 and 1, plus 6 on
			// large parts, and never reads the status registers before the region read.
			if (type == ExecutionFlowType.TypeRead)
			{
				Parameters.JobOperation = JobOperation.Read;
				operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[0]));
				operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[1]));
				if (NumUserPages >= 32768)
				{
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, PreRegionOperations[6]));
				}
				// A read flow with no enabled region has nothing to read, so it fails instead
				// of returning a queue with no region step.
				if (enabledRegions != null && enabledRegions.Length > 0)
				{
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
				}
				else
                {
					// The throw discards the partly built queue, so the caller gets no queue at
					// all.
					throw new ViperException(ErrorCodes.InternalError, "ConstructOperationQueue has been called without a region enabled.");
				}
			}
			// In a read flow the post-region status register operation runs even when
			// disabled. For other flows it runs only when enabled.
			foreach (var run in PostRegionOperations)
			{
				if (run.Enabled || type == ExecutionFlowType.TypeRead)
				{
					operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunSettingIndependant, run));
				}
			}
			// Post-region steps always come last, after any region step.
			return operationQueue;
		}

        //======================================================================
        // Public functions: Validate
        //======================================================================
        public override bool Validate(ref Collection<DriverValidationError> errors)
		{
			// Security register data is checked against MemoryRanges before the operations are
			// validated. Only the result of ValidateOperations is returned.
			CheckForSecurityRegisterData(MemoryRanges);
			// Both operation sets are validated, including the second pre- and post-region sets
			// that Init does not fill.
			return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
				PostRegionOperations, PostRegionOperationsSet2);
		}
		#endregion Public AlgoEvroliaBase.BaseAlgo.BaseAlgo Overrides
	}

	////////////////////////////////////////////////////////////////////////////
	// Operation Definition
	////////////////////////////////////////////////////////////////////////////
	[Serializable]
	public class AlgoW25QxxRx_Erase : IRun
	{
		/// <summary>
		/// The logger is static, so every instance of this operation shares it.
		/// </summary>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		//======================================================================
		// IOperation
		//======================================================================
		#region IOperation
		private bool _enabled = true;
		/// <summary>
		/// False marks the erase as a step that cannot be skipped as optional.
		/// </summary>
		public bool Optional
		{
			get
			{ 
				return false;
			}
		}
		/// <summary>
		/// The field starts true, and callers may switch it off through the setter.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
			}
		}
		public string Name
		{
			get
			{
				return "W25QxxRx Erase Operation"; 
			}
		}
		/// <summary>
		/// True marks the erase as a step that changes device contents.
		/// </summary>
		public bool ModifiesDevice
		{
			get
			{
				return true;
			}
		}
		public bool RunSerial
		{
			get
			{
				return false;
			}
		}
		#endregion IOperation

		/// <summary>
		/// Both fields are set once in the constructor. The settings object is the same instance
		/// the other operations use.
		/// </summary>
		private AlgoFpgaApiv04 _api;
		private AlgoW25AlgorithmSettings _parms;
		
		//======================================================================
		// AlgoW25QxxRx_Erase
		//======================================================================
		////////////////////////////////////////////////////////////////////////
		// Constructor 
		////////////////////////////////////////////////////////////////////////
		public AlgoW25QxxRx_Erase(AlgoFpgaApiv04 api, AlgoW25AlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;
		}
		//----------------------------------------------------------------------
		// Erase Chip by 64K sectors, 16 sectors at time
		//----------------------------------------------------------------------
		public void Run()
		{
			// Each EraseDevice call covers 16 blocks of 64 KB, which is 1 MB per batch.
			uint maxSimSectors = 16;
			// 64 KBytes erase
			SQspiCommandParameters qEraseBlock = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8,
				1, 1, 1, (uint)(_parms.Support4ByteAddressing ? 4 : 3), 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);

			// With 65536 pages, sectors is 256, so the loop runs for sector 0, 16, 32 and so on up
			// to 240, which is 16 batches.
			ulong sectors = (ulong)(_parms.NumUserPages / 256L);
			spiApiResponse res;

			for (uint sector = 0; sector < sectors; sector += maxSimSectors)
			{
				// The byte offset of the batch start is the sector index times 65536. For example,
				// sector 16 gives 0x100000. Offsets above 4 GB would wrap.
				uint startOffset = sector * (64 * 1024);
				_api.EraseDevice(qEraseBlock, maxSimSectors, 64 * 1024, startOffset, 64 * 1024);
				// Each batch result is collected before the next batch starts. A failure throws
				// with the batch start offset, and the remaining batches and the security
				// registers are not erased.
				res = _api.EndVerifyData(20000);
				if (res.Fail)
				{
					throw new ViperException(ErrorCodes.IoFailure,
						string.Format(" {0} at address 0x{1:X} ", 
								res.ResponseString, startOffset));
				}
			}

			// The security register erase uses the same 4- or 3-byte address length as the block
			// erase.
			SQspiCommandParameters qEraseSecRgsCommand = new SQspiCommandParameters("Erase Security Register",
				0x44, 1, 1, 1, (uint)(_parms.Support4ByteAddressing ? 4 : 3), 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);

			SQspiCommandParameters qSr2ReadCommand = new SQspiCommandParameters("Read Status Register 2", 0x35,
				1, 0, 1, 0, 0, 0);
			byte[] readStatusRegister2;
			// A single byte of Status Register 2 is read once, before the loop, and all three lock
			// checks use it.
			_api.ReadDataFifo(qSr2ReadCommand, 0, 1, 1, out readStatusRegister2);

			// bitPlace starts at 0x08 and becomes 0x10 and 0x20, testing bits 3 to 5 of Status
			// Register 2. These are S11 to S13, which the footnote lists as security register lock
			// bits. A set bit skips that register.
			byte bitPlace = 8;
			for (uint secRgsNo = 1; secRgsNo < 4; secRgsNo++)
			{
				if ((readStatusRegister2[0] & bitPlace) == 0)
				{
					// 4 KBytes erase
					uint startOffset = secRgsNo * (1 << 12);
					_api.EraseDevice(qEraseSecRgsCommand, 1, 1 << 12, startOffset, 1 << 12);
					res = _api.EndVerifyData(20000);
					if (res.Fail)
					{
						throw new ViperException(ErrorCodes.IoFailure,
							string.Format(" {0} at address 0x{1:X} ", 
									res.ResponseString, startOffset));
					}
				}
				// The shift moves the test to the next register's lock bit. After register 3 it
				// reaches 0x40, which is never tested.
				bitPlace = (byte)(bitPlace << 1);
			}
		}

		////////////////////////////////////////////////////////////////////////
		// Validate (IOperation)
		////////////////////////////////////////////////////////////////////////
		public bool Validate(Collection<DriverValidationError> errors)
		{
			// The erase always reports validation as false and adds nothing to errors.
			return false;
		}
		////////////////////////////////////////////////////////////////////////
		// Test (IOperation)
		////////////////////////////////////////////////////////////////////////
		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}
		////////////////////////////////////////////////////////////////////////
		// GetData (IOperation)
		////////////////////////////////////////////////////////////////////////
		public byte[] GetData(byte[] dat)
		{
			// Data access does not apply to this operation: GetData, PutData, Get and Put all
			// return null.
			return null;
		}
		////////////////////////////////////////////////////////////////////////
		// PutData (IOperation)
		////////////////////////////////////////////////////////////////////////
		public byte[] PutData(byte[] dat)
		{
			return null;
		}
		////////////////////////////////////////////////////////////////////////
		// Get (IOperation)
		////////////////////////////////////////////////////////////////////////
		public string Get(string msg)
		{
			return null;		
		}
		////////////////////////////////////////////////////////////////////////
		// Put (IOperation)
		////////////////////////////////////////////////////////////////////////
		public string Put(string cmd) 
		{
			return null;		
		}

	}
}
