/*
 * Programs, verifies or reads back two status register bytes of a W25 device through IAlgoApi,
 * choosing the path from JobOperation in the shared AlgoW25AlgorithmSettings. The constructor
 * seeds StatusReg1 and StatusReg2 from the settings defaults, and the host can then change them as
 * configurable properties. Validate checks both bytes against the settings masks. Program writes
 * the bytes, either in one combined write or in two separate ones, and then runs the same masked
 * read-back compare that Verify uses. Verify and Read both leave the bytes they read in
 * StatusRegisterAfterProgramming, so later steps see the device state.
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
    /// This Run is for updating W25 device 2 bytes status register ( 7-0 SR1_bit, 15-8 SR2,bit )
    /// </summary>
    [Serializable]
    public class AlgoW25StatusRegister2Bytes : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private AlgoW25AlgorithmSettings _parms;
        /// <summary>
        /// Set at construction; when true, Program sends both bytes in one write, otherwise it
        /// writes Status Register 1 and then Status Register 2 with separate commands.
        /// </summary>
        private bool _writeBothBytes;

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

        /// <summary>
        /// Both configurable bytes hold the wanted register values; Validate rejects bits outside
        /// W25StatusRegisterMask, and Verify compares them with the masked bytes read from the
        /// device.
        /// </summary>
        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.DecimalByte)]
        public byte StatusReg2 { get; set; }

        //************************************************************
        private byte _qeMask = 0x02;

        /// <summary>
        /// W25StatusRegisterDefault, W25StatusRegisterMask and StatusRegisterAfterProgramming are
        /// indexed at 0 and 1, so each must hold at least two entries or an
        /// IndexOutOfRangeException is thrown here or later; writeBothBytes defaults to the
        /// two-command path.
        /// </summary>
        public AlgoW25StatusRegister2Bytes(IAlgoApi api, AlgoW25AlgorithmSettings parameter, bool writeBothBytes = false)
        {
            _api = api;
            _parms = parameter;
            _writeBothBytes = writeBothBytes;
            Enabled = true;

            StatusReg1 = _parms.W25StatusRegisterDefault[0];
            StatusReg2 = _parms.W25StatusRegisterDefault[1];
        }

        public void Run()
        {
            // Only Program, Verify and Read do anything; any other JobOperation falls through and
            // leaves device and settings untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:    //*******  Program + Verify  *******      //
                    Logger.Info($"   DUT{_parms.DutId} - Programming and Verify - Device Register ");

                    // spi write for Status Register Byte1 & 2
                    if (_writeBothBytes)
                    {
                        // Both bytes go out in one 2-byte write, with StatusReg1 in the high byte
                        // and StatusReg2 in the low byte. For example, StatusReg1 = 0x1C and
                        // StatusReg2 = 0x02 give registerValue = 0x1C02.
                        uint registerValue = StatusReg2 + ((uint)StatusReg1 << 8);
                        // The combined write reuses the label and command parameters of the single
                        // Status Register 1 write; only the trailing 2 passed to WriteRegister
                        // differs.
                        SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register1", 0x01, 0x1, 0x01, 0x1, 0x01);
                        spiApiResponse result = _api.WriteRegister(cmd, registerValue, 2);

                        if (result.Fail)
                            throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to write Status Register 1 & 2 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                    }
                    // Manual spi write for Status Register 1
                    else
                    {
                        SQspiCommandParameters cmd = new SQspiCommandParameters("Write Status Register1", 0x01, 0x1, 0x01, 0x1, 0x01);
                        spiApiResponse result = _api.WriteRegister(cmd, StatusReg1);

                        if (result.Fail)
                            throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to write Status Register 1 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");

                        // Manual spi write for Status Register 2
                        cmd = new SQspiCommandParameters("Write Status Register2", 0x31, 0x1, 0x01, 0x1, 0x01);
                        // Status Register 2 is written only after Status Register 1 succeeded, so
                        // if this write fails, Status Register 1 already holds its new value.
                        result = _api.WriteRegister(cmd, StatusReg2);

                        if (result.Fail)
                            throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoFail, $" Failed to write Status Register 2 - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                    }

                    // Writes that report success are still checked: a masked read-back that
                    // differs from StatusReg1 or StatusReg2 throws StandardAlgoVerifyFail.
                    VerifyStatusRegister();

                    break;

                case JobOperation.Verify:    //*******  Verify  ********      //
                    VerifyStatusRegister();
                    break;

                case JobOperation.Read:   //*******  Read and Display  ********      //
                    // Read reads each register once and copies the unmasked byte into both the
                    // configurable property and the settings. Unlike Verify, it compares nothing
                    // and throws no verify failure.
                    apiResponseDetails apiResponse = _api.ReadSpecialData(0x05, 0x01, 0x0A);
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register1: ", apiResponse.ResponseData));
                    StatusReg1 = apiResponse.ResponseData[0];

                    apiResponse = _api.ReadSpecialData(0x35, 0x01, 0x0A);
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register2: ", apiResponse.ResponseData));
                    StatusReg2 = apiResponse.ResponseData[0];

                    // These entries get the raw bytes, so a Read after a Program replaces the
                    // masked values that Verify stored.
                    _parms.StatusRegisterAfterProgramming[0] = StatusReg1;
                    _parms.StatusRegisterAfterProgramming[1] = StatusReg2;

                    break;
            }
        }


        /// <summary>
        /// Reads each register, keeps only the bits in its W25StatusRegisterMask entry and compares
        /// with the configured byte; with mask 0x7C, a device byte of 0x9D gives 0x1C, which passes
        /// only if StatusReg1 is 0x1C. The first mismatch throws, so Status Register 2 is neither
        /// read nor stored when Status Register 1 fails, and a failed register keeps its old
        /// StatusRegisterAfterProgramming entry.
        /// </summary>
        private void VerifyStatusRegister()
        {
            apiResponseDetails readSR1 = _api.ReadSpecialData(0x05, 0x01, 0x0A);
            byte readValue = (byte)(readSR1.ResponseData[0] & _parms.W25StatusRegisterMask[0]);

            if (StatusReg1 != readValue)
                throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoVerifyFail, $"Status Register1 - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{readValue:X} ");

            _parms.StatusRegisterAfterProgramming[0] = readValue;

            apiResponseDetails readSR2 = _api.ReadSpecialData(0x35, 0x01, 0x0A);
            readValue = (byte)(readSR2.ResponseData[0] & _parms.W25StatusRegisterMask[1]);

            if (StatusReg2 != readValue)
                throw new ViperException(AlgoFoundation.ErrorCodes.StandardAlgoVerifyFail, $"Status Register2 - Bit:[15-8] - Expected:0x{StatusReg2:X} - Actual:0x{readValue:X} ");

            _parms.StatusRegisterAfterProgramming[1] = readValue;
        }


        /// <summary>
        /// Adds one DriverValidationError with code 200 per broken rule and returns true when at
        /// least one was added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorFound = false;

            // Status Register1
            if ((StatusReg1 | _parms.W25StatusRegisterMask[0]) != _parms.W25StatusRegisterMask[0])
            {
                // OR-ing the value into the mask changes it only when the value has a bit the mask
                // lacks; with mask 0x7C, 0x1C gives 0x7C and passes, while 0x83 gives 0xFF and is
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

            // With CheckFactoryQeBit set, StatusReg2 must keep the _qeMask bit set; 0x00 gives
            // 0x00 & 0x02 = 0 and is reported, while 0x02 passes.
            if (_parms.CheckFactoryQeBit && ((StatusReg2 & _qeMask) != _qeMask))
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 2 - QE bit set by factory - Value:0x{StatusReg2:X2} - Already programmed bits:0x{_qeMask:X2} "));
                errorFound = true;
            }

            return errorFound;
        }

        /// <summary>
        /// Test and the data exchange members below have no behaviour: Test always returns false
        /// and the others return null.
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
