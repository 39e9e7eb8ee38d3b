// Stand-in for the device-programmer host framework's flash memory region: program, verify, read
// and blank check of the flash array through the FPGA API, a slice being one page.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoEvroliaBase.StdOperations
{
    public class FlashOperationCrc32 : MemoryRegionV4
    {
        /// <summary>
        /// One read command for read, verify and blank check.
        /// </summary>
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeatures,
            AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand,
            SQspiCommandParameters programCommand)
            : this(name, numUserPages, regionFeatures, api, parameters, readCommand, readCommand, programCommand)
        {
        }

        /// <summary>
        /// The first read command reads and blank-checks, the second verifies.
        /// </summary>
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeatures,
            AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand,
            SQspiCommandParameters verifyCommand, SQspiCommandParameters programCommand)
            : base(name, numUserPages, parameters.PageSize, 0, parameters.BlankState, parameters.PageSize, false, 0, regionFeatures)
        {
            Operations.Add(new FlashProgramOperation(api, parameters, programCommand));
            Operations.Add(new FlashVerifyOperation(api, parameters, verifyCommand, ErrorCodes.DevVerify, "Verify"));
            Operations.Add(new FlashReadOperation(api, parameters, readCommand));
            BlankCheckOperation.Add(new FlashBlankCheckOperation(api, parameters, readCommand));
        }
    }

    /// <summary>
    /// What the flash slice operations share.
    /// </summary>
    public abstract class FlashSliceOperation : IOperation
    {
        protected readonly AlgoFpgaApiv04 Api;
        protected readonly StdSpiAlgorithmSettings Parameters;
        protected readonly SQspiCommandParameters Command;
        private readonly string _action;

        protected FlashSliceOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command, string action)
        {
            Api = api;
            Parameters = parameters;
            Command = command;
            _action = action;
            Enabled = true;
        }

        public bool Optional => false;
        public bool Enabled { get; set; }
        public string Name => $"{_action} Flash";
        public abstract bool ModifiesDevice { get; }
        public long SliceSize
        {
            get => Parameters.PageSize;
            set { }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange()
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
        }

        protected void Check(spiApiResponse response, ErrorCodes errorCode, IMultiSlice slice)
        {
            if (response.Fail)
            {
                throw new ViperException(errorCode, $"Flash {_action} - Page: 0x{slice.SliceOffset:X} - {response.ResponseString}");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;
        public bool Test(Collection<DriverValidationError> errors) => false;
        public string Get(string msg) => null;
        public string Put(string cmd) => null;
    }

    public class FlashProgramOperation : FlashSliceOperation, IConsumeData, ISliceOperation
    {
        public FlashProgramOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command)
            : base(api, parameters, command, "Program")
        {
        }

        public override bool ModifiesDevice => true;

        public void BeginWrite(IMultiSlice slice)
        {
            Check(Api.BeginWriteData(Command, slice.NumberOfSlices, Parameters.PageSize, slice.SliceOffset, Parameters.PageSize), ErrorCodes.DevWrite, slice);
        }

        public void EndWrite(IMultiSlice slice)
        {
            Check(Api.EndVerifyData((uint)Parameters.BusyTimeoutMs), ErrorCodes.DevWrite, slice);
        }
    }

    /// <summary>
    /// Compares the pages against the data the host hands over.
    /// </summary>
    public class FlashVerifyOperation : FlashSliceOperation, IConsumeDataV3, ISliceOperationV3
    {
        private readonly ErrorCodes _errorCode;

        public FlashVerifyOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command,
            ErrorCodes errorCode, string action)
            : base(api, parameters, command, action)
        {
            _errorCode = errorCode;
        }

        public override bool ModifiesDevice => false;

        public void BeginWrite(IMultiSlice slice)
        {
            Check(Api.BeginVerifyData(Command, slice.NumberOfSlices, Parameters.PageSize, Parameters.PageSize, slice.SliceOffset, Parameters.PageSize), _errorCode, slice);
        }

        public void EndWrite(IMultiSlice slice)
        {
            Check(Api.EndVerifyData((uint)Parameters.BusyTimeoutMs), _errorCode, slice);
        }
    }

    /// <summary>
    /// Compares the pages against one page of the blank state.
    /// </summary>
    public class FlashBlankCheckOperation : FlashVerifyOperation, IRepeatDataV3
    {
        public FlashBlankCheckOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command)
            : base(api, parameters, command, ErrorCodes.DevVerifyBlank, "BlankCheck")
        {
        }

        public long RepeatLength
        {
            get => Parameters.PageSize;
            set { }
        }

        public byte[] RepeatData
        {
            get => Enumerable.Repeat(Parameters.BlankState, Parameters.PageSize).ToArray();
            set { }
        }
    }

    public class FlashReadOperation : FlashSliceOperation, IProduceData
    {
        public FlashReadOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command)
            : base(api, parameters, command, "Read")
        {
        }

        public override bool ModifiesDevice => false;

        public void Read(IMultiSlice dataSlice)
        {
            Check(Api.ReadData(Command, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)Parameters.PageSize,
                (uint)Parameters.PageSize, dataSlice.Data, (uint)Parameters.BusyTimeoutMs), ErrorCodes.IoFailure, dataSlice);
        }
    }
}
