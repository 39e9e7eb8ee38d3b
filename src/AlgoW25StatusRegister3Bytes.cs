/*
 * Programs, verifies or reads back three status register bytes of a W25 device through the FIFO
 * command calls of IAlgoFpgaV04, choosing the path from JobOperation in the shared
 * AlgoW25AlgorithmSettings. The constructor seeds StatusReg1 to StatusReg3 from the settings
 * defaults. Validate checks them against the per-register masks plus optional QE and ADP
 * factory-bit rules. Program writes the three registers with one command each and then runs the
 * masked read-back compare that Verify also uses. Verify and Read both leave the bytes they read
 * in StatusRegisterAfterProgramming for later steps.
 */
using System;
using System.Collections.ObjectModel;

using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using DataIO.Logger;

namespace AlgoWinW25
{
    /// <summary>
    /// This Run is for updating W25 device 3 bytes status register ( 7-0 SR1_bit, 15-8 SR2,bit ) - 129XX
    /// </summary>
    [Serializable]
    public class AlgoW25StatusRegister3Bytes : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Unlike the two-byte class, this one talks to the device through WriteCmdFifoData and
        /// ReadDataFifo rather than WriteRegister and ReadSpecialData.
        /// </summary>
        private IAlgoFpgaV04 _api;
        private AlgoW25AlgorithmSettings _parms;

        // ************************************************* //
        /// <summary>
        /// Indicates if this element is optional
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The name of this element
        /// </summary>
        public string Name
        {
            get
            {
                // Same name as the two-byte variant, so the two cannot be told apart by Name
                // alone.
                return "Device Register Setup";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        public bool Enabled { get; set; }


        // Configurable Properties
        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.DecimalByte)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.DecimalByte)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// The third configurable byte adds index 2 to every settings array this class touches.
        /// </summary>
        [Configurable("Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.DecimalByte)]
        public byte StatusReg3 { get; set; }

        //************************************************************
        private byte _qeMask = 0x02;
        /// <summary>
        /// Same bit value as _qeMask, but Validate applies it to StatusReg3 instead of StatusReg2.
        /// </summary>
        private byte _adpMask = 0x02;

        /// <summary>
        /// W25StatusRegisterDefault, W25StatusRegisterMask and StatusRegisterAfterProgramming must
        /// each hold at least three entries. The defaults are read here and the others later, and a
        /// shorter array throws IndexOutOfRangeException.
        /// </summary>
        public AlgoW25StatusRegister3Bytes(IAlgoFpgaV04 api, AlgoW25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;

            StatusReg1 = _parms.W25StatusRegisterDefault[0];
            StatusReg2 = _parms.W25StatusRegisterDefault[1];
            StatusReg3 = _parms.W25StatusRegisterDefault[2];
        }

        public void Run()
        {
            // Only Program, Verify and Read act; any other JobOperation leaves device and settings
            // untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:    //*******  Program + Verify  *******      //
                    Logger.Info($"   DUT{_parms.DutId} - Programming and Verify - Device Register ");

                    // Manual spi write for Status Register 1
                    SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register1", 0x01, 0x1, 0x0, 0x1, 0x0);
                    // Each register value goes out as a one-byte array, and the other arguments
                    // are the same for all three writes.
                    spiApiResponse result = _api.WriteCmdFifoData(cmd, 0, new byte[] { StatusReg1 }, true, true);

                    // A failed write throws StandardAlgoFail at once, so the later registers keep
                    // their old contents and no read-back runs.
                    if (result.Fail)
                        throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to write Status Register 1 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");

                    // Manual spi write for Status Register 2
                    cmd = new SQspiCommandParameters("Write Status Register2", 0x31, 0x1, 0x0, 0x1, 0x0);
                    result = _api.WriteCmdFifoData(cmd, 0, new byte[] { StatusReg2 }, true, true);

                    if (result.Fail)
                        throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to write Status Register 2 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");

                    // Manual spi write for Status Register 3
                    cmd = new SQspiCommandParameters("Write Status Register3", 0x11, 0x1, 0x0, 0x1, 0x0);
                    // Status Register 3 is written last, only after both earlier writes succeeded.
                    result = _api.WriteCmdFifoData(cmd, 0, new byte[] { StatusReg3 }, true, true);

                    if (result.Fail)
                        throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to write Status Register 3 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");


                    // Writes that report success are still checked: a masked read-back that
                    // differs from the configured byte throws StandardAlgoVerifyFail.
                    VerifyStatusRegister();

                    break;

                case JobOperation.Verify:    //*******  Verify  ********      //
                    VerifyStatusRegister();
                    break;

                case JobOperation.Read:   //*******  Read and Display  ********      //
                    // Read stores raw, unmasked bytes, whereas Verify stores masked ones. The
                    // values saved after Read can therefore hold bits outside the mask.
                    cmd = new SQspiCommandParameters("Read Status Register 1", 0x05, 0x1, 0x0, 0x1, 0x0, 0x0, 0x0, 0x0);
                    // ReadDataFifo hands the byte back through readData, which is reused for each
                    // register, and only index 0 is used.
                    result = _api.ReadDataFifo(cmd, 0, 1, 1, out byte[] readData);
                    // Unlike the Read path of the two-byte class, each read result is checked, and
                    // a failure throws before the property is overwritten.
                    if (result.Fail)
                        throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to read Status Register 1 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                    Logger.Info($"Read - Status Register 1: {readData[0]:X2}");
                    StatusReg1 = readData[0];

                    cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 0x1, 0x0, 0x1, 0x0, 0x0, 0x0, 0x0);
                    result = _api.ReadDataFifo(cmd, 0, 1, 1, out readData);
                    if (result.Fail)
                        throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to read Status Register 2 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                    Logger.Info($"Read - Status Register 2: {readData[0]:X2}");
                    StatusReg2 = readData[0];

                    cmd = new SQspiCommandParameters("Read Status Register 3", 0x15, 0x1, 0x0, 0x1, 0x0, 0x0, 0x0, 0x0);
                    result = _api.ReadDataFifo(cmd, 0, 1, 1, out readData);
                    if (result.Fail)
                        throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to read Status Register 3 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                    Logger.Info($"Read - Status Register 3: {readData[0]:X2}");
                    StatusReg3 = readData[0];

                    // The settings are updated only after all three reads succeed, so a failed
                    // read leaves StatusRegisterAfterProgramming as it was, though earlier
                    // properties may already hold new values.
                    _parms.StatusRegisterAfterProgramming[0] = StatusReg1;
                    _parms.StatusRegisterAfterProgramming[1] = StatusReg2;
                    _parms.StatusRegisterAfterProgramming[2] = StatusReg3;
                    break;
            }
        }


