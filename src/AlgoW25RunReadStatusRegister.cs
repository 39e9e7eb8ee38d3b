using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoWinW25
{
    /// <summary>
    /// Setup step for parts with two status registers. In Programming mode it writes StatusReg1 and
    /// StatusReg2 and then reads them back to check them. In Verify mode it only checks them. In
    /// Read mode it loads them from the device.
    /// </summary>
    [Serializable]
    public class AlgoW25StatusRegister2Bytes : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        private AlgoApi.IAlgoApi _api;
        private AlgoW25AlgorithmSettings _parms;
        /// <summary>
        /// When true, one two-byte write under opcode 0x01 sets both registers. When false, two
        /// one-byte writes are used, with 0x01 for register 1 and 0x31 for register 2.
        /// </summary>
        private bool _writeBothBytes;
        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }


        //Status Register 1 
        [DataIO.Viper.DriverInterface.Driver.Configurable(@"Status Register 1 (Bit: 7-0)", ConfigurationAccess.Calibration, @"See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        //Status Register 2
        [DataIO.Viper.DriverInterface.Driver.Configurable(@"Status Register 2 (Bit: 15-8)", ConfigurationAccess.Calibration, @"See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }

        private byte _qeMask = 0x02;
        public AlgoW25StatusRegister2Bytes(AlgoApi.IAlgoApi api, AlgoW25AlgorithmSettings parameter, bool writeBothBytes = false)
        {
            _api = api;
            _parms = parameter;
            _writeBothBytes = writeBothBytes;
            Enabled = true;
            // W25StatusRegisterDefault needs at least two entries or construction throws. The mask
            // and StatusRegisterAfterProgramming arrays need two entries as well.
            StatusReg1 = _parms.W25StatusRegisterDefault[0];
            StatusReg2 = _parms.W25StatusRegisterDefault[1];
        }


        public void Run()
        {
            // Only Programming, Verify and Read do anything. Any other JobOperation leaves the
            // device and the settings untouched.
            switch (_parms.JobOperation)
            {
                case AlgoApi.JobOperation.Programming:    // Programming 
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

                    if (_writeBothBytes)
                    {
                        // Packs both registers into one value, with StatusReg1 in bits 15-8 and
                        // StatusReg2 in bits 7-0. For example, StatusReg1 = 0x1C and StatusReg2 =
                        // 0x02 give 0x1C02. The byte count of 2 passed below must stay in step
                        // with this packing.
                        uint tmpStatus = (uint)StatusReg2 + ((uint)StatusReg1 << 8);
                        AlgoApi.SQspiCommandParameters statusRegCmdParams = new AlgoApi.SQspiCommandParameters("Write Status Register1", 0x01U, 1U, 1U, 1U, 1U, 0U, 0U, 5U, 6U, 0xFFFFFFFC);
                        AlgoApi.spiApiResponse respWrite = _api.WriteRegister(statusRegCmdParams, tmpStatus, 2);
                        if (respWrite.Fail)
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiWriteError, string.Format(" Failed to write Status Register 1 & 2 - Status:0x{0:X8} - {1}  ", respWrite.ResponseValue, respWrite.ResponseString));
                    }
                    else
                    {
                        AlgoApi.SQspiCommandParameters statusRegCmdParams = new AlgoApi.SQspiCommandParameters("Write Status Register1", 0x01U, 1U, 1U, 1U, 1U, 0U, 0U, 5U, 6U, 0xFFFFFFFC);//8-bit
                        // Register 1 is written before register 2. If the first write fails, the
                        // exception leaves register 2 unwritten.
                        AlgoApi.spiApiResponse respWrite = _api.WriteRegister(statusRegCmdParams, StatusReg1, 1);
                        if (respWrite.Fail)
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiWriteError, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", respWrite.ResponseValue, respWrite.ResponseString));

                        statusRegCmdParams = new AlgoApi.SQspiCommandParameters("Write Status Register2", 0x31U, 1U, 1U, 1U, 1U, 0U, 0U, 5U, 6U, 0xFFFFFFFC);//8-bit
                        respWrite = _api.WriteRegister(statusRegCmdParams, StatusReg2, 1);
                        if (respWrite.Fail)
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiWriteError, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", respWrite.ResponseValue, respWrite.ResponseString));
                    }

                    // The values are read back right after writing. A mismatch throws, so
                    // Programming never reports success on a register that did not take the value.
                    VerifyStatusRegister();
                    break;
                case AlgoApi.JobOperation.Verify:    // Verify 
                    VerifyStatusRegister();
                    break;
                case AlgoApi.JobOperation.Read:    // Read 
                    {
                        //Status Register 1
                        AlgoApi.apiResponseDetails readResponse = _api.ReadSpecialData(0x05, 1U, 10U);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register1: ", readResponse.ResponseData));
                        // Read mode stores the raw byte without the mask. This replaces the
                        // configured StatusReg1, and later Verify or Programming runs on this
                        // instance use the value that was read.
                        StatusReg1 = readResponse.ResponseData[0];

                        //Status Register 2
                        readResponse = _api.ReadSpecialData(0x35, 1U, 10U);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register2: ", readResponse.ResponseData));
                        StatusReg2 = readResponse.ResponseData[0];

                        // Read mode also records the raw values as the post-programming state,
                        // even though nothing was written.
                        _parms.StatusRegisterAfterProgramming[0] = StatusReg1;
                        _parms.StatusRegisterAfterProgramming[1] = StatusReg2;
                    }
                    break;

            }
        }

        /// <summary>
        /// Registers are checked in order. A mismatch in register 1 throws before register 2 is
        /// read, so its recorded value keeps whatever it held before.
        /// </summary>
        private void VerifyStatusRegister()
        {
            //Status Register 1
            AlgoApi.apiResponseDetails readResponse = _api.ReadSpecialData(0x05, 1U, 10U);
            // The read value is masked but StatusReg1 is compared unmasked. Any configured bit
            // outside W25StatusRegisterMask[0] therefore makes this check fail every time.
            // Validate rejects such values up front.
            var actualSR = (byte)(readResponse.ResponseData[0] & _parms.W25StatusRegisterMask[0]);
            if (StatusReg1 != actualSR)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiStatusCheckError, string.Format("Status Register1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg1, actualSR));
            }
            // The value is recorded only after it matches, so the stored entry always equals the
            // configured value.
            _parms.StatusRegisterAfterProgramming[0] = actualSR;

            //Status Register2
            readResponse = _api.ReadSpecialData(0x35, 1U, 10U);
            // This uses the second mask entry. It must cover every bit set in StatusReg2, or the
            // comparison below can never succeed.
            actualSR = (byte)(readResponse.ResponseData[0] & _parms.W25StatusRegisterMask[1]);
            if (StatusReg2 != actualSR)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiStatusCheckError, string.Format("Status Register2 - Bit:[15-8] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg2, actualSR));
            }
            _parms.StatusRegisterAfterProgramming[1] = actualSR;
        }

        /// <summary>
        /// Checks for proper values in this run's parameters.
        /// </summary>
        /// <param name="errors">out - the set of errors discovered</param>
        /// <returns>true if there are any errors found</returns>
        /// <remarks>The set of errors returned only refer to the current scope of what this single run found,
        /// and does not accumulate errors from educing scopes from higher levels</remarks>
        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            // This returns true when errors are found, not when the values are valid. All checks
            // run, so one call can add several errors.
            bool result = false;

            //Valid Status Register1 
            if ((StatusReg1 | _parms.W25StatusRegisterMask[0]) != _parms.W25StatusRegisterMask[0])
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                        string.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg1, _parms.W25StatusRegisterMask[0])));
                result = true;
            }

            //Valid Status Register2 
            if ((StatusReg2 | _parms.W25StatusRegisterMask[1]) != _parms.W25StatusRegisterMask[1])
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                        string.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg2, _parms.W25StatusRegisterMask[1])));
                result = true;
            }

            //Check QE bit in Status Register 
            if(_parms.CheckFactoryQeBit)
            {
                // This is nonzero only when bit 0x02 of StatusReg2 is clear. The ~ works on an
                // int, but the outer & _qeMask keeps only that one bit. So 0x00 is rejected and
                // 0x02 or 0x03 pass. When the flag is on, the value must keep that bit set.
                if (0 != (~(StatusReg2 & _qeMask) & _qeMask))
                {
                    errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                            string.Format("Invalid value in Status Register 2 - QE bit set by factory - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", StatusReg2, _qeMask)));
                    result = true;
                }
            }
            return result;
        }


        /// <summary>
        /// Test the functionality of the driver
        /// </summary>
        /// <param name="errors">out - assertion errors indicating any failures of self test</param>
        /// <returns>true if self the test failed at this level</returns>
        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            bool result = false;


            return result;
        }

        /// <summary>
        /// Main function of the driver: determines the bits used in the register and 
        /// arbitrates the setting of the register with the resources 
        /// </summary>
        /// <param name="dat">byte buffer from the calling context</param>
        /// <returns>null if data is consumed by the post arbitration, else the remaining data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Main entry point into a driver.  
        /// </summary>
        /// <param name="dat">Byte buffer presents the driver with posted value from a higher context</param>        
        /// <returns>null if data is consumed by the post arbitration, else the remaining data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Main entry point into a driver.  
        /// </summary>
        /// <param name="msg">the string buffer holds the data posted from the higher context</param>        
        /// <returns>null if data is consumed by the post arbitration, else the remaining data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Main entry point into a driver.  
        /// When a non-null response is supplied, it is the base class's 
        /// responsibility to call ReleaseHandle.
        /// </summary>
        /// <param name="cmd">Put a string value in  the driver layer</param>        
        /// <returns>null if data is consumed by the post arbitration, else the remaining data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public string Put(string cmd)
        {
            return null;
        }


    }




    /// <summary>
    /// Setup step for parts with three status registers. It works through the FIFO command
    /// interface and writes each register with its own command. It always writes the registers
    /// separately and has no combined write.
    /// </summary>
    [Serializable]
    /// <summary>
    /// Driver to support W25 Algo Tests
    /// </summary>
    public class AlgoW25StatusRegister3Bytes : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        private AlgoApi.IAlgoFpgaV04 _api;
        private AlgoW25AlgorithmSettings _parms;
        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }


        //Status Register 1 
        [DataIO.Viper.DriverInterface.Driver.Configurable(@"Status Register 1 (Bit: 7-0)", ConfigurationAccess.Calibration, @"See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        //Status Register 2
        [DataIO.Viper.DriverInterface.Driver.Configurable(@"Status Register 2 (Bit: 15-8)", ConfigurationAccess.Calibration, @"See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }
        //Status Register 3
        [DataIO.Viper.DriverInterface.Driver.Configurable(@"Status Register 3 (Bit: 23-16)", ConfigurationAccess.Calibration, @"See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg3 { get; set; }

        private byte _qeMask = 0x02;
        /// <summary>
        /// This mask has the same bit value as _qeMask but is applied to StatusReg3, not
        /// StatusReg2.
        /// </summary>
        private byte _adpMask = 0x02;
        public AlgoW25StatusRegister3Bytes(AlgoApi.IAlgoFpgaV04 api, AlgoW25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            // W25StatusRegisterDefault, the mask array and StatusRegisterAfterProgramming all need
            // three entries here.
            StatusReg1 = _parms.W25StatusRegisterDefault[0];
            StatusReg2 = _parms.W25StatusRegisterDefault[1];
            StatusReg3 = _parms.W25StatusRegisterDefault[2];
        }


        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case AlgoApi.JobOperation.Programming:    // Programming 
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

                    // WSR1 (01h)+DATA[7:0]
                    AlgoApi.SQspiCommandParameters statusRegCmdParams = new AlgoApi.SQspiCommandParameters("Write Status Register1", 0x01U, 1U, 0, 1U, 0U, 0, 0U, 5U, 6U, 0xFFFFFFFC);
                    // Registers are written in order 1, 2, 3, each as a single byte. A failed
                    // write throws and leaves the later registers unwritten.
                    AlgoApi.spiApiResponse respWrite = _api.WriteCmdFifoData(statusRegCmdParams, 0, new byte[] { StatusReg1 }, true, true);
                    if (respWrite.Fail)
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiWriteError, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", respWrite.ResponseValue, respWrite.ResponseString));

                    // WSR2 (31h)+DATA[15:8]
                    statusRegCmdParams = new AlgoApi.SQspiCommandParameters("Write Status Register2", 0x31U, 1U, 0, 1U, 0U, 0, 0U, 5U, 6U, 0xFFFFFFFC);
                    respWrite = _api.WriteCmdFifoData(statusRegCmdParams, 0, new byte[] { StatusReg2 }, true, true);
                    if (respWrite.Fail)
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiWriteError, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", respWrite.ResponseValue, respWrite.ResponseString));

                    // WSR3 (11h)+DATA[23:16]
                    statusRegCmdParams = new AlgoApi.SQspiCommandParameters("Write Status Register3", 0x11U, 1U, 0, 1U, 0U, 0, 0U, 5U, 6U, 0xFFFFFFFC);
                    respWrite = _api.WriteCmdFifoData(statusRegCmdParams, 0, new byte[] { StatusReg3 }, true, true);
                    if (respWrite.Fail)
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiWriteError, string.Format(" Failed to write Status Register 3 - Status:0x{0:X8} - {1}  ", respWrite.ResponseValue, respWrite.ResponseString));

                    // The read-back catches any register whose value did not take. It checks in
                    // the same order as the writes.
                    VerifyStatusRegister();
                    break;
                case AlgoApi.JobOperation.Verify:    // Verify 
                    VerifyStatusRegister();
                    break;
                case AlgoApi.JobOperation.Read:    // Read 
                    {
                        //Status Register 1
                        AlgoApi.SQspiCommandParameters spicmd = new AlgoApi.SQspiCommandParameters("Read Status Register 1", 0x05U, 1U, 0, 1U, 0U, 0, 0U, 0U);
                        // Registers are read back with opcodes different from the write ones:
                        // 0x05, 0x35 and 0x15, against 0x01, 0x31 and 0x11.
                        AlgoApi.spiApiResponse respRead = _api.ReadDataFifo(spicmd, 0U, 1U, 1U, out var readData);
                        if (respRead.Fail)
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, string.Format(" Failed to read Status Register 1 - Status:0x{0:X8} - {1}  ", respRead.ResponseValue, respRead.ResponseString));
                        Logger.Info($"Read - Status Register 1: {readData[0]:X2}");
                        // The raw unmasked byte replaces the configured StatusReg1. Later checks
                        // on this instance compare against the value that was read.
                        StatusReg1 = readData[0];

                        //Status Register 2
                        spicmd = new AlgoApi.SQspiCommandParameters("Read Status Register 2", 0x35U, 1U, 0, 1U, 0U, 0, 0U, 0U);
                        respRead = _api.ReadDataFifo(spicmd, 0U, 1U, 1U, out var readData2);
                        if (respRead.Fail)
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, string.Format(" Failed to read Status Register 2 - Status:0x{0:X8} - {1}  ", respRead.ResponseValue, respRead.ResponseString));
                        Logger.Info($"Read - Status Register 2: {readData2[0]:X2}");
                        StatusReg2 = readData2[0];

                        //Status Register 3
                        spicmd = new AlgoApi.SQspiCommandParameters("Read Status Register 3", 0x15U, 1U, 0, 1U, 0U, 0, 0U, 0U);
                        respRead = _api.ReadDataFifo(spicmd, 0U, 1U, 1U, out var readData3);
                        if (respRead.Fail)
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, string.Format(" Failed to read Status Register 3 - Status:0x{0:X8} - {1}  ", respRead.ResponseValue, respRead.ResponseString));
                        Logger.Info($"Read - Status Register 3: {readData3[0]:X2}");
                        StatusReg3 = readData3[0];

                        // The raw values are recorded as the post-programming state, even though
                        // nothing was written in this mode.
                        _parms.StatusRegisterAfterProgramming[0] = StatusReg1;
                        _parms.StatusRegisterAfterProgramming[1] = StatusReg2;
                        _parms.StatusRegisterAfterProgramming[2] = StatusReg3;
                    }
                    break;

            }
        }

        /// <summary>
        /// Registers are checked in order 1, 2, 3. The first mismatch throws, so later registers
        /// are neither read nor recorded.
        /// </summary>
        private void VerifyStatusRegister()
        {
            //Status Register 1
            AlgoApi.SQspiCommandParameters spicmd = new AlgoApi.SQspiCommandParameters("Read Status Register 1", 0x05U, 1U, 0, 1U, 0U, 0, 0U, 0U);
            AlgoApi.spiApiResponse respWrite = _api.ReadDataFifo(spicmd, 0U, 1U, 1U, out var readData);
            // The read value is masked but StatusReg1 is not. A configured bit outside the mask
            // guarantees a mismatch here.
            var actualSR = (byte)(readData[0] & _parms.W25StatusRegisterMask[0]);
            if (StatusReg1 != actualSR)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiStatusCheckError, string.Format("Status Register1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg1, actualSR));
            }
            // The value is stored only after it matches, so the entry equals the configured value.
            _parms.StatusRegisterAfterProgramming[0] = actualSR;

            //Status Register2
            spicmd = new AlgoApi.SQspiCommandParameters("Read Status Register 2", 0x35U, 1U, 0, 1U, 0U, 0, 0U, 0U);
            respWrite = _api.ReadDataFifo(spicmd, 0U, 1U, 1U, out var readData2);
            actualSR = (byte)(readData2[0] & _parms.W25StatusRegisterMask[1]);
            if (StatusReg2 != actualSR)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiStatusCheckError, string.Format("Status Register2 - Bit:[15-8] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg2, actualSR));
            }
            _parms.StatusRegisterAfterProgramming[1] = actualSR;

            //Status Register3
            spicmd = new AlgoApi.SQspiCommandParameters("Read Status Register 3", 0x15U, 1U, 0, 1U, 0U, 0, 0U, 0U);
            respWrite = _api.ReadDataFifo(spicmd, 0U, 1U, 1U, out var readData3);
            // This uses the third mask entry. It must cover every bit set in StatusReg3, or this
            // check cannot pass.
            actualSR = (byte)(readData3[0] & _parms.W25StatusRegisterMask[2]);
            if (StatusReg3 != actualSR)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.SpiStatusCheckError, string.Format("Status Register3 - Bit:[23-16] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg3, actualSR));
            }
            _parms.StatusRegisterAfterProgramming[2] = actualSR;
        }

        /// <summary>
        /// Checks for proper values in this run's parameters.
        /// </summary>
        /// <param name="errors">out - the set of errors discovered</param>
        /// <returns>true if there are any errors found</returns>
        /// <remarks>The set of errors returned only refer to the current scope of what this single run found,
        /// and does not accumulate errors from educing scopes from higher levels</remarks>
        public bool Validate(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            // This returns true when errors are found. Every check runs, so several errors can be
            // added in one call.
            bool result = false;

            //Valid Status Register1 
            if ((StatusReg1 | _parms.W25StatusRegisterMask[0]) != _parms.W25StatusRegisterMask[0])
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                        string.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg1, _parms.W25StatusRegisterMask[0])));
                result = true;
            }

            //Valid Status Register2 
            if ((StatusReg2 | _parms.W25StatusRegisterMask[1]) != _parms.W25StatusRegisterMask[1])
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                        string.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg2, _parms.W25StatusRegisterMask[1])));
                result = true;
            }

            //Valid Status Register3 
            if ((StatusReg3 | _parms.W25StatusRegisterMask[2]) != _parms.W25StatusRegisterMask[2])
            {
                errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                        string.Format("Invalid value in Status Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg3, _parms.W25StatusRegisterMask[2])));
                result = true;
            }

            //Check QE bit in Status Register 
            if(_parms.CheckFactoryQeBit)
            {
                // This is rejected when bit 0x02 of StatusReg2 is clear. For example, 0x00 fails
                // and 0x02 passes.
                if (0 != (~(StatusReg2 & _qeMask) & _qeMask))
                {
                    errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                            string.Format("Invalid value in Status Register 2 - QE bit set by factory - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", StatusReg2, _qeMask)));
                    result = true;
                }
            }

            //Check ADP bit in Status Register 
            if (_parms.CheckFactoryAdpBit)
            {
                // This is the same single-bit test as the QE check, applied to StatusReg3. It
                // fails when bit 0x02 of StatusReg3 is clear.
                if (0 != (~(StatusReg3 & _adpMask) & _adpMask))
                {
                    errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError((DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode)DataIO.Viper.DriverInterface.Driver.DriverValidationErrorCode.InvalidValue,
                            string.Format("Invalid value in Status Register 3 - ADP bit set by factory - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", StatusReg3, _adpMask)));
                    result = true;
                }
            }

            return result;
        }


        /// <summary>
        /// Test the functionality of the driver
        /// </summary>
        /// <param name="errors">out - assertion errors indicating any failures of self test</param>
        /// <returns>true if self the test failed at this level</returns>
        public virtual bool Test(Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            bool result = false;


            return result;
        }

        /// <summary>
        /// Main function of the driver: determines the bits used in the register and 
        /// arbitrates the setting of the register with the resources 
        /// </summary>
        /// <param name="dat">byte buffer from the calling context</param>
        /// <returns>null if data is consumed by the post arbitration, else the remaining data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Main entry point into a driver.  
        /// </summary>
        /// <param name="dat">Byte buffer presents the driver with posted value from a higher context</param>        
        /// <returns>null if data is consumed by the post arbitration, else the remaining data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Main entry point into a driver.  
        /// </summary>
        /// <param name="msg">the string buffer holds the data posted from the higher context</param>        
        /// <returns>null if data is consumed by the post arbitration, else the remaing data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Main entry point into a driver.  
        /// When a non-null response is supplied, it is the base class's 
        /// responsibility to call ReleaseHandle.
        /// </summary>
        /// <param name="cmd">Put a string value in  the driver layer</param>        
        /// <returns>null if data is consumed by the post arbitration, else the remaining data</returns>
        /// <remarks>When this function returns values (via the byte buffer), it is the Drivers responsibility
        /// to allocate the resources for those return values to land in. Buffer copies or buffer assignments can be avoided.</remarks>
        public string Put(string cmd)
        {
            return null;
        }
    }
}
