/*
 * Reads the device's 8-byte unique ID with a 0x4b command frame and stores it in the shared
 * settings object. With more than one die it selects each die in turn and fills UniqueIds, one
 * 8-byte array per die. Otherwise it fills UniqueId, so only one of the two is written per run. A
 * non-zero status or a response length other than 8 throws a ViperException with
 * ErrorCodes.ReadUniqueId.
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
    public class AlgoW25Q512XxReadUniqueId : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api ;
        private AlgoW25Q512XxAlgorithmSettings _parms ;

        public bool Optional => true ;
        public string Name => "Read Unique ID" ;
        public bool ModifiesDevice => true ;
        public bool RunSerial => false ;
        public bool Enabled { get; set; } = true ;

        public AlgoW25Q512XxReadUniqueId(IAlgoApi api, AlgoW25Q512XxAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms ;
        }

        public void Run()
        {
            var cmdUidRead = new byte[] {0x4b, 0x00, 0x00, 0x00, 0x00};

            // A NumberOfDies of 0 or 1 takes the single-die branch.
            if (_parms.NumberOfDies > 1)
            {
                // Replaces any earlier UniqueIds array with one sized to NumberOfDies, where each
                // index equals the die number.
                _parms.UniqueIds = new byte[_parms.NumberOfDies][];

                for (uint die = 0; die < _parms.NumberOfDies; die++)
                {
                    var returnData = ReadUniqueIdFromTargetDie(die) ;
                    _parms.UniqueIds[die] =  new byte[8];
                    // The helper has already checked that returnData holds exactly 8 bytes, so
                    // this copy cannot run short.
                    Array.Copy(returnData.ResponseData, 0, _parms.UniqueIds[die], 0, 8);
                }
            }
            else
            {
                var r = _api.ReadSpecialMemory(cmdUidRead, 8, 4, 8, 1);
                // The ID is logged before the status and length checks, so a failed read still
                // appears in the log.
                Logger.Info(_api.CreateStringFromBuffer("Unique ID from device: ", r.ResponseData));

                if (r.Status != 0)
                    throw new ViperException(ErrorCodes.ReadUniqueId, "Read Unique ID Error !!! ");

                if (r.ResponseData.Length != 8)
                    throw new ViperException(ErrorCodes.ReadUniqueId, $"Read Unique ID Error - unexpected ID length from device - {r.ResponseData.Length} !!! ");

                // The bytes are copied into a fresh 8-byte array, so UniqueId does not refer to
                // the response buffer.
                _parms.UniqueId = new byte[8];
                Array.Copy(r.ResponseData, 0, _parms.UniqueId, 0, 8);
            }
        }

        private apiResponseDetails ReadUniqueIdFromTargetDie(uint dieAddress)
        {
            // Selects the die with command 0xc2 and the die number. A true return from SendCommand
            // is treated as a select failure and throws before any read.
            if (_api.SendCommand(out var res,(byte)0xc2, dieAddress, 1, 8))
                throw new ViperException(ErrorCodes.ReadUniqueId, "Select die "+dieAddress+" Error !!! ");
            var cmdUidRead = new byte[] {0x4b, 0x00, 0x00, 0x00, 0x00};
            var r = _api.ReadSpecialMemory(cmdUidRead, 8, 4, 8, 1);
            Logger.Info("Unique Id from die {0} on device: {1}",dieAddress, _api.CreateStringFromBuffer("",r.ResponseData));

            if (r.Status != 0)
                throw new ViperException(ErrorCodes.ReadUniqueId, "Read Unique ID from die "+dieAddress+" Error !!! ");

            if (r.ResponseData.Length != 8)
                throw new ViperException(ErrorCodes.ReadUniqueId, $"Read Unique ID Error - unexpected ID length from die {dieAddress} on device - {r.ResponseData.Length} !!! ");
            
            return r;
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
