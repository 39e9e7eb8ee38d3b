/*
 * Reads the device's 8-byte unique ID and stores it in the shared algorithm settings object. Run
 * branches on the settings' die count. With one die it issues the unique-ID read once and fills
 * UniqueId. With more than one die it calls ReadUniqueIdFromTargetDie for each die address in
 * turn, which selects the die and then reads, and it fills UniqueIds. A failed status or a reply
 * of the wrong length stops the run with a ViperException.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoWinW25.W25Q512Xx
{
    /// <summary>
    /// Of the interface members, only Run does work; Validate and Test report false, and the data
    /// and string hooks return null.
    /// </summary>
    [Serializable]
    public class AlgoW25Q512XxReadUniqueId : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        private IAlgoApi _api;
        private AlgoW25Q512XxAlgorithmSettings _parms;


        public bool Optional => true;


        public string Name => "Read Unique ID";


        public bool ModifiesDevice => true;


        public bool RunSerial => false;


        public bool Enabled { get; set; }

        public AlgoW25Q512XxReadUniqueId(IAlgoApi api, AlgoW25Q512XxAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            // support multi-die read unique id
            uint dieAddress;
            // A die count of one or less takes the single-die path below, which writes UniqueId
            // instead of UniqueIds.
            if (_parms.NumberOfDies > 1)
            {
                // Holds one 8-byte slot per die, indexed by die address, so with 2 dies
                // UniqueIds[0] and then UniqueIds[1] are filled.
                _parms.UniqueIds = new byte[_parms.NumberOfDies][]; // buffer for all dies Unique IDs 
                for (dieAddress = 0; dieAddress < _parms.NumberOfDies; dieAddress++)
                {
                    // The helper has already thrown on a failed status or on a reply that is not 8
                    // bytes, so the copy below always has 8 bytes to take.
                    var responseDetails = ReadUniqueIdFromTargetDie(dieAddress);
                    _parms.UniqueIds[dieAddress] = new byte[8];
                    Array.Copy(responseDetails.ResponseData, 0, _parms.UniqueIds[dieAddress], 0, 8);
                }
                // Returning here stops the single-die read from also being issued, and leaves
                // UniqueId untouched on multi-die parts.
                return;    // done
            }
            // single die
            // Buffer of special command 0x4B
            var write = new byte[] { 0x4B, 0x00, 0x00, 0x00, 0x00 };
            var apiResponse = _api.ReadSpecialMemory(write, 8, 4, 8, 1);
            Logger.Info(_api.CreateStringFromBuffer("Unique ID from device: ", apiResponse.ResponseData));
            // The ID is logged before this check, so a failed read still shows in the log ahead of
            // the exception.
            if (apiResponse.Status != spiApiResponseStatus.spiApiSuccessful)
                throw new ViperException(ErrorCodes.FailedToReadUniqueId, "Read Unique ID Error !!! ");
            if (apiResponse.ResponseData.Length != 8)
                throw new ViperException(ErrorCodes.FailedToReadUniqueId, $"Read Unique ID Error - unexpected ID length from device - {apiResponse.ResponseData.Length} !!! ");
            _parms.UniqueId = new byte[8];
            Array.Copy(apiResponse.ResponseData, 0, _parms.UniqueId, 0, 8);
        }

        /// <summary>
        /// Selects a die with the GDA command, then issues the same unique-ID read as the
        /// single-die path. It returns the response only when the status is successful and the
        /// reply holds exactly 8 bytes. A true result from SendCommand is treated as a select
        /// failure.
        /// </summary>
        private apiResponseDetails ReadUniqueIdFromTargetDie(uint dieAddress)
        {
            // Send GDA (Die Address) command, to switch the target die
            if (_api.SendCommand(out var _, 0xC2, dieAddress, 1, 8))
                throw new ViperException(ErrorCodes.FailedToReadUniqueId, "Select die " + dieAddress + " Error !!! ");
            // support multi-die on read unique id
            // Buffer of special command 0x4B
            var write = new byte[] { 0x4B, 0x00, 0x00, 0x00, 0x00 };
            var apiResponse = _api.ReadSpecialMemory(write, 8, 4, 8, 1);
            Logger.Info("Unique Id from die {0} on device: {1}", dieAddress, _api.CreateStringFromBuffer("", apiResponse.ResponseData));
            if (apiResponse.Status != spiApiResponseStatus.spiApiSuccessful)
                throw new ViperException(ErrorCodes.FailedToReadUniqueId, "Read Unique ID from die " + dieAddress + " Error !!! ");
            if (apiResponse.ResponseData.Length != 8)
                throw new ViperException(ErrorCodes.FailedToReadUniqueId, $"Read Unique ID Error - unexpected ID length from die {dieAddress} on device - {apiResponse.ResponseData.Length} !!! ");
            return apiResponse;
        }

        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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
