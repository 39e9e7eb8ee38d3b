/*
 * Sets up the flash part's three status registers, with the wanted bytes held in three
 * configurable hex properties seeded from the settings' defaults. Run picks its work from the
 * settings' job operation: Program writes registers 1 to 3 in order and then verifies them, Verify
 * only reads back and compares, and Read fetches the current values. When the settings report more
 * than one die, reads and verification go die by die through ReadRegisterWithDieAddress, which
 * selects a die before each read; otherwise they read the register directly. Validate checks the
 * configured bytes against the settings' usable-bit masks and against the factory QE and ADP bit
 * options.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoWinW25.W25Q512Xx
{
    [Serializable]
    public class AlgoW25Q512XxStatusRegister3Bytes : IRun, IOperation
    {
        private IAlgoApi _api;
        private AlgoW25Q512XxAlgorithmSettings _parms;
        /// <summary>
        /// Bit 1 of Status Register 2; when CheckFactoryQeBit is on, Validate requires this bit to
        /// be set in StatusReg2.
        /// </summary>
        private byte _qeMask = 0x02;
        /// <summary>
        /// Bit 1 of Status Register 3; when CheckFactoryAdpBit is on, Validate requires this bit to
        /// be set in StatusReg3.
        /// </summary>
        private byte _adpMask = 0x02;

        public bool Optional => true;


        public string Name => "Device Register Setup";


        public bool ModifiesDevice => true;


        public bool RunSerial => false;


        public bool Enabled { get; set; }


        /// <summary>
        /// The three bytes below are the values written on Program and expected on Verify; on a
        /// single die, Read overwrites them with what the device holds.
        /// </summary>
        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWriteConfiguration, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadWriteConfiguration, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }

        [Configurable("Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadWriteConfiguration, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg3 { get; set; }

        /// <summary>
        /// Keeps the api and settings references; the settings object supplies the defaults, masks,
        /// die count and job operation that Run and Validate read later.
        /// </summary>
        public AlgoW25Q512XxStatusRegister3Bytes(IAlgoApi api, AlgoW25Q512XxAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            // W25StatusRegisterDefault must hold at least three bytes, one per register, or this
            // index throws IndexOutOfRangeException.
            StatusReg1 = _parms.W25StatusRegisterDefault[0];
            StatusReg2 = _parms.W25StatusRegisterDefault[1];
            StatusReg3 = _parms.W25StatusRegisterDefault[2];
        }
        /// <summary>
        /// Usable bits of Status Register are:
        ///     Status Register 1: Bit 7,6,5,4,3,2,   []  []
        ///     Status Register 2: Bit 15,14,    13,12,11,10,    9,  8
        ///     Status Register 3: Bit 23,22,    21,  [],   19,    18,  17,  16
        /// </summary>
        public void Run()
        {
            // Any other job operation matches no case and leaves both the device and the
            // properties untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
                    // Step 02: Write Status Register
                    var sqspiCommand = new SQspiCommandParameters("Write Status Register1", 0x01, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFF_FFFC, 0, uint.MaxValue);
                    // Each write stops at the first failure, so a failed write to register 1
                    // leaves registers 2 and 3 unwritten; the three command parameter sets differ
                    // only in name and opcode (0x01, 0x31, 0x11).
                    var respWriteReg = _api.WriteRegister(sqspiCommand, StatusReg1, 1);
                    if (respWriteReg.Fail)
                        throw new ViperException(ErrorCodes.FailedToWrite, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", respWriteReg.ResponseValue, respWriteReg.ResponseString));
                    sqspiCommand = new SQspiCommandParameters("Write Status Register2", 0x31, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFF_FFFC, 0, uint.MaxValue);
                    respWriteReg = _api.WriteRegister(sqspiCommand, StatusReg2, 1);
                    if (respWriteReg.Fail)
                        throw new ViperException(ErrorCodes.FailedToWrite, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", respWriteReg.ResponseValue, respWriteReg.ResponseString));
                    sqspiCommand = new SQspiCommandParameters("Write Status Register3", 0x11, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFF_FFFC, 0, uint.MaxValue);
                    respWriteReg = _api.WriteRegister(sqspiCommand, StatusReg3, 1);
                    if (respWriteReg.Fail)
                        throw new ViperException(ErrorCodes.FailedToWrite, string.Format(" Failed to write Status Register 3 - Status:0x{0:X8} - {1}  ", respWriteReg.ResponseValue, respWriteReg.ResponseString));
                    // Read back device register and verify
                    if (_parms.NumberOfDies > 1)
                    {
                        VerifyStatusRegisterMultiDie();
                    }
                    else
                    {
                        VerifyStatusRegister();
                    }
                    break;
                // Runs the same read-back and compare as Program, without writing anything first.
                case JobOperation.Verify:
                    // Read back device register and verify
                    if (_parms.NumberOfDies > 1)
                    {
                        VerifyStatusRegisterMultiDie();
                    }
                    else
                    {
                        VerifyStatusRegister();
                    }
                    break;
                case JobOperation.Read:
                    if (_parms.NumberOfDies > 1)
                    {
                        // multi-die - reads all device register and log it.
                        uint dieAddress;
                        // The multi-die read only logs each die's registers; unlike the single-die
                        // branch, it does not store them in the StatusReg properties.
                        for (dieAddress = 0; dieAddress < _parms.NumberOfDies; dieAddress++)
                        {
                           ReadRegisterWithDieAddress(0x05, dieAddress, "Status Register 1", true);
                           ReadRegisterWithDieAddress(0x35, dieAddress, "Status Register 2", true);
                           ReadRegisterWithDieAddress(0x15, dieAddress, "Status Register 3", true);
                        }
                    }
                    else
                    {
                        // Read Status Register 1 (BP2,BP1,BP0,TB,SEC,SRP0)
                        var apiResponse = _api.ReadSpecialData(0x05, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register1: ", apiResponse.ResponseData));
                        // ResponseData[0] is taken as the register value; an empty response would
                        // throw IndexOutOfRangeException here.
                        StatusReg1 = apiResponse.ResponseData[0];
                        // Read Status Register 2 (SUS/CMP/LB3/LB2/LB1/R/QE/SRP1)
                        apiResponse = _api.ReadSpecialData(0x35, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register2: ", apiResponse.ResponseData));
                        StatusReg2 = apiResponse.ResponseData[0];
                        // Read Status Register 3 (HOLD_RST/DRV1/DRV0/R/R/WPS/ADP/ADS)
                        apiResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register3: ", apiResponse.ResponseData));
                        StatusReg3 = apiResponse.ResponseData[0];
                    }
                    break;
            }
        }

        /// <summary>
        /// Read back device register and verify it.
        /// </summary>
        private void VerifyStatusRegister()
        {
            // Read Status Register 1 (BP2,BP1,BP0,TB,SEC,SRP0)
            var apiResponse = _api.ReadSpecialData(0x05, 1, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", apiResponse.ResponseData));
            // Masking drops bits outside the usable set before the compare, so with mask 0xFC a
            // device byte of 0x83 reads as 0x80 and matches a configured 0x80.
            byte underTestReadValue = (byte)(apiResponse.ResponseData[0] & _parms.W25StatusRegisterMask[0]);
            if (StatusReg1 != underTestReadValue)
                throw new ViperException(ErrorCodes.ValueDoNotMatch, $"Status Register1 - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{underTestReadValue:X} ");
            // Read Status Register 2 (SUS/CMP/LB3/LB2/LB1/R/QE/SRP1)
            apiResponse = _api.ReadSpecialData(0x35, 1, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", apiResponse.ResponseData));
            underTestReadValue = (byte)(apiResponse.ResponseData[0] & _parms.W25StatusRegisterMask[1]);
            if (StatusReg2 != underTestReadValue)
                throw new ViperException(ErrorCodes.ValueDoNotMatch, $"Status Register2 - Bit:[15-8] - Expected:0x{StatusReg2:X} - Actual:0x{underTestReadValue:X} ");
            // Read Status Register 3 (HOLD_RST/DRV1/DRV0/R/R/WPS/ADP/ADS)
            apiResponse = _api.ReadSpecialData(0x15, 1, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", apiResponse.ResponseData));
            underTestReadValue = (byte)(apiResponse.ResponseData[0] & _parms.W25StatusRegisterMask[2]);
            if (StatusReg3 != underTestReadValue)
                throw new ViperException(ErrorCodes.ValueDoNotMatch, $"Status Register3 - Bit:[23-16] - Expected:0x{StatusReg3:X} - Actual:0x{underTestReadValue:X} ");
        }

        /// <summary>
        /// Verify the status registers of every die match the configured values.
        /// </summary>
        private void VerifyStatusRegisterMultiDie()
        {
            // Checks die 0 first and throws at the first register that mismatches on any die,
            // naming that die in the exception.
            for (uint dieAddress = 0; dieAddress < _parms.NumberOfDies; dieAddress++)
            {
                // Read Status Register 1 (BP2,BP1,BP0,TB,SEC,SRP0)
                var apiResponse = ReadRegisterWithDieAddress(0x05, dieAddress, "Status Register 1", true);
                // Each die's byte is masked with the same register mask as on the single-die path,
                // so the rule is the same for every die.
                byte underTestReadValue = (byte)(apiResponse.ResponseData[0] & _parms.W25StatusRegisterMask[0]);
                if (StatusReg1 != underTestReadValue)
                    throw new ViperException(ErrorCodes.ValueDoNotMatch, $"Status Register 1 on Die #{dieAddress} - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{underTestReadValue:X} ");
                // Read Status Register 2 (SUS/CMP/LB3/LB2/LB1/R/QE/SRP1)
                apiResponse = ReadRegisterWithDieAddress(0x35, dieAddress, "Status Register 2", true);
                underTestReadValue = (byte)(apiResponse.ResponseData[0] & _parms.W25StatusRegisterMask[1]);
                if (StatusReg2 != underTestReadValue)
                    throw new ViperException(ErrorCodes.ValueDoNotMatch, $"Status Register 2 on Die #{dieAddress} - Bit:[15-8] - Expected:0x{StatusReg2:X} - Actual:0x{underTestReadValue:X} ");
                // Read Status Register 3 (HOLD_RST/DRV1/DRV0/R/R/WPS/ADP/ADS)
                apiResponse = ReadRegisterWithDieAddress(0x15, dieAddress, "Status Register 3", true);
                underTestReadValue = (byte)(apiResponse.ResponseData[0] & _parms.W25StatusRegisterMask[2]);
                if (StatusReg3 != underTestReadValue)
                    throw new ViperException(ErrorCodes.ValueDoNotMatch, $"Status Register 3 on Die #{dieAddress} - Bit:[23-16] - Expected:0x{StatusReg3:X} - Actual:0x{underTestReadValue:X} ");
            }
        }

        /// <summary>
        /// Selects the die with the GDA command and discards its output, then reads one register
        /// byte with the given opcode; logging happens only when logInfo is true, which every
        /// caller here passes.
        /// </summary>
        private apiResponseDetails ReadRegisterWithDieAddress(byte command, uint dieAddress, string registerInfo, bool logInfo = false)
        {
            // Step 1: Send GDA (Die Address) command, to switch the target die
            _api.SendCommand(out var _, 0xC2, dieAddress, 1, 8);
            // Step 2: Read Status Register - n bytes
            var apiResponse = _api.ReadSpecialData(command, 1, 10, 0);
            if (logInfo)
            {
                Logger.Info("{0} value from die {1} on device: {2}", registerInfo, dieAddress, _api.CreateStringFromBuffer("", apiResponse.ResponseData));
            }
            return apiResponse;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns true when any check added an error, and collects every failing check rather
            // than stopping at the first. A byte fails the mask check when OR-ing it with the mask
            // changes the mask, meaning it sets a bit outside the usable set: with mask 0xFC,
            // value 0x03 gives 0xFF and is rejected, while 0x84 gives 0xFC and passes.
            bool hasError = false;
            // Status Register value should not contains not usable bits
            if ((StatusReg1 | _parms.W25StatusRegisterMask[0]) != _parms.W25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[0]:X2} "));
                hasError = true;
            }
            if ((StatusReg2 | _parms.W25StatusRegisterMask[1]) != _parms.W25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[1]:X2} "));
                hasError = true;
            }
            if ((StatusReg3 | _parms.W25StatusRegisterMask[2]) != _parms.W25StatusRegisterMask[2])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 3 - Value:0x{StatusReg3:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[2]:X2} "));
                hasError = true;
            }

            // With the factory QE option on, StatusReg2 must keep bit 1 set: 0x02 passes, while
            // 0x00 fails because 0x00 & 0x02 is 0.
            if (_parms.CheckFactoryQeBit && (StatusReg2 & _qeMask) != _qeMask)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 2 - QE bit set by factory - Value:0x{StatusReg2:X2} - Already programmed bits:0x{_qeMask:X2} "));
                hasError = true;
            }

            // Applies the same rule for the ADP option, on bit 1 of StatusReg3.
            if (_parms.CheckFactoryAdpBit && (StatusReg3 & _adpMask) != _adpMask)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 3 - ADP bit set by factory - Value:0x{StatusReg3:X2} - Already programmed bits:0x{_adpMask:X2} "));
                hasError = true;
            }

            return hasError;
        }

        /// <summary>
        /// Performs no check and always reports false; the data and string hooks below return null.
        /// </summary>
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

        /// <summary>
        /// One logger is shared by every instance of this class and receives the log lines written
        /// during Run.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
