using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Linq;


namespace AlgoEvroliaBase.StdOperations {

#region Docotte
/// <summary>
/// @PAGETITLE: ID Check
/// @PAGETABLE: Device - W25
/// @PAGEORDER: 53
/// 
/// @PAGECATEGORY: Dioptase_Operations_Device-specific_files
///
/// @DESCRIPTION:
/// <pre>
/// This operation performs checks to determine if the current DUT is of the specific flash type.
/// **IMPORTANT: DO NOT CHANGE** If this operation is changed or modified, the operation *MUST*
/// still operate identically to what is specified below,
/// 
/// This operation first type the contents of the device instead of the built in ID (only support 3 byte)
/// It then checks that this data is compatible with the instance of the Device layer it is called from,
/// 
/// Specifically, it performs the following in the specified order:
/// 1. checks that the contents are the expected
/// 
/// Failure of any 1 item  (or an exception surfaced otherwise) causes the algorithm, and the current DUT to fail 
/// </pre>
///
/// @INPARAMS:
/// None - This class can only be used from a device based AlgoW25 class.
/// 
/// @OUTPARAMS:
/// None
/// 
/// @PRECONDITIONS:
/// None - Using stored parameters from the device W25 level.
/// </summary>
#endregion
  [Serializable]
  public class AlgoW25R064XxIdCheckOperation : IRun, IOperation
  {

    private IAlgoApi _api;
    private StdSpiAlgorithmSettings _parms;

    public bool Optional
    {
      get { return false; }
    }

    private bool _enabled = true;

    public bool Enabled
    {
      get { return _enabled; }
      set { _enabled = value; }
    }

    public string Name
    {
      get { return "ID Check"; }
    }

    public bool ModifiesDevice
    {
      get { return false; }
    }

    public bool RunSerial
    {
      get { return true; }
    }

    public AlgoW25R064XxIdCheckOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters)
    {
      _api = api;
      _parms = parameters;
    }

    /// <summary>
    /// Runs before any region work. Order: reset, read ID, compare length and bytes to ChipId, then
    /// leave 4-byte address mode. Any mismatch throws IdMismatch and fails the DUT.
    /// </summary>
    public void Run()
    {
      // Reset first, so the ID read starts from a known command state.
      _api.ResetCommandInterface();
      // The expected ID length sets how many bytes are read back, so a 3-byte ChipId reads 3
      // bytes.
      var idLength = (uint)_parms.ChipId.Length;
      // An empty ChipId would read nothing and SequenceEqual would match, so it is rejected first.
      if (idLength == 0)
      {
        throw new ViperExceptions.ViperException(ErrorCodes.IdMismatch,
                                                 "Device ID Error -  ChipId buffer is empty ");
      }
      var dataIn = _api.ReadSpecialData(0x9F, idLength, 10 /*msTimeout*/);
      // The response is logged before the status check, so a failed read still shows what came
      // back.
      Logger.Info(_api.CreateStringFromBuffer("ID String: ", dataIn.ResponseData));
      if (dataIn.Status != spiApiResponseStatus.success)
      {
        throw new ViperExceptions.ViperException(ErrorCodes.IdMismatch, "Device ID Error !!! ");
      }
      // The length is checked before the compare so the error can report a short or long reply on
      // its own.
      if (dataIn.ResponseData.Length != idLength)
      {
        throw new ViperExceptions.ViperException(
          ErrorCodes.IdMismatch,
          string.Format("Device ID Error - unexpected ID length from device - {0} !!! ", dataIn.ResponseData.Length));
      }
      // final compare, the most important part 
      var sameId = dataIn.ResponseData.SequenceEqual(_parms.ChipId);
      if (!sameId)
      {
        throw new ViperExceptions.ViperException(
          ErrorCodes.IdMismatch,
          string.Format("Device ID Error -  {0} -  {1} !!! ", _api.CreateStringFromBuffer("Expected: ", _parms.ChipId),
                        _api.CreateStringFromBuffer("From Chip: ", dataIn.ResponseData)));
      }
      // Read one byte; bit 0 of it is tested as the 4-byte address mode flag. This read's status
      // is not checked, and index 0 needs at least one byte back.
      dataIn = _api.ReadSpecialData(0x15, 1, 10 /*msTimeout*/);
      // The exit command is sent only when the settings declare 4-byte support and the flag is
      // set. Otherwise the mode is left alone.
      if (_parms.Support4ByteAddressing && ((dataIn.ResponseData[0] & 0x1) == 0x01))
      {
        Logger.Info("Device in 4 byte address mode, exiting 4 byte address mode");
        uint status;
        // A true return from SendCommand is treated as failure here, so the exception fires when
        // the call returns true.
        if (_api.SendCommand(out status, (byte)FsOpCodes.Exit4ByteAddress))
        {
          throw new ViperExceptions.ViperException(ErrorCodes.SendCommandFailed,
                                                   string.Format(" Failed to exit 4 byte address mode - Status: {0:X}  ",
                                                                 status));
        }
      }
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
      return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
      return false;
    }

    public byte[] GetData(byte[] dat)
    {
      return null;
    }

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

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
  }
}
