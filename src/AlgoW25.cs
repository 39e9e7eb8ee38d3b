using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoEvroliaBase;
using AlgoEvroliaBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

namespace AlgoWinW25
{
  public partial class AlgoW25 : BaseAlgo, IDriverOperationQueue
  {
    public AlgoW25SecurityRegister SecurityRegister1;
    public AlgoW25SecurityRegister SecurityRegister2;
    public AlgoW25SecurityRegister SecurityRegister3;

    #region public variables

    [Configurable(ConfigurationAccess.AccessHidden)]
    public bool W25NoResetHoldBit { get; set; }

    [Configurable(ConfigurationAccess.AccessHidden)]
    public bool W25CheckFactoryQeBit { get; set; }    // flag only for SPI 231 & 51

    [Configurable(ConfigurationAccess.AccessHidden)]
    public bool W25CheckFactoryAdpBit { get; set; }    // flag only for SPI 231 & 51

    [Configurable(ConfigurationAccess.AccessHidden)]
    public bool SecurityRegisterEnabled { get; set; }

    public byte[] W25StatusRegisterDefault { get; set; }

    [Configurable("W25 Status Register Mask", ConfigurationAccess.AccessHidden, "W25 Status Register Mask Setting",
                  ConfigurationPresentation.Settings)]
    public byte[] W25StatusRegisterMask { get; set; }

    public AlgoW25() : base()
    {
      base.Name = "Winbond W25 support";
      base.DriverFeature = "Basic W25 support";
      base.AlgoTypeVersion = 0;
      base.Version = 1;
      base.AlgoFlavor = 1;
      W25NoResetHoldBit = false;
      base.Keywords = "Serial NOR Flash";
      // DeviceId feeds CalculateDriverId below, so it must be set before DriverId is computed.
      base.DeviceId = 39266;
      base.MemorySize = "1MBit";
      base.Manufacturer = ManufacturerList.Macronix;
      base.DeviceMenuName = "W25X10CLSNIG";
      base.DevicePackage = "SO8";
      base.AdapterListString = "130102";
      // 256 pages at PageSize gives the flash region size passed to FlashOperationCrc32 in Init.
      base.NumUserPages = 256;     // Size of memory in pages. see FlashOperationCharacterize.InitCharacterizationRange();
      W25CheckFactoryQeBit = false;
      W25CheckFactoryAdpBit = false;
      SecurityRegisterEnabled = false;
      // One mask byte per status register, three in all. The inline comments name the bits each
      // byte covers.
      W25StatusRegisterMask = new byte[]
        { 0xFC /* SRP1 SEC TB BP2 BP1 BP0 WEL BUSY */, 0x7B /* nR WPS CMP  LB3 LB2 LB1 nR   SUS */,
          0xE4 /* nR CHIP_PEN PIO0_nCE_LVL nR nR nR nR nR */
        };  // only used for WPROT and heater
      base.IoVoltage = VoltageLevel.V3_3;

      // This will display in header and be stored in the ephemeral.  It needs to match what is read from the chip as ID.
      base.ChipId = new byte[] { 0xEF, 0x30, 0x11 };

      base.PartNamesString = "W25X10CLSNIG";

      // Computed after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are set. Changing any of
      // them changes the ID.
      base.DriverId = CalculateDriverId(base.DeviceId, base.Version, base.AlgoTypeVersion, base.AlgoFlavor);

      base.InitTimeoutMs = 3000;
      base.BusyTimeoutMs = 500;
      base.ClockSpeed = ClockFrequency.MHz20;
      base.FootNotes += "\r\nStatus Register:" +
          "\r\n  Bit        Name                            Settings:    " +
          "\r\n   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled" +
          "\r\n   5         Tob/Bottom Protection           0: TOP, 1: BOTTOM" +
          "\r\n  3-2        Block Protection Bits[1:0]      See Protected Area table";

      base.PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };
      base.AlgoVersioning = new AlgoVersioning("spi_V04");
    }

    #endregion public variables

    public AlgoW25AlgorithmSettings Parameters { get; set; }

    #region Algorithm initialization

