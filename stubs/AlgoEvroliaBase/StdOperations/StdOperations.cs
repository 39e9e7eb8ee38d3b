// Stand-in for the device-programmer host framework's standard operations: socket power, and the
// status register setup and clear of parts with one status register. They work through the FPGA
// API.
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoEvroliaBase.StdOperations
{
    /// <summary>
    /// What these operations share: always enabled, nothing to exchange.
    /// </summary>
    public abstract class StdOperation : IRun
    {
        protected readonly AlgoFpgaApi Api;
        protected readonly StdSpiAlgorithmSettings Parameters;

        protected StdOperation(AlgoFpgaApi api, StdSpiAlgorithmSettings parameters)
        {
            Api = api;
            Parameters = parameters;
            Enabled = true;
        }

        public bool Optional => false;
        public bool Enabled { get; set; }
        public abstract string Name { get; }
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public abstract void Run();
        public virtual bool Validate(Collection<DriverValidationError> errors) => false;
        public bool Test(Collection<DriverValidationError> errors) => false;
        public byte[] GetData(byte[] dat) => null;
        public byte[] PutData(byte[] dat) => null;
        public string Get(string msg) => null;
        public string Put(string cmd) => null;

        protected static void Check(spiApiResponse response, ErrorCodes errorCode, string what)
        {
            if (response.Fail)
            {
                throw new ViperException(errorCode, $"{what} - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// Status register 1, masked with the usable bits.
        /// </summary>
        protected byte ReadStatusRegister()
        {
            var response = Api.ReadSpecialData(0x05, 1, (uint)Parameters.BusyTimeoutMs);
            if (response.Status != spiApiResponseStatus.success)
            {
                throw new ViperException(ErrorCodes.IoFailure, "Failed to read Status Register");
            }
            return (byte)(response.ResponseData[0] & Parameters.StatusRegisterMask);
        }

        protected void WriteStatusRegister(byte value)
        {
            Check(Api.WriteRegister(new SQspiCommandParameters("Write Status Register", 0x01, 1, 0, 1), value), ErrorCodes.FailedToWrite, "Failed to write Status Register");
        }
    }

    public class PowerUpOperation : StdOperation
    {
        public PowerUpOperation(AlgoFpgaApi api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Power Up";

        public override void Run()
        {
            Check(Api.PowerUp(), ErrorCodes.HardwareError, $"Power up at {Parameters.IoVoltage} failed");
        }
    }

    public class PowerDownOperation : StdOperation
    {
        public PowerDownOperation(AlgoFpgaApi api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Power Down";

        public override void Run()
        {
            Check(Api.PowerDown(), ErrorCodes.HardwareError, "Power down failed");
        }
    }

    /// <summary>
    /// Device register setup of a part with one status register: a program job writes StatusReg1
    /// and verifies it, a verify job verifies it, a read job reads it.
    /// </summary>
    public class StatusRegister : StdOperation
    {
        public StatusRegister(AlgoFpgaApi api, StdSpiAlgorithmSettings parameters, byte defaultValue) : base(api, parameters)
        {
            StatusReg1 = defaultValue;
        }

        public override string Name => "Device Register Setup";

        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        public override void Run()
        {
            switch (Parameters.JobOperation)
            {
                case JobOperation.Program:
                    WriteStatusRegister(StatusReg1);
                    Verify();
                    break;
                case JobOperation.Verify:
                    Verify();
                    break;
                case JobOperation.Read:
                    StatusReg1 = ReadStatusRegister();
                    break;
            }
        }

        private void Verify()
        {
            var readValue = ReadStatusRegister();
            if (readValue != StatusReg1)
            {
                throw new ViperException(ErrorCodes.StandardAlgoVerifyFail, $"Status Register - Expected:0x{StatusReg1:X} - Actual:0x{readValue:X} ");
            }
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            if ((StatusReg1 | Parameters.StatusRegisterMask) == Parameters.StatusRegisterMask)
            {
                return false;
            }
            errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{Parameters.StatusRegisterMask:X2} "));
            return true;
        }
    }

    /// <summary>
    /// Writes the power-up value to the one status register and checks it.
    /// </summary>
    public class ClearStatusRegister : StdOperation
    {
        private readonly byte _clearValue;

        public ClearStatusRegister(AlgoFpgaApi api, StdSpiAlgorithmSettings parameters, byte clearValue) : base(api, parameters)
        {
            _clearValue = clearValue;
        }

        public override string Name => "Clear Status Register";

        public override void Run()
        {
            WriteStatusRegister(_clearValue);
            var readValue = ReadStatusRegister();
            if (readValue != (_clearValue & Parameters.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.DevWrite, $"Status Register - Expected:0x{_clearValue:X} - Actual:0x{readValue:X} ");
            }
        }
    }

    /// <summary>
    /// RPMC setup; the part must answer its RPMC status read (0x96).
    /// </summary>
    public class RpmcSetup : StdOperation
    {
        public RpmcSetup(AlgoFpgaApi api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "RPMC Setup";

        public override void Run()
        {
            if (Api.ReadSpecialData(0x96, 1, (uint)Parameters.BusyTimeoutMs).Status != spiApiResponseStatus.success)
            {
                throw new ViperException(ErrorCodes.HardwareError, "RPMC status not answered");
            }
        }
    }
}
