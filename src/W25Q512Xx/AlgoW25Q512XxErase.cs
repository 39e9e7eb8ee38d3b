/*
 * Erases the whole flash in batches of 64 KiB blocks, then each security register whose lock bit
 * is clear. It stops with a ViperException at the first failed erase. The block count comes from
 * the page count in the shared settings, and the security-register step runs only when the
 * settings enable it.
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
public class AlgoW25Q512XxErase : IRun
{
    private AlgoFpgaApiv04 _api;

    private AlgoW25Q512XxAlgorithmSettings _parms;

    private bool _enabled = true;

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public bool Optional => false;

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

    public string Name => "Winbond Erase Operation";

    public bool ModifiesDevice => true;

    public bool RunSerial => false;

    public AlgoW25Q512XxErase(AlgoFpgaApiv04 api, AlgoW25Q512XxAlgorithmSettings parms)
    {
        _api = api;
        _parms = parms;
    }

    public void Run()
    {
        // Each EraseDevice call covers 32 blocks of 64 KiB (2 MiB). With 131072 pages,
        // NumUserPages / 256 gives 512 blocks, so the loop runs 16 times with i = 0, 32, ..., 480.
        uint blockEraseCount = 32;
        SQspiCommandParameters blockEraseCommand = new SQspiCommandParameters("Block Erase Command - 64K", 0xDC, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);
        for (uint i = 0; i < _parms.NumUserPages / 256; i += blockEraseCount)
        {
            // i counts 64 KiB blocks, so i = 32 gives address 0x200000 and the last batch starts
            // at 0x1E00000.
            uint blockEraseAddress = i * 65536;
            _api.EraseDevice(blockEraseCommand, blockEraseCount, 65536, blockEraseAddress, 65536);
            // Each batch is finished and checked before the next one starts, and a failure reports
            // the batch's start address.
            spiApiResponse eraseResponse = _api.EndVerifyData(20000);
            if (eraseResponse.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyDataFailed, $" {eraseResponse.ResponseString} at address 0x{blockEraseAddress:X} ");
            }
        }
        if (_parms.SecurityRegisterEnabled)
        {
            SQspiCommandParameters blockEraseSecureCommand = new SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);
            // Status register 2 is read once, before any security-register erase. Its bits 3, 4
            // and 5 (masks 0x08, 0x10, 0x20) decide registers 1, 2 and 3.
            apiResponseDetails readResponse = _api.ReadSpecialData((byte)FsOpCodes.ReadStatusRegister2, 1, 10, 0);
            byte mask = 0x8;
            for (uint j = 1; j < 4; j++)
            {
                // A register is erased only when its bit is 0; a set bit skips it without an
                // error.
                if ((readResponse.ResponseData[0] & mask) == 0)
                {
                    // Register j is addressed at j * 4096: 0x1000, 0x2000 and 0x3000.
                    uint securityRegisterAddress = j * 4096;
                    _api.EraseDevice(blockEraseSecureCommand, 1, 4096, securityRegisterAddress, 4096);
                    spiApiResponse eraseResponse = _api.EndVerifyData(20000);
                    if (eraseResponse.Fail)
                    {
                        throw new ViperException(ErrorCodes.VerifyDataFailed, $" {eraseResponse.ResponseString} at address 0x{securityRegisterAddress:X} ");
                    }
                }
                mask <<= 1;
            }
        }
    }

    /// <summary>
    /// Validate, Test and the data hooks do nothing; only Run has an effect.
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
