/*
 * Reads the device's unique ID over SPI and stores it in the shared W25 settings object.
 * AlgoW25.Init registers this as a pre-region operation right after the ID check and passes it the
 * same FpgaApiV04 and Parameters instances, so the value it writes lands on the settings that the
 * other operations hold. Run issues one FIFO read. It rejects a failed transfer or any reply that
 * is not exactly 16 bytes long, and only then replaces the stored ID.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoW25
{
  [Serializable]
  public class AlgoW25ReadUniqueId : IRun, IOperation
  {
    private IAlgoFpgaV04 _api;
    private AlgoWinW25.AlgoW25AlgorithmSettings _parms;

    public bool Optional
    {
      get { return true; }
    }

    public string Name
    {
      get { return "Read Unique ID"; }
    }

    public bool ModifiesDevice
    {
      get { return true; }
    }

    public bool RunSerial
    {
      get { return false; }
    }

    public bool Enabled { get; set; }

    public AlgoW25ReadUniqueId(IAlgoFpgaV04 api, AlgoWinW25.AlgoW25AlgorithmSettings parms)
    {
      _api = api;
      _parms = parms;
      // Enabled starts true here, while the security-register check starts disabled.
      Enabled = true;
    }

    public void Run()
    {
      var sqspiCmdParms = new SQspiCommandParameters("Read Unique ID",
                                                     (byte)FsOpCodes.ReadUniqueId,
                                                     1,
                                                     0,
                                                     1,
                                                     0,
                                                     0,
                                                     32
        );

      byte[] dataIn;
      // A failed read and a wrong-length read both raise IdMismatch, so callers see the same error
      // code for either case. dataIn is only inspected after the Fail check passes.
      if (_api.ReadDataFifo(sqspiCmdParms, 0, 1, 16, out dataIn).Fail)
      {

        throw new ViperExceptions.ViperException(ErrorCodes.IdMismatch,
                                                 "Read Unique ID Error !!! ");
      }
      if (dataIn.Length != 16)
      {
        throw new ViperExceptions.ViperException(ErrorCodes.IdMismatch,
                                                 string.Format(
                                                   "Read Unique ID Error - unexpected ID length from device - {0} !!! ",
                                                   dataIn.Length));
      }
      // A new 16-byte array replaces the 8-byte default that AlgoW25AlgorithmSettings allocates,
      // so code that reads UniqueId after this runs sees length 16. Nothing is written when either
      // check above throws.
      _parms.UniqueId = new byte[16];
      Array.Copy(dataIn, 0, _parms.UniqueId, 0, 16);
    }

    /// <summary>
    /// Validate and Test always return false and the data accessors always return null, so Run is
    /// the only working entry point.
    /// </summary>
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