        /// <summary>
        /// Reads each register in order, masks the byte with its W25StatusRegisterMask entry and
        /// compares it with the configured value; a read of 0xA3 under mask 0x63 gives 0x23, which
        /// passes only if the configured byte is 0x23. The first mismatch throws
        /// StandardAlgoVerifyFail, so later registers stay unread and their
        /// StatusRegisterAfterProgramming entries stay unchanged.
        /// </summary>
        private void VerifyStatusRegister()
        {
            SQspiCommandParameters readSR1 = new SQspiCommandParameters("Read Status Register 1", 0x05, 0x1, 0x0, 0x1, 0x0, 0x0, 0x0, 0x0);
            _api.ReadDataFifo(readSR1, 0, 1, 1, out byte[] readData);
            byte readValue = (byte)(readData[0] & _parms.W25StatusRegisterMask[0]);

            if (StatusReg1 != readValue)
                throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoVerifyFail, $"Status Register1 - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{readValue:X} ");

            _parms.StatusRegisterAfterProgramming[0] = readValue;

            SQspiCommandParameters readSR2 = new SQspiCommandParameters("Read Status Register 2", 0x35, 0x1, 0x0, 0x1, 0x0, 0x0, 0x0, 0x0);
            _api.ReadDataFifo(readSR2, 0, 1, 1, out readData);
            readValue = (byte)(readData[0] & _parms.W25StatusRegisterMask[1]);

            if (StatusReg2 != readValue)
                throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoVerifyFail, $"Status Register2 - Bit:[15-8] - Expected:0x{StatusReg2:X} - Actual:0x{readValue:X} ");

            _parms.StatusRegisterAfterProgramming[1] = readValue;

            SQspiCommandParameters readSR3 = new SQspiCommandParameters("Read Status Register 3", 0x15, 0x1, 0x0, 0x1, 0x0, 0x0, 0x0, 0x0);
            _api.ReadDataFifo(readSR3, 0, 1, 1, out readData);
            // Status Register 3 uses the third mask entry and reports bits 23-16 in its error
            // message.
            readValue = (byte)(readData[0] & _parms.W25StatusRegisterMask[2]);

            if (StatusReg3 != readValue)
                throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoVerifyFail, $"Status Register3 - Bit:[23-16] - Expected:0x{StatusReg3:X} - Actual:0x{readValue:X} ");

            _parms.StatusRegisterAfterProgramming[2] = readValue;
        }


        /// <summary>
        /// Collects every broken rule rather than stopping at the first, each as a
        /// DriverValidationError with code 200, and returns true only when at least one error was
        /// added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorFound = false;

            // Status Register1
            if ((StatusReg1 | _parms.W25StatusRegisterMask[0]) != _parms.W25StatusRegisterMask[0])
            {
                // The OR leaves the mask unchanged only when every set bit of the value lies
                // inside it; with mask 0x03, a value of 0x01 passes, while 0x05 gives 0x07 and is
                // reported.
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[0]:X2} "));
                errorFound = true;
            }

            // Status Register2
            if ((StatusReg2 | _parms.W25StatusRegisterMask[1]) != _parms.W25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[1]:X2} "));
                errorFound = true;
            }

            // Status Register3
            if ((StatusReg3 | _parms.W25StatusRegisterMask[2]) != _parms.W25StatusRegisterMask[2])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 3 - Value:0x{StatusReg3:X2} - Usable bit Mask:0x{_parms.W25StatusRegisterMask[2]:X2} "));
                errorFound = true;
            }

            // With CheckFactoryQeBit set, StatusReg2 must keep the _qeMask bit set; StatusReg2 =
            // 0x40 gives 0x40 & 0x02 = 0 and is reported.
            if (_parms.CheckFactoryQeBit && ((StatusReg2 & _qeMask) != _qeMask))
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 2 - QE bit set by factory - Value:0x{StatusReg2:X2} - Already programmed bits:0x{_qeMask:X2} "));
                errorFound = true;
            }
            // The ADP rule works the same way on StatusReg3 under CheckFactoryAdpBit, so 0x02
            // passes and 0x00 is reported; both factory rules can add errors alongside the mask
            // checks.
            if (_parms.CheckFactoryAdpBit && ((StatusReg3 & _adpMask) != _adpMask))
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 3 - ADP bit set by factory - Value:0x{StatusReg3:X2} - Already programmed bits:0x{_adpMask:X2} "));
                errorFound = true;
            }

            return errorFound;
        }

        /// <summary>
        /// Test and the data exchange members below do nothing: Test always returns false and the
        /// others return null.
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
