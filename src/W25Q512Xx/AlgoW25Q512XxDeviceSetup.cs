/*
 * Runs before the region steps: reads one status byte and checks two of its bits. It may leave
 * 4-byte address mode and clear individual block protection, and it throws ViperException if
 * either command reports failure.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoWinW25.W25Q512Xx;

[Serializable]
public class AlgoW25Q512XxDeviceSetup : IRun
{
    private IAlgoApi _api;

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public bool Optional => true;

    public string Name => "Device Setup";

    public bool ModifiesDevice => true;

    public bool RunSerial => false;

    public bool Enabled { get; set; }

    public AlgoW25Q512XxDeviceSetup(IAlgoApi api)
    {
        _api = api;
        Enabled = true;
    }
    
    public void Run()
    {
        // One byte is read with opcode 0x15. Bit 0 and bit 2 of it decide the two actions below,
        // as the log messages describe them.
        apiResponseDetails readResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
        if ((readResponse.ResponseData[0] & 1) == 1)
        {
            Logger.Info("Device in 4 byte address mode, exiting 4 byte address mode");
            // A true return from SendCommand counts as failure, and the status value it outputs
            // goes into the exception text.
            if (_api.SendCommand(out var statusRegisterResponse, (byte)FsOpCodes.Exit4ByteAddress, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.DeviceIdNotMatched, $" Failed to exit 4 byte address mode - Status: {statusRegisterResponse:X}  ");
            }
        }
        // Checked apart from the first bit, so both commands can be sent in one run.
        if ((readResponse.ResponseData[0] & 4) == 4)
        {
            Logger.Info("Write Protection is selected clearing individual block protection");
            if (_api.SendCommand(out var statusRegisterResponse2, 0x98, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.DeviceIdNotMatched, $" Failed to clear Individual Block Protection Bits - Status: {statusRegisterResponse2:X}  ");
            }
        }
    }

    /// <summary>
    /// Validate and Test always return false and the data hooks return null; only Run does work.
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
}