    /// <summary>
    /// Builds Parameters from the configured properties, so property changes made after Init do not
    /// reach the operations.
    /// </summary>
    public override void Init()
    {
      this.AdapterIds = CreateAdapterListFromAdapterString(this.AdapterListString);
      PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

      // The as-cast leaves FpgaApiV04 null if FpgaApi is another type. Every operation below
      // receives that reference.
      FpgaApiV04 = FpgaApi as AlgoApi.AlgoFpgaApiv04;

      const byte ResetDefaultValue = 0x00;
      // setup command set structures
      var readSqspiCommandSet = new SQspiCommandParameters("Read", (byte)FsOpCodes.Read, 1, 1, 1, 3, 0, 0);
      var sqspiCommandSet = new SQspiCommandParameters("Page Programming", (byte)FsOpCodes.PageProgram, 1, 1, 1, 3, 0,
                                                       0, 5, 6, 0xFC, 0, 0xFF);

      Parameters = new AlgoW25AlgorithmSettings(this)
        {
          DutId = DutId,
          PageSize = PageSize,
          NumUserPages = NumUserPages,
          ClockSpeed = ClockSpeed,
          DataWidth = DataWidth,
          DataMode = DataMode,
          IoVoltage = IoVoltage,
          InitTimeoutMs = InitTimeoutMs,
          BusyTimeoutMs = BusyTimeoutMs,
          EraseTimeoutMs = EraseTimeoutMs,
          ChipId = ChipId,
          BlankState = this.BlankState,
          SecurityRegisterEnabled = SecurityRegisterEnabled,
          CheckFactoryQeBit = W25CheckFactoryQeBit,
          CheckFactoryAdpBit = W25CheckFactoryAdpBit,
          W25StatusRegisterMask = W25StatusRegisterMask
        };

      IDictionary<string, string> flashOpRgnProperties = new Dictionary<string, string>();
      // 4194304 bytes is 4 MiB per sub-range.
      flashOpRgnProperties.Add("MaxSubRangeSize", "4194304");
      FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashOpRgnProperties,
                                           FpgaApiV04, Parameters, readSqspiCommandSet, sqspiCommandSet);
      MemoryRegions.Add(FlashCrc32);

      //Add core operations
      PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
      PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

      // Add pre-operations
      PreRegionOperations.Add(new AlgoW25R064XxIdCheckOperation(FpgaApiV04, Parameters));  //check if the part is the correct part.
      PreRegionOperations.Add(new global::AlgoW25.AlgoW25ReadUniqueId(FpgaApiV04, Parameters));

