using System;
using System.Collections.Generic;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

using ViperExceptions;

namespace AlgoWinW25
{
    /// <summary>
    /// Enumerated sequence of primitive algorithm calls made to write a complete W25 Q128 image.
    /// </summary>
    [Serializable]
    public class AlgoW25ClearStatusRegister : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoW25AlgorithmSettings _parms;
        private byte _clearValue1;
        private byte _clearValue2;
        private byte _clearValue3;
        private byte _clearCount;
        private byte _maskOtpBitsRegister2;

        /// <summary>
        /// This operation is optional
        /// </summary>
        /// <returns></returns>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Returns the Identification String for the "Start Operation".
        /// </summary>
        /// <returns></returns>
        public string Name
        {
            get { return "Clear Status Register 1, 2, and 3"; }
        }

        /// <summary>
        /// We are not explicitly omitting any user data in this call.
        /// </summary>
        /// <returns></returns>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// We are not explicitly depending on switching the plane while writing a page of data.
        /// </summary>
        /// <returns></returns>
        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Sets or gets the Enabled value for this operation.
        /// </summary>
        /// <returns></returns>
        public bool Enabled
        {
            get; set;
        }

        /// <summary>
        /// Clear the Macronix Status Register
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        /// <param name="cnt">how many registers to clear</param>
        /// <param name="clearValue1">value to program the Status Read 1</param>
        /// <param name="clearValue2">value to program the Status Read 2</param>
        /// <param name="clearValue3">value to program the Status Read 3</param>
        public AlgoW25ClearStatusRegister(IAlgoFpgaV04 api, AlgoW25AlgorithmSettings parms, 
            byte cnt = 1, byte clearValue1 = 0x00, byte clearValue2 = 0x00, 
            byte clearValue3 = 0x00, byte maskOtpBitsRegister2 = 0xC7)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearCount = cnt;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;
        }

        /// <summary>
        /// Executes the steps associated with this algorithm.
        /// </summary>
        public void Run()
        {
            // A count of exactly 32 selects a combined write: one 0x01 command carries both SR1
            // and SR2 bytes, then each register is read back and compared. SR3 is never touched on
            // this path and the method returns early, so the per-register steps below do not run.
            if (_clearCount == 32)
            {
                // SR1 and SR2 command
                SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register 1 & 2", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                spiApiResponse response = _api.WriteCmdFifoData(cmd, 0x0000, new byte[] {_clearValue1,_clearValue2}, true, true);

                if (response.Fail)
                    throw new ViperException(ErrorCodes.DevWrite,
                        string.Format(" Failed to write Status Register 1 - Status: {0:X}  ", response.ResponseValue));

                // The readback happens after the write has been accepted. If the read returns an
                // empty array, indexing it throws rather than producing a ViperException.
                cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1, 0, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse);

                // Bit[7:0]
                if (_clearValue1 != (readResponse[0] & _parms.W25StatusRegisterMask[0]))
                    throw new ViperException(ErrorCodes.DevWrite,
                        $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X} - Actual:0x{readResponse[0]:X} ");

                // SR2 compare
                cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1, 0, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse2);

                // Macronix specific bits that should not be checked
                // Bit[15:8]
                if (_clearValue2 != (readResponse2[0] & _maskOtpBitsRegister2 & _parms.W25StatusRegisterMask[1]))
                    throw new ViperException(ErrorCodes.DevWrite,
                        $"Status Register 2 - Bit:[15-8] - Expected:0x{_clearValue2:X} - Actual:0x{readResponse2[0]:X} ");
                return;
            }
            // SR1 command
            SQspiCommandParameters cmdSR1 = new SQspiCommandParameters("Write Status Register 1", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            spiApiResponse responseSR1 = _api.WriteCmdFifoData(cmdSR1, 0x0000, new byte[] { _clearValue1 }, true, true);

            if (responseSR1.Fail)
                throw new ViperException(ErrorCodes.DevWrite,
                    string.Format(" Failed to write Status Register 1 - Status: {0:X}  ", responseSR1.ResponseValue));

            cmdSR1 = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1, 0, 0, 0, 0);
            _api.ReadDataFifo(cmdSR1, 0x0000, 1, 1, out byte[] readResponseSR1);
            
            // Bit[7:0]
            if (_clearValue1 != (readResponseSR1[0] & _parms.W25StatusRegisterMask[0]))
                throw new ViperException(ErrorCodes.DevWrite,
                    $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X} - Actual:0x{readResponseSR1[0]:X} ");

            // SR2 command
            if (_clearCount > 1)
            {
                SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register 2", 0x31, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                spiApiResponse response = _api.WriteCmdFifoData(cmd, 0x0000, new byte[] { _clearValue2 }, true, true);

                if (response.Fail)
                    throw new ViperException(ErrorCodes.DevWrite,
                        string.Format(" Failed to write Status Register 2 - Status: {0:X}  ", response.ResponseValue));

                cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1, 0, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse);
                // Macronix specific bits that should not be checked
                // Bit[15:8]
                if (_clearValue2 != (readResponse[0] & _maskOtpBitsRegister2 & _parms.W25StatusRegisterMask[1]))
                    throw new ViperException(ErrorCodes.DevWrite,
                        $"Status Register 2 - Bit:[15-8] - Expected:0x{_clearValue2:X} - Actual:0x{readResponse[0]:X} ");
            }
            // SR3 command
            if (_clearCount > 2)
            {
                // Clear SR3
                SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                spiApiResponse response = _api.WriteCmdFifoData(cmd, 0x0000, new byte[] { _clearValue3 }, true, true);

                if (response.Fail)
                    throw new ViperException(ErrorCodes.DevWrite,
                        string.Format(" Failed to write Status Register 3 - Status: {0:X}  ", response.ResponseValue));

                // SR3 compare
                cmd = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 0, 1, 0, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse);

                // Bit[23:16]
                if (_clearValue3 != (readResponse[0] & _parms.W25StatusRegisterMask[2]))
                    throw new ViperException(ErrorCodes.DevWrite,
                        $"Status Register 3 - Bit:[23-16] - Expected:0x{_clearValue3:X} - Actual:0x{readResponse[0]:X} ");
            }

        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary> Used for logging.  </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Enumerated sequence of primitive algorithm calls made to write a complete W25 Q128 image.
    /// </summary>
    [Serializable]
    public class AlgoW25Erase : IRun, IOperation
    {
        AlgoFpgaApiv04 _api;
        private AlgoW25AlgorithmSettings _parms;

        bool _enabled = true;
        /// <summary>
        /// This operation is required and not optional
        /// </summary>
        /// <returns></returns>
        public bool Optional
        {
            get { return false; }
        }
        /// <summary>
        /// Sets or gets the Enabled value for this operation.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        /// <summary>
        /// The name that identifies this algorithm in the log
        /// </summary>
        /// <returns></returns>
        public string Name
        {
            get { return "Winbond Erase Operation"; }
        }

        /// <summary>
        /// The UFM device is modified during this operation.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// This operation CAN be done in parallel with other algorithm.
        /// </summary>
        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Primary interface to hardware.</param>
        /// <param name="parms"></param>
        public AlgoW25Erase(AlgoFpgaApiv04 api, AlgoW25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        /// <summary>
        /// Executes the steps associated with this algorithm.
        /// </summary>
        public void Run()
        {
            // To avoid failure due to timeout, break up the erase into several parts
            if (_parms.NumUserPages <= 256)
            {
                // Erase the whole user memory using erase command 0x20
                SQspiCommandParameters com = new SQspiCommandParameters("Erase Command - 4K", 0x20, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                const uint numOfPagesToErase = 16; // 256 pages x 256 byte in MGM3
                const uint sectorSize = 4096;
                // The loop bound is the page count divided by 16, and the index also steps by 16.
                // The address is the index times 4096. For example, 256 pages gives a bound of 16,
                // so only i = 0 runs, issuing one call that covers 16 sectors starting at address
                // 0.
                for (uint i = 0; i < _parms.NumUserPages / numOfPagesToErase; i += numOfPagesToErase) // 4K
                {
                    uint addr = i * sectorSize;
                    _api.EraseDevice(com, numOfPagesToErase, sectorSize, addr, sectorSize);
                    // This waits up to 20000 for the device status after each erase call.
                    spiApiResponse eraseResponse = _api.EndVerifyData(20000);  // wait for status
                    if (eraseResponse.Fail)
                        throw new ViperException(ErrorCodes.DevErase,
                            string.Format(" {0} at address 0x{1:X} - status 0x{2:X8} ", eraseResponse.ResponseString, addr, eraseResponse.ResponseValue));
                }
            }
            else // larger than 256 pages
            {
                // Up to 2048 pages, the number of blocks per call is the page count divided by
                // 256. For example, 2048 pages gives 8 blocks per call, and the loop, bounded by
                // 2048 / 256 = 8, runs once at address 0. Above 2048 pages, each call covers 16
                // blocks.
                uint numOfPagesToErase = 16; // 256 pages x 256 byte in MGM3
                if (_parms.NumUserPages <= 2048)
                {
                    // For page counts from 257 to 511, the division gives 1. Values that are not a
                    // multiple of 256 are truncated toward zero.
                    numOfPagesToErase = (uint)(_parms.NumUserPages / 256L);
                }

                // Erase the whole user memory using erase command 0xD8
                SQspiCommandParameters com = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                const uint blockSize = 65536;
                // The index counts 64 KB blocks and is multiplied by 65536 to get the address. For
                // example, 4096 pages gives 16 blocks per call, so the loop runs once for i = 0.
                for (uint i = 0; i < _parms.NumUserPages / 256; i += numOfPagesToErase) // 64K
                {
                    uint addr = i * blockSize;
                    _api.EraseDevice(com, numOfPagesToErase, blockSize, addr, blockSize);
                    spiApiResponse eraseResponse = _api.EndVerifyData(20000);  // wait for status
                    if (eraseResponse.Fail)
                        throw new ViperException(ErrorCodes.DevErase,
                            string.Format(" {0} at address 0x{1:X} ", eraseResponse.ResponseString, addr));
                }
            }

            // Erase Security Register 1
            if (_parms.SecurityRegisterEnabled)
            {
                //Erase the the 3kB security register, X4 lockdown bit is not checked
                SQspiCommandParameters com = new SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                // Check if lock down bits are set
                SQspiCommandParameters cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse);

                const uint securityPageSize = 4096;
                // The lock bit for page i starts at 0x08 for page 1 and shifts left each pass:
                // 0x10 for page 2 and 0x20 for page 3.
                byte lockDown = 0x08;
                for (uint i = 1; i < 4; i++)
                {
                    if ((readResponse[0] & lockDown) == 0)
                    {
                        // Security page i sits at i times 4096, which gives 0x1000, 0x2000 and
                        // 0x3000. Page 0 is never erased here.
                        uint addr = i * securityPageSize;
                        _api.EraseDevice(com, 1, securityPageSize, addr, securityPageSize);
                        spiApiResponse eraseResponse = _api.EndVerifyData(20000);  // wait for status
                        if (eraseResponse.Fail)
                            throw new ViperException(ErrorCodes.DevErase,
                                string.Format(" {0} at address 0x{1:X} ", eraseResponse.ResponseString, addr));
                    }

                    lockDown = (byte)(lockDown << 1);
                }
            }
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary> Used for logging.  </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }


    /// <summary>
    /// Enumerated sequence of primitive algorithm calls made to write a complete UFM image.
    /// </summary> 
    [Serializable]
    public class AlgoW25ReadStatusRegister : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoW25AlgorithmSettings _parms;
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Returns the Identification String for the "Start Operation".
        /// </summary>
        /// <returns></returns>
        public string Name
        {
            get { return "Read Status Register"; }
        }

        /// <summary>
        /// We are not explicitly omitting any user data in this call.
        /// </summary>
        /// <returns></returns>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// We are not explicitly depending on switching the plane while writing a page of data.
        /// </summary>
        /// <returns></returns>
        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Sets or gets the Enabled value for this operation.
        /// </summary>
        /// <returns></returns>
        public bool Enabled
        {
            get; set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoW25ReadStatusRegister"/> class.
        /// </summary>
        public AlgoW25ReadStatusRegister(IAlgoFpgaV04 api, AlgoW25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// Executes the steps associated with this algorithm.
        /// </summary>
        public void Run()
        {
            // SR1
            if (_parms.StatusRegisterCount > 0)
            {
                SQspiCommandParameters cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse);
                // The values read are stored into the shared settings array, so later operations
                // can compare against the status registers as they were before programming. The
                // array needs at least as many entries as StatusRegisterCount allows, up to 3.
                _parms.StatusRegisterBeforeProgramming[0] = readResponse[0]; // Status Read Register 1
            }
            // SR2
            if (_parms.StatusRegisterCount > 1)
            {
                SQspiCommandParameters cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse);
                _parms.StatusRegisterBeforeProgramming[1] = readResponse[0]; // Status Read Register 2
            }
            // SR3
            if (_parms.StatusRegisterCount > 2)
            {
                SQspiCommandParameters cmd = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 0, 1, 0, 0, 0);
                _api.ReadDataFifo(cmd, 0x0000, 1, 1, out byte[] readResponse);
                _parms.StatusRegisterBeforeProgramming[2] = readResponse[0]; // Status Read Register 3
            }
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary> Used for logging.  </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    #region Security Register
    /// <summary>
    /// Memory region implementing the Security Region in a W25Q
    /// </summary>
    public class AlgoW25SecurityRegister : MemoryRegionV4
    {

        /// <summary>
        /// Constructor for the AlgoW25SecurityRegister
        /// </summary>
        /// <param name="name"></param>
        /// <param name="otpPages"></param>
        /// <param name="regionFeature"></param>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        /// <param name="readCommand"></param>
        /// <param name="writeCommand"></param>
        /// <param name="memPageOffset"></param>
        public AlgoW25SecurityRegister(string name,
            long otpPages,
            IDictionary<string, string> regionFeature,
            IAlgoFpgaV04 api,
            AlgoW25AlgorithmSettings parameters,
            SQspiCommandParameters readCommand,
            SQspiCommandParameters writeCommand,
            uint memPageOffset)
            : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, 
                  parameters.OtpPageSize, false, 0, 
                  regionFeature)
        {
            Operations.Add(new SecRegWriteOperation(api, parameters, writeCommand, name, memPageOffset));
            Operations.Add(new SecRegReadOperation(api, parameters, readCommand, name, memPageOffset));
            Operations.Add(new SecRegVerifyOperation(api, parameters, readCommand, name, memPageOffset));
            BlankCheckOperation.Add(new SecRegBlankCheckOperation(api, parameters, readCommand, name, memPageOffset));
        }
    }
    #endregion

    /// <summary>
    /// Enumerated sequence of primitive algorithm calls made to write a complete security register image.
    /// </summary>
    [Serializable]
    public class SecRegWriteOperation : IConsumeData, ISliceOperation
    {
        private AlgoW25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly uint _memOffset;
        private readonly string _regionName;
        private bool enabled = true;

        /// <summary>
        /// The name that identifies this algorithm in the log.
        /// </summary>
        /// <returns></returns>
        public string Name
        {
            get { return $"Program {_regionName}"; }
        }

        /// <summary>
        /// The Security Register Write is optional
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// The device is modified in this call.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Returns the number of bytes in one Security Register Page.
        /// </summary>
        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Primary interface to hardware.</param>
        /// <param name="parameters"></param>
        /// <param name="writeCommand"></param>
        public SecRegWriteOperation(IAlgoFpgaV04 api, 
            AlgoW25AlgorithmSettings parameters, 
            SQspiCommandParameters writeCommand, 
            string regionName, 
            uint memOffset)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _regionName = regionName;
            _memOffset = memOffset;
            enabled = true;
        }

        /// <summary>
        /// Marks the Beginning of a region id and passes the Slice Index for the first slice of the Region
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// This method is the hook for the "BeginWrite" algorithm.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            // The device address is the slice offset plus the region's page offset. Both the slice
            // size and the page size passed here are the OTP page size, so each slice maps to
            // exactly one page.
            spiApiResponse beginResponse = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.OtpPageSize, slice.SliceOffset + _memOffset,
                _parms.OtpPageSize);

            if (beginResponse.Fail)
            {
                throw new ViperException(ErrorCodes.DevWrite,
                    $"{_regionName} Program - Address: {slice.SliceOffset} - {beginResponse.ResponseString}");
            }
        }

        /// <summary>
        /// Signifies the End of a Write Operation
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            // Completion is awaited with a 9000 timeout. A failure carries the raw status value in
            // hex.
            spiApiResponse endResponse = ((IAlgoApi)_api).EndVerifyData(9000);

            if (endResponse.Fail)
                throw new ViperException(ErrorCodes.DevWrite,
                    $"{_regionName} Program {endResponse.ResponseString} - Status:0x{endResponse.ResponseValue:X8}");
        }

        /// <summary>
        /// Marks the end of a MemoryRange id
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
            
        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary> Used for logging.  </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Enumerated sequence of primitive algorithm calls made to verify a complete security register secreg image.
    /// </summary>
    [Serializable]
    public class SecRegVerifyOperation : IConsumeDataV3, ISliceOperationV3
    {
        private AlgoW25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private readonly SQspiCommandParameters _readCommand;
        private readonly uint _memOffset;
        private readonly string _regionName;
        private bool _enabled = true;

        /// <summary>
        /// Optional operation, but not supported by the mgm secreg
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Sets or gets the Enabled value for this operation.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// The name that identifies this algorithm in the log.
        /// </summary>
        /// <returns></returns>
        public string Name
        {
            get { return $"Verify {_regionName}"; }
        }

        /// <summary>
        /// All data in the secreg device was written with valid data.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Return the number of bytes in one Security Register Page.
        /// </summary>
        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Primary interface to hardware.</param>
        /// <param name="parameters"></param>
        /// <param name="readCommand"></param>
        public SecRegVerifyOperation(IAlgoFpgaV04 api, 
            AlgoW25AlgorithmSettings parameters, 
            SQspiCommandParameters readCommand,
            string regionName,
            uint memOffset)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _regionName = regionName;
            _memOffset = memOffset;
            _enabled = true;
        }

        /// <summary>
        /// Marks the Beginning of a region id and passes the Slice Index for the first slice of the Region
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// Marks the end of a MemoryRange id
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
        }

        /// <summary>
        /// Hook runs the command string to begin the verify and checks for ack.
        /// </summary>
        /// <param name="slice"></param>
        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse beginResponse = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize, 
                SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);

            if (beginResponse.Fail)
            {
                throw new ViperException(ErrorCodes.DevVerify,
                    $"{_regionName} Verify - Page: {slice.SliceOffset} - {beginResponse.ResponseString}");
            }
        }

        /// <summary>
        /// Hook runs the Data Ack command and checks for the response
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse endResponse = ((IAlgoApi)_api).EndVerifyData(9000);

            if (endResponse.Fail)
            {
                _parms.Failures = $"{_regionName} Verify {endResponse.ResponseString}";
                // The failure text is split on commas. Only pieces containing ERROR are used, and
                // in each of those, any colon-separated part containing 0x has its last word
                // parsed as hex after the final x.
                var pieces = endResponse.ResponseString.Split(',');
                foreach (var piece in pieces)
                {
                    if (piece.IndexOf("ERROR") >= 0)
                    {
                        var fields = piece.Split(":");
                        foreach (var field in fields)
                        {
                            if (field.IndexOf("0x") >= 0)
                            {
                                var words = field.Split(" ");
                                var hexParts = words[words.Length - 1].Split('x');
                                // Only the low byte of the parsed address is kept, as an offset
                                // within a page.
                                uint offset = UInt32.Parse(hexParts[hexParts.Length - 1], System.Globalization.NumberStyles.HexNumber) & 0xFF;
                                // On failure, the count is advanced only by this partial figure
                                // and then the exception is thrown, so the slice length added
                                // below is never reached.
                                _parms.ProgrammedBytes += offset;
                            }
                        }
                    }
                }

                throw new ViperException(ErrorCodes.DevVerify,
                    $"{_regionName} Verify {endResponse.ResponseString}");
            }

            // A successful verify adds the whole slice length to the running count of programmed
            // bytes.
            _parms.ProgrammedBytes += slice.Length;

        }

        /// <summary>
        /// Marks the end of a MemoryRange id
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary> Used for logging.  </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Enumerated sequence of primitive algorithm calls made to check the blanky of a complete UFM user image.
    /// </summary>
    [Serializable]
    public class SecRegBlankCheckOperation : IRepeatDataV3, ISliceOperationV3
    {
        private AlgoW25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private readonly SQspiCommandParameters _readCommand;
        private readonly uint _memOffset;
        private readonly string _regionName;
        private bool _enabled = true;
        private byte[] buffer;

        /// <summary>
        /// Blank Checks are Supported but Optional and Disabled.
        /// </summary>
        /// <returns></returns>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Sets or gets the Enabled value for this operation.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// The name that identifies this algorithm in the log.
        /// </summary>
        /// <returns></returns>
        public string Name
        {
            get { return $"BlankCheck {_regionName}"; }
        }

        /// <summary>
        /// Blank Check does not modify the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Returns the number of bytes in one Security Register Page.
        /// </summary>
        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="api">Primary interface to hardware.</param>
        /// <param name="parameters"></param>
        /// <param name="readCommand"></param>
        public SecRegBlankCheckOperation(IAlgoFpgaV04 api,
            AlgoW25AlgorithmSettings parameters,
            SQspiCommandParameters readCommand,
            string regionName,
            uint memOffset)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _regionName = regionName;
            _memOffset = memOffset;
            _enabled = true;

            // The blank pattern is one OTP page of 0xFF, the erased state. It is built once, so
            // changing OtpPageSize later does not resize it.
            buffer = new byte[_parms.OtpPageSize];
            for (int i = 0; i < _parms.OtpPageSize; i++) buffer[i] = 0xFF;
        }

        /// <summary>
        /// Marks the Beginning of a region id and passes the Slice Index for the first slice of the Region
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// This method is the hook for the "BeginBlankCheck" algorithm.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            // A blank check uses the same verify path as SecRegVerifyOperation, with the repeat
            // buffer as the expected data.
            spiApiResponse beginResponse = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);

            if (beginResponse.Fail)
            {
                throw new ViperException(ErrorCodes.DevVerifyBlank,
                    $"{_regionName} BlankCheck - Page: {slice.SliceOffset} - {beginResponse.ResponseString}");
            }
        }

        /// <summary>
        /// Hook runs the Data Ack command and checks for the response
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse endResponse = ((IAlgoApi)_api).EndVerifyData(9000);

            if (endResponse.Fail)
                throw new ViperException(ErrorCodes.DevVerifyBlank,
                    $"{_regionName} BlankCheck {endResponse.ResponseString}");
        }

        /// <summary>
        /// Marks the end of a MemoryRange id
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// Marks the end of a MemoryRange id
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
        }
        
        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }
        #region IRepeatDataV3 Members

        /// <summary>
        /// Returns the repeat length.
        /// </summary>
        public long RepeatLength
        {
            get { return _parms.OtpPageSize; }
            // The setter ignores the value, so the repeat length always follows OtpPageSize.
            set { }
        }

        /// <summary>
        /// Returns the Repeat Data in a byte array pattern for memory region slices(usually a full page length).
        /// </summary>
        public byte[] RepeatData
        {
            get { return buffer; }
            // The setter ignores the value, and the 0xFF page built in the constructor is always
            // returned.
            set { }
        }

        #endregion
    }

    /// <summary>
    /// Enumerated sequence of primitive algorithm calls made to read a complete UFM image.
    /// </summary>
    [Serializable]
    internal class SecRegReadOperation : IProduceData
    {
        private IAlgoFpgaV04 _api;
        private AlgoW25AlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;
        private readonly SQspiCommandParameters _readCommand;
        private readonly uint _memOffset;
        private readonly string _regionName;
        private long _pageSize;
        private uint _startOffset;

        /// <summary>
        /// Constructor
        /// </summary>
        public SecRegReadOperation(IAlgoFpgaV04 api, 
            AlgoW25AlgorithmSettings parameters,
            SQspiCommandParameters readCommand,
            string regionName,
            uint memOffset)
        {
            _api = api;
            _parms = parameters;
            _pageSize = _parms.OtpPageSize;
            _readCommand = readCommand;
            _regionName = regionName;
            _memOffset = memOffset;
            Enabled = true;
        }


        /// <summary>
        /// This is the entry point where the read subsequence begins this iteration of its read.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  **** {1} Read Operation **** - Read @ 0x{2:X} - Page Size: 0x{3:X} ",
                _parms.DutId, _regionName, _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  **** {1} Read Operation **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ",
                _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            // The read length per slice comes from the region's slice size, so BeginRange has to
            // run first. Before it does, the current region is null and this call throws.
            _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset + _memOffset,
                (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, (uint)_parms.OtpPageSize, 
                dataSlice.Data, (uint)_parms.BusyTimeoutMs);
            ((IAlgoApi)_api).ResetCommandInterface();
        }

        /// <summary>
        /// Marks the Beginning of a region id and passes the Slice Index for the first slice of the Region
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // The byte offset of the first slice is used only in the log message above. For
            // example, slice index 2 with a 256-byte page gives 0x200.
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }

        /// <summary>
        /// Marks the end of a MemoryRange id
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// Returns the Number of Bytes in a Security Register Page.
        /// </summary>
        /// <value></value>
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Identifies this algorithm as optional.
        /// </summary> 
        public bool Optional
        {
            get { return true; }
        }
        /// <summary>
        /// Is Enabled
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// The name that identifies this algorithm in the log.
        /// </summary>
        /// <returns></returns>
        public string Name
        {
            get { return $"Read {_regionName}"; }
        }

        /// <summary>
        /// This operation does not modify the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not Supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary> Used for logging.  </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
