/*
 * Blank-checks the whole flash through the FPGA API as one IRun operation. It uses the read
 * command given at construction and the page count and page size from the shared settings. A
 * failed response becomes a ViperException carrying the response text. The remaining members
 * return fixed values: the operation is not optional, is marked as modifying the device and does
 * not run serially, while validation, test and the data exchange methods return false or null.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;

using AlgoApi;
#region Using Directives

using AlgoFoundation;

using DataIO.Viper.DriverInterface.Driver;

#endregion
using ViperExceptions;

namespace AlgoWinW25.W25R064Xx
{
    [Serializable]
    public class AlgoW25R064XBlankCheck : IRun
    {

        private AlgoFpgaApiv04 _api;
        private AlgoW25AlgorithmSettings _parms;
        private SQspiCommandParameters _readCmd;

        public bool Optional
        {
            get { return false; }
        }

        private bool _enabled = true;
        /// <summary>
        /// Enabled defaults to true, and nothing in this class reads it.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Winbond Erase Operation"; }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public AlgoW25R064XBlankCheck(AlgoFpgaApiv04 api, AlgoW25AlgorithmSettings parms, SQspiCommandParameters command)
        {
            _api = api;
            _parms = parms;
            _readCmd = command;
        }

        public void Run()
        {
            // The page count and size are read from the settings when Run is called, not at
            // construction, and are cast to uint.
            spiApiResponse response = _api.BlankCheckDevice(_readCmd, (uint)_parms.NumUserPages, (uint)_parms.PageSize, 0);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.AlgoError, $"Flash Blank Check {response.ResponseString}");
            }
        }

        /// <summary>
        /// Validate and Test return false without adding any entries to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        //
        // IDataExchange Support
        //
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
