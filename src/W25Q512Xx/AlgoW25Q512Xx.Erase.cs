/*
 * Erases a Winbond flash device in batches of 64 KB blocks and then, when SecurityRegisterEnabled
 * is set, erases each of the three 4 KB security-register regions whose bit in status register 2
 * is clear. Run does all the work. Each EraseDevice call is followed by EndVerifyData, and a
 * failing result aborts with a ViperException that carries the byte address. The other IOperation
 * members return a fixed false or null.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger ;
using DataIO.Viper.DriverInterface.Driver ;
using AlgoApi;
using AlgoFoundation ;
using ViperExceptions;

namespace AlgoWinW25.W25Q512Xx
{
    [Serializable]
    public class AlgoW25Q512XxErase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoFpgaApiv04 _api ;
        private AlgoW25Q512XxAlgorithmSettings _parms ;
        private bool _enabled = true ;

        public bool Optional => false ;
        public bool Enabled
        {
            get => _enabled ;
            set => _enabled = value ;
        }

        public string Name => "Winbond Erase Operation" ;
        public bool ModifiesDevice => true ;
        public bool RunSerial => false ;

        public AlgoW25Q512XxErase(AlgoFpgaApiv04 api, AlgoW25Q512XxAlgorithmSettings parms )
        {
            _api = api;
            _parms = parms ;
        }


        public void Run()
        {

            uint eraseCmdSize = 32;

            SQspiCommandParameters tmpCmd = new("Block Erase Command - 64K", 220, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFF_FFFE, 0, 0xFFFF_FFFF) ;
            uint inc = 65536;

            // Erase N-blocks
            for (uint address = 0; address < (_parms.NumUserPages / 256); address = address + eraseCmdSize)
            {
                // address counts blocks and steps by 32, so the byte address jumps 2 MB per call:
                // address 0 gives 0x0, and address 32 gives 32 × 65536 = 0x200000. With
                // NumUserPages = 262144 the bound is 1024, which makes 32 calls.
                var byte_Addr = (address * inc);
                _api.EraseDevice(tmpCmd, eraseCmdSize, 64 * 1024, byte_Addr, inc) ;

                // Each batch is checked before the next one starts, so an error reports the start
                // address of the first batch that failed.
                var rValue = _api.EndVerifyData(20000) ;
                if (rValue.Fail)
                    throw new ViperException(ErrorCodes.ProgErase, $" {rValue.ResponseString} at address 0x{byte_Addr:X} ") ;
            }

            if (_parms.SecurityRegisterEnabled)
            {
                SQspiCommandParameters eraseSecurityCmd = new("Erase Security Register", 68, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFF_FFFE, 0, 0xFFFF_FFFF) ;

                // Status register 2 is read once before the loop and is not read again after any
                // region is erased.
                var statusRegister2 = _api.ReadSpecialData(0x35, 1, 10, 0) ;
                var lockMask = 0x08 ;
                for (uint address = 1; address < 4; address = address + 1)
                {
                    if ((statusRegister2.ResponseData[0] & lockMask) == 0)
                    {
                        var byte_Addr = (address * 1024 * 4);
                        _api.EraseDevice(eraseSecurityCmd, 1, 4 * 1024, byte_Addr, 4 * 1024);

                        var rValue = _api.EndVerifyData(20000);
                        if (rValue.Fail)
                            throw new ViperException(ErrorCodes.ProgErase, $" {rValue.ResponseString} at address 0x{byte_Addr:X} ");
                    }

                    // lockMask is 0x08, 0x10 and 0x20 for addresses 1, 2 and 3. A set bit skips
                    // that region, whose byte address would be 0x1000, 0x2000 or 0x3000.
                    lockMask <<= 1 ;
                }
            }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Validate(Collection<DriverValidationError> errors)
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
}