      // Add post-operations
      PostRegionOperations.Add(new StatusRegister(FpgaApiV04, Parameters, ResetDefaultValue));
      EraseOperation = new AlgoW25Erase(FpgaApiV04, Parameters);
    }

    // collect device info for the log
    public override string CollectDeviceInfo()
    {
      var grp1 = new DeviceInfo();
      var grp2 = new DeviceInfo();

      var result = new DeviceInfoReport<int, DeviceInfo, DeviceInfo>(1, grp1, grp2);

      return (JsonConvert.SerializeObject(result));
    }

    #endregion Algorithm initialization

    //LSG/Viper Run Differentiation
    #region LSG/Viper Run Differentiation

    /// <summary>
    /// Each algo must determine what operations need to be done to it to prepare for a run.
    /// </summary>
    /// <param name="type">The type of operation you are looking to construct, some algosV3.0 don't are the same
    /// for both, but many will be different for both.</param>
    /// <param name="enabledRegions"> The indexes of the regions that are being operated on.  If there is one region, only
    /// one value is needed in the array. If there are multiple regions, all of the region indexes should be placed
    /// inside this index.This will most likely be the enabled region array indexes.</param>
    /// <returns>The operations in the queue to be operated on one after the other.</returns>

    public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, Int32[] enabledRegions)
    {
      // Queue order: ID check, then optional blank-check/erase steps, then program/verify or read,
      // then the status register step.
      var q = new Queue<DriverOperation>();
      int myJobProcessEnum = Convert.ToInt32(JobProcessEnum);
      if (type == ExecutionFlowType.TypeProgramming)
      {
        // JobProcessEnum 0 selects Program. Any other value selects Verify.
        Parameters.JobOperation = (myJobProcessEnum == 0) ? JobOperation.Program : JobOperation.Verify;

        if (PreRegionOperations[0].Enabled)
        {
          System.Console.WriteLine(" ********** Programming/Verify: Add Operation to the Queue: {0} ",
                                   PreRegionOperations[0].Name);
          q.Enqueue(new DriverOperation(DriverOperationType.RunPreRegionOperation, PreRegionOperations[0], null));
        }

        int myJobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
        System.Console.WriteLine(" ----> B C E - Value: {0} ", myJobBceProcessEnum);

        // BCE value 4 gives smart erase-blank-check, erase, blank check. Value 3 gives erase then
        // blank check. Value 1 gives erase only, value 2 blank check only. Other values add none.
        if (myJobBceProcessEnum == 4) //  JobProcessSequence: Blank Check, Erase, Blank Check
        {
          System.Console.WriteLine("     ****** Add SMART ERASE - BLANK CHECK - Operation to the Queue: {0}",
                                   ((MemoryRegionV3)FlashCrc32).BlankCheckOperation[0].Name);
          q.Enqueue(new DriverOperation(DriverOperationType.SmartEraseBlankCheck, null, new[] { 0 }));
        }

        if (myJobBceProcessEnum == 4 || myJobBceProcessEnum == 3 || myJobBceProcessEnum == 1)
        {
          System.Console.WriteLine("     ****** Add ERASE Operation to the Queue: {0} ", EraseOperation.Name);
          q.Enqueue(new DriverOperation(DriverOperationType.RunErase, EraseOperation, null));
        }

        if (myJobBceProcessEnum == 4 || myJobBceProcessEnum == 3 || myJobBceProcessEnum == 2)
        {
          System.Console.WriteLine("     ****** Add BLANK CHECK Operation to the Queue: {0} ",
                                   ((MemoryRegionV3)FlashCrc32).BlankCheckOperation[0].Name);
          q.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] { 0 }));
        }

        // Program/verify is added only when region 0 is enabled. A null or missing region 0 skips
        // it without error.
        if (enabledRegions != null && enabledRegions.Contains(0))
        {
          switch (myJobProcessEnum)
          {
            // 0 queues program then verify, 1 queues verify only, and other values queue neither.
            case 0:
              System.Console.WriteLine(" -->> Add Programming & Verify to the Queue");
              q.Enqueue(new DriverOperation(DriverOperationType.Program, null, new[] { 0 }));
              q.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
              break;

            case 1:
              System.Console.WriteLine(" -->> Add Verify only to the Queue");
              q.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
              break;

            default:
              break;
          }
        }
      }
      else if (type == ExecutionFlowType.TypeRead)
      {
        Parameters.JobOperation = JobOperation.Read;

        System.Console.WriteLine("  READ Operation: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
        // On read the ID check is always queued, even if it is disabled.
        q.Enqueue(new DriverOperation(DriverOperationType.RunPreRegionOperation, PreRegionOperations[0], null));

        // read if any regions
        if (enabledRegions != null && enabledRegions.Length > 0)
        {
          q.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
        }
        else
        {
          throw new ViperExceptions.ViperException(ErrorCodes.BadOption,
                                                   "ConstructOperationQueue has been called without a region enabled.");
        }
      }

      //Only run the finalize operation if that operation is enabled.
      if (PostRegionOperations[0].Enabled)   // Status Register
      {
        System.Console.WriteLine(" ********** Add Operation to the Queue: {0} ", PostRegionOperations[0].Name);
        // Queued with the pre-region type, not a post-region one.
        q.Enqueue(new DriverOperation(DriverOperationType.RunPreRegionOperation, PostRegionOperations[0], null));
      }
      return q;
    }

    #endregion LSG/Viper Run Differentiation


    public override bool Validate(ref Collection<DriverValidationError> errors)
    {
      return ValidateOperations(ref errors,
                                PreRegionOperations, PreRegionOperationsSet2,
                                PostRegionOperations, PostRegionOperationsSet2);
    }

    /// <summary>
    /// Sets one flag bit per security-register region selected in the ranges. Region 1 maps to
    /// 0x08, 2 to 0x10, 3 to 0x20. For example, regions 1 and 3 give 0x28. Other indexes are
    /// ignored, and an empty list leaves 0.
    /// </summary>
    public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
    {
      // Cleared first so flags from an earlier job are not carried over.
      OtpDataFlags = 0;
      foreach (var range in currentRange)
      {
        if (range.MemoryRegionIndex == 1)
        {
          OtpDataFlags |= 8;
        }
        if (range.MemoryRegionIndex == 2)
        {
          OtpDataFlags |= 16;
        }
        if (range.MemoryRegionIndex == 3)
        {
          OtpDataFlags |= 32;
        }
      }
      Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
    }
  }

  public class AlgoW25AlgorithmSettings : StdSpiAlgorithmSettings
  {
    public AlgoW25 Ref;
    public byte[] W25StatusRegisterDefault;
    public byte[] W25StatusRegisterMask;
    public bool SecurityRegisterEnabled;
    public bool CheckFactoryQeBit;
    public bool CheckFactoryAdpBit;
    public bool W25CheckFactorySfdpBit;
    public long OtpPageSize;
    public int StatusRegisterCount;
    public byte[] StatusRegisterBeforeProgramming = new byte[3];
    public byte[] StatusRegisterAfterProgramming = new byte[3];
    public byte[] UniqueId = new byte[8];
    public long ProgrammedBytes;
    public string Failures = "None";

    public AlgoW25AlgorithmSettings(AlgoW25 classRef)
    {
      this.Ref = classRef;
    }

    /// <summary>
    /// Job process values as AlgoW25QxxFx names them.
    /// </summary>
    public enum Operation
    {
      Program = 0,
      Verify = 1
    }
  }
}
