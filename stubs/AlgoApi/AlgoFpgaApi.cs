// Stand-in for the device-programmer host framework's FPGA API base class.
namespace AlgoApi
{
    /// <summary>
    /// The programmer's API as the algorithms hold it; AlgoFpgaApiv04 carries it out.
    /// </summary>
    public abstract class AlgoFpgaApi : IAlgoApi
    {
        public abstract apiResponseDetails ReadSpecialData(byte command, uint length, uint timeoutMs, uint address = 0);
        public abstract apiResponseDetails ReadSpecialMemory(byte[] writeData, uint readLength, uint addressLength, uint dummyCount, uint dataLane);
        public abstract spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint length = 1);
        public abstract bool SendCommand(out uint status, byte command, uint data = 0, uint dataLength = 0, uint dataBits = 0);
        public abstract spiApiResponse EndVerifyData(uint timeoutMs);
        public abstract void ResetCommandInterface();

        /// <summary>
        /// Socket power on, for the framework's power-up operation.
        /// </summary>
        public abstract spiApiResponse PowerUp();

        public abstract spiApiResponse PowerDown();

        /// <summary>
        /// The prefix, then "XX " for each byte.
        /// </summary>
        public string CreateStringFromBuffer(string prefix, byte[] buffer)
        {
            var text = new System.Text.StringBuilder(prefix);
            foreach (var b in buffer ?? new byte[0])
            {
                text.Append($"{b:X2} ");
            }
            return text.ToString();
        }
    }
}
