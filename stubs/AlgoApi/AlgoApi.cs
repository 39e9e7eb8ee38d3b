// Stand-in for the device-programmer host framework's FPGA API: the contracts the algorithms call,
// the SPI command description and the responses. Written from the plug-in's callers; the
// simulated part behind it is AlgoFpgaApiv04.
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoApi
{
    /// <summary>
    /// What the job asks of the operations that read the job type.
    /// </summary>
    public enum JobOperation
    {
        Read,
        Program,
        Verify
    }

    public enum FsOpCodes : byte
    {
        PageProgram = 0x02,
        Read = 0x03,
        ReadStatusRegister2 = 0x35,
        ReadUniqueId = 0x4B,
        Exit4ByteAddress = 0xE9
    }

    public enum spiApiResponseStatus
    {
        success = 0,
        spiApiSuccessful = success,
        failure = 1
    }

    /// <summary>
    /// The outcome of a command; ResponseValue carries the status the part answered.
    /// </summary>
    public class spiApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; } = "";
    }

    /// <summary>
    /// The bytes a special read returned.
    /// </summary>
    public class apiResponseDetails
    {
        public spiApiResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; } = new byte[0];
    }

    /// <summary>
    /// One SPI command: opcode, lanes, address length, dummy cycles and busy polling. The simulated
    /// part needs the opcode and the address length.
    /// </summary>
    public class SQspiCommandParameters
    {
        public byte Cmd { get; }
        public uint AddrLength { get; }

        public SQspiCommandParameters(string cmdName, uint cmd, uint cmdLane = 1, uint addrLane = 0, uint dataLane = 0,
            uint addrLength = 0, uint dummyValue = 0, uint dummyCount = 0, uint busyStatusPosition = 0,
            uint busyCorrectPolarity = 0, uint busyStatusMask = 0, uint addrValueLength = 0, uint timeoutMicroSec = 0)
        {
            Cmd = (byte)cmd;
            AddrLength = addrLength;
        }
    }

    /// <summary>
    /// Register and special command access to the part in the socket.
    /// </summary>
    public interface IAlgoApi
    {
        apiResponseDetails ReadSpecialData(byte command, uint length, uint timeoutMs, uint address = 0);
        apiResponseDetails ReadSpecialMemory(byte[] writeData, uint readLength, uint addressLength, uint dummyCount, uint dataLane);
        spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint length = 1);
        bool SendCommand(out uint status, byte command, uint data = 0, uint dataLength = 0, uint dataBits = 0);
        spiApiResponse EndVerifyData(uint timeoutMs);
        void ResetCommandInterface();
        string CreateStringFromBuffer(string prefix, byte[] buffer);
    }

    /// <summary>
    /// The V04 FPGA's command FIFO and its paged data transfers.
    /// </summary>
    public interface IAlgoFpgaV04
    {
        spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint count, uint length, out byte[] data);
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool writeEnable, bool waitReady);
        spiApiResponse EraseDevice(SQspiCommandParameters command, uint count, uint size, uint startAddress, uint step);
        spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfSlices, long sliceSize, long startPage, long pageSize);
        spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfSlices, long sliceSize, long verifySize, long startPage, long pageSize);
        spiApiResponse ReadData(SQspiCommandParameters command, uint startPage, uint numberOfSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs);
        spiApiResponse BlankCheckDevice(SQspiCommandParameters command, uint numberOfPages, uint pageSize, uint startPage);
        /// <summary>
        /// The host hands the slice data of a BeginWriteData or BeginVerifyData transfer here.
        /// </summary>
        void WriteSliceData(byte[] data);
    }
}
