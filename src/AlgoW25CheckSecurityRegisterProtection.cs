/*
 * Stops a programming run when a security register selected for programming is already locked on
 * the chip. Run reads OtpDataFlags through the settings' back reference to AlgoW25.
 * CheckForSecurityRegisterData fills those flags from the ranges being programmed, so it must run
 * first for the flags to match the current job. Run then reads Status Register 2 once and compares
 * its lock bits against those flags.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoWinW25
{
  [Serializable]
  public class AlgoW25CheckSecurityRegisterProtection : IRun, IOperation
  {
    private readonly IAlgoFpgaV04 _api;
    private AlgoWinW25.AlgoW25AlgorithmSettings _parms;
    public bool Optional => false;

    public string Name => "Check Security Register Protection";

    public bool ModifiesDevice => false;

    public bool RunSerial => false;
    public bool Enabled { get; set; }

    public AlgoW25CheckSecurityRegisterProtection(IAlgoFpgaV04 api, AlgoWinW25.AlgoW25AlgorithmSettings parameter)
    {
      _api = api;
      _parms = parameter;
      Enabled = false;  // this is never a visible operation.  It's always a pre or post operation.
    }

    public void Run()
    {
      // check to see if any security register is already protected when programming it
      var otpDataFlags = _parms.Ref.OtpDataFlags;

      var readCommand = new SQspiCommandParameters("Read Status Register 2", (byte)FsOpCodes.ReadStatusRegister2);
      byte[] dataIn;
      // Only one byte is requested, and dataIn[0] is the only value tested below. A failed read
      // throws IoFailure with the response value in hex before dataIn is touched.
      var response = _api.ReadDataFifo(readCommand, 0, 1, 1, out dataIn);
      if (response.Fail)
      {
        throw new ViperExceptions.ViperException(ErrorCodes.IoFailure,
                                                 string.Format(" Failed to read Status Register 2 - Status: {0:X}  ", response.ResponseValue));
      }

      // check bits 13-12-11
      byte tstBit = 0x08;
      // The mask steps through 0x08, 0x10 and 0x20, the same bits that
      // CheckForSecurityRegisterData sets for regions 1, 2 and 3, so each OTP flag is paired with
      // one lock bit. For example, flags 0x18 with status 0x10 fail on the second pass.
      for (var i = 0; i < 3; i++)
      {
        // Both bits must be set. A locked register that is not being programmed, or an unlocked
        // one that is, lets the loop continue.
        if (((otpDataFlags & tstBit) != 0) && ((dataIn[0] & tstBit) != 0))
        {
          throw new ViperExceptions.ViperException(ErrorCodes.DeviceHasErrors,
                                                   string.Format(
                                                     "One or more for programming enabled Security Register is already protected" +
                                                     " - Programming enabled Security Register: 0x{0:X2} - LB 3-1 (Bit13-11):0x{1:X2} ",
                                                     otpDataFlags, dataIn[0]));
        }
        tstBit <<= 1;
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
