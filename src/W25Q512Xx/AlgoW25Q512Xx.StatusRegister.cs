/*
 * Programs, verifies or reads back the device's three 8-bit status registers, depending on
 * _parms.JobOperation. The configured values live in StatusReg1–3, which the constructor seeds
 * from W25StatusRegisterDefault. ProgramAndVerify writes these values and then reads them back,
 * ProgramVerifyOnly only reads them back, and ReadOnly reads the registers (on a single die it
 * also copies them into the properties). Each verification read is ANDed with the matching
 * W25StatusRegisterMask entry before comparison, and Validate uses the same masks to reject
 * configured bits that fall outside them. With more than one die, each read goes through
 * ReadRegisterWithDieAddress, which first sends a die-select command.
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
    public class AlgoW25Q512XxStatusRegister3Bytes : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api ;
        private AlgoW25Q512XxAlgorithmSettings _parms ;

        public bool Optional => true ;
        public string Name => "Device Register Setup" ;
        public bool ModifiesDevice => true ;
        public bool RunSerial => false ;
        public bool Enabled { get; set; } = true ;

        /// <summary>
        /// These are marked ConfigurationAccess.ReadOnly and shown in hex. The constructor
        /// overwrites them with defaults, and a single-die ReadOnly run overwrites them with device
        /// values.
        /// </summary>
        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg2 { get; set; }

        [Configurable("Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadOnly, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg3 { get; set; }

        // Factory programmed OTP QE bit - 35h bit 1
        private byte _qeMask = 0x02;
        // Factory programmed status reg bits status - 15h bit 1
        private byte _adpMask = 0x02;

        /// <summary>
        /// W25StatusRegisterDefault must hold at least three entries; indexes 0, 1 and 2 map to
        /// registers 1, 2 and 3.
        /// </summary>
        public AlgoW25Q512XxStatusRegister3Bytes(IAlgoApi api, AlgoW25Q512XxAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            StatusReg1 = _parms.W25StatusRegisterDefault[0];
            StatusReg2 = _parms.W25StatusRegisterDefault[1];
            StatusReg3 = _parms.W25StatusRegisterDefault[2];
        }

        public void Run()
        {
            // JobOperation values other than these three cases leave both the device and the
            // properties untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramAndVerify:
                {
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

                    // Registers are written in the order 1, 2, 3 with opcodes 0x01, 0x31 and 0x11.
                    // Each write is checked before the next, so a failure leaves the later
                    // registers unwritten.
                    SQspiCommandParameters tmpCmd = new("Write Status Register1", 1, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFF_FFFC, 0, 0xFFFF_FFFF);
                    // WriteRegister takes the register value and a length of 1. r.Fail aborts with
                    // ProgWrite and puts the response value in hex into the message.
                    spiApiResponse r = _api.WriteRegister(tmpCmd, StatusReg1, 1);
                    if (r.Fail)
                        throw new ViperException(ErrorCodes.ProgWrite, $" Failed to write Status Register 1 - Status:0x{r.ResponseValue:X8} - {r.ResponseString}  ");

                    tmpCmd = new("Write Status Register2", 0x31, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFF_FFFC, 0, 0xFFFF_FFFF);
                    r = _api.WriteRegister(tmpCmd, StatusReg2, 1);
                    if (r.Fail)
                        throw new ViperException(ErrorCodes.ProgWrite, $" Failed to write Status Register 2 - Status:0x{r.ResponseValue:X8} - {r.ResponseString}  ");

                    tmpCmd = new("Write Status Register3", 0x11, 1, 1, 1, 1, 0, 0, 5, 6, 0xFFFF_FFFC, 0, 0xFFFF_FFFF);
                    r = _api.WriteRegister(tmpCmd, StatusReg3, 1);
                    if (r.Fail)
                        throw new ViperException(ErrorCodes.ProgWrite, $" Failed to write Status Register 3 - Status:0x{r.ResponseValue:X8} - {r.ResponseString}  ");

                    // Verification goes through the masks, so bits outside W25StatusRegisterMask
                    // may differ on the device without causing a failure.
                    if (_parms.NumberOfDies > 1)
                    {
                        VerifyStatusRegisterMultiDie();
                    }
                    else
                    {
                        VerifyStatusRegister();
                    }
                    break ;
                }

                // Verify device register
                case JobOperation.ProgramVerifyOnly:
                {
                    // Nothing is written in this case; the registers are only compared against
                    // StatusReg1–3.
                    if (_parms.NumberOfDies > 1)
                    {
                        VerifyStatusRegisterMultiDie();
                    }
                    else
                    {
                        VerifyStatusRegister();
                    }
                    break ;
                }

                case JobOperation.ReadOnly:
                {
                    if (_parms.NumberOfDies > 1)
                    {
                        // A multi-die ReadOnly run only logs each die's registers, and
                        // StatusReg1–3 keep their previous values.
                        for (uint die = 0; die < _parms.NumberOfDies; die++)
                        {
                            ReadRegisterWithDieAddress(5, die, "Status Register 1", true) ;
                            ReadRegisterWithDieAddress(0x35, die, "Status Register 2", true) ;
                            ReadRegisterWithDieAddress(0x15, die, "Status Register 3", true) ;
                        }
                    }
                    else
                    {
                        // Single-die reads replace StatusReg1–3 with the raw, unmasked byte from
                        // the device.
                        var r = _api.ReadSpecialData(0x5, 1, 10, 0) ;
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register1: ", r.ResponseData)) ;
                        StatusReg1 = r.ResponseData[0] ;

                        r = _api.ReadSpecialData(0x35, 1, 10, 0) ;
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register2: ", r.ResponseData)) ;
                        StatusReg2 = r.ResponseData[0] ;

                        r = _api.ReadSpecialData(0x15, 1, 10, 0) ;
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register3: ", r.ResponseData)) ;
                        StatusReg3 = r.ResponseData[0] ;
                    }
                    break ;
                }
            }
        }

        /// <summary>
        /// Checks registers 1, 2 and 3 in that order and throws ProgWriteVerify on the first
        /// mismatch, so later registers are not read after a failure.
        /// </summary>
        private void VerifyStatusRegister()
        {
            var r = _api.ReadSpecialData(0x05, 1, 10, 0) ;
            Logger.Info(_api.CreateStringFromBuffer("Status Register 1 value from device: ", r.ResponseData)) ;

            // If the device returns 0x83 and mask[0] is 0x7C, regValue is 0x00, so StatusReg1 must
            // be 0x00 to pass; the bits of 0x83 outside the mask are ignored.
            var regValue = (byte)(r.ResponseData[0] & _parms.W25StatusRegisterMask[0]) ;
            if (StatusReg1 != regValue)
            {
                throw new ViperException(ErrorCodes.ProgWriteVerify, $"Status Register1 - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{regValue:X} ") ;
            }

            r = _api.ReadSpecialData(0x35, 1, 10, 0) ;
            Logger.Info(_api.CreateStringFromBuffer("Status Register 2 value from device: ", r.ResponseData)) ;

            regValue = (byte)(r.ResponseData[0] & _parms.W25StatusRegisterMask[1]) ;
            if (StatusReg2 != regValue)
            {
                throw new ViperException(ErrorCodes.ProgWriteVerify, $"Status Register2 - Bit:[15-8] - Expected:0x{StatusReg2:X} - Actual:0x{regValue:X} ") ;
            }

            r = _api.ReadSpecialData(0x15, 1, 10, 0) ;
            Logger.Info(_api.CreateStringFromBuffer("Status Register 3 value from device: ", r.ResponseData)) ;

            regValue = (byte)(r.ResponseData[0] & _parms.W25StatusRegisterMask[2]) ;
            if (StatusReg3 != regValue)
            {
                throw new ViperException(ErrorCodes.ProgWriteVerify, $"Status Register3 - Bit:[23-16] - Expected:0x{StatusReg3:X} - Actual:0x{regValue:X} ") ;
            }
        }

        /// <summary>
        /// Walks the dies starting from 0 and checks all three registers of one die before moving
        /// to the next. The first mismatch throws, with the die number in the message.
        /// </summary>
        private void VerifyStatusRegisterMultiDie()
        {
            for (uint die = 0; die < _parms.NumberOfDies; die++)
            {
                var r = ReadRegisterWithDieAddress(5, die, "Status Register 1", true) ;

                var regValue = (byte)(r.ResponseData[0] & _parms.W25StatusRegisterMask[0]) ;
                if (StatusReg1 != regValue)
                {
                    throw new ViperException(ErrorCodes.ProgWriteVerify, $"Status Register 1 on Die #{die} - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{regValue:X} ") ;
                }

                r = ReadRegisterWithDieAddress(0x35, die, "Status Register 2", true) ;

                regValue = (byte)(r.ResponseData[0] & _parms.W25StatusRegisterMask[1]) ;
                if (StatusReg2 != regValue)
                {
                    throw new ViperException(ErrorCodes.ProgWriteVerify, $"Status Register 2 on Die #{die} - Bit:[15-8] - Expected:0x{StatusReg2:X} - Actual:0x{regValue:X} ") ;
                }

                r = ReadRegisterWithDieAddress(0x15, die, "Status Register 3", true) ;

                regValue = (byte)(r.ResponseData[0] & _parms.W25StatusRegisterMask[2]) ;
                if (StatusReg3 != regValue)
                {
                    throw new ViperException(ErrorCodes.ProgWriteVerify, $"Status Register 3 on Die #{die} - Bit:[23-16] - Expected:0x{StatusReg3:X} - Actual:0x{regValue:X} ") ;
                }
            }
        }

        /// <summary>
        /// Sends the same 0xc2 die-select command as the unique-ID reader, then reads one byte with
        /// the given opcode. Logging happens only when logInfo is true, and every caller here
        /// passes true.
        /// </summary>
        private apiResponseDetails ReadRegisterWithDieAddress(byte command, uint dieAddress, string registerInfo, bool logInfo = false)
        {
            _api.SendCommand(out var res,(byte)0xc2, dieAddress, 1, 8);
            var r = _api.ReadSpecialData(command, 1, 10, 0) ;
            if (logInfo)
                Logger.Info("{0} value from die {1} on device: {2}", registerInfo, dieAddress, _api.CreateStringFromBuffer("",r.ResponseData)) ;
            return r;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, adding each as a
        /// DriverValidationError with code 200. Returns true when at least one error was added;
        /// false means the configuration passed.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            var failed = false ;

            // OR-ing with the mask gives the mask back only when the value has no bits outside it.
            // With mask 0x7C, the value 0x40 gives 0x7C and passes, while 0x83 gives 0xFF and
            // fails.
            if ((StatusReg1 | _parms.W25StatusRegisterMask[0]) != _parms.W25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[0]:X2} "));
                failed = true;
            }

            if ((StatusReg2 | _parms.W25StatusRegisterMask[1]) != _parms.W25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[1]:X2} "));
                failed = true;
            }

            if ((StatusReg3 | _parms.W25StatusRegisterMask[2]) != _parms.W25StatusRegisterMask[2])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register 3 - Value:0x{StatusReg3:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[2]:X2} "));
                failed = true;
            }

            // QE Bit
            if (_parms.CheckFactoryQeBit)
            {
                // With CheckFactoryQeBit set, StatusReg2 must keep bit 0x02 set.
                // W25StatusRegisterMask[1] must then include 0x02, or the mask check above also
                // fails.
                if ((StatusReg2 & _qeMask) != _qeMask)
                {
                    errors.Add(new DriverValidationError(200,
                        $"Invalid value in Status Register 2 - QE bit set by factory - Value:0x{StatusReg2:X2} - Already programmed bits:0x{_qeMask:X2} "));
                    failed = true;
                }
            }

            // ADP Bit
            if (_parms.CheckFactoryAdpBit)
            {
                // The same rule applies to StatusReg3 and _adpMask when CheckFactoryAdpBit is set.
                if ((StatusReg3 & _adpMask) != _adpMask)
                {
                    errors.Add(new DriverValidationError(200,
                        $"Invalid value in Status Register 3 - ADP bit set by factory - Value:0x{StatusReg3:X2} - Already programmed bits:0x{_adpMask:X2} "));
                    failed = true;
                }
            }

            return failed;
        }

        /// <summary>
        /// Test makes no device checks and returns false, and the remaining members return null.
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
    }
}
