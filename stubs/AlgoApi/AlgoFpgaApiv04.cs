// Stand-in for a device: the V04 programmer FPGA, carrying out each API call on the simulated W25
// part in its socket (SimulatedW25Part). No hardware is reached.
using System;
using System.Linq;
using AlgoApi.Simulation;

namespace AlgoApi
{
    public class AlgoFpgaApiv04 : AlgoFpgaApi, IAlgoFpgaV04
    {
        private enum Transfer
        {
            None,
            Write,
            Verify
        }

        private readonly SimulatedW25Part _part;
        private Transfer _transfer;
        private SQspiCommandParameters _command;
        private long _address;
        private long _length;
        private byte[] _data;
        private spiApiResponse _pending;

        public AlgoFpgaApiv04(SimulatedW25Part part)
        {
            _part = part;
        }

        private static spiApiResponse Result(string error, uint value = 0)
        {
            return new spiApiResponse { Fail = error != null, ResponseString = error ?? "OK", ResponseValue = value };
        }

        private static byte[] BigEndian(uint value, uint length)
        {
            return Enumerable.Range(0, (int)length).Select(i => (byte)(value >> (8 * ((int)length - 1 - i)))).ToArray();
        }

        private static apiResponseDetails Details(byte[] data)
        {
            return new apiResponseDetails
            {
                Status = data == null ? spiApiResponseStatus.failure : spiApiResponseStatus.success,
                ResponseData = data ?? new byte[0]
            };
        }

        public override spiApiResponse PowerUp()
        {
            ResetCommandInterface();
            _part.PowerUp();
            return Result(null);
        }

        public override spiApiResponse PowerDown()
        {
            ResetCommandInterface();
            _part.PowerDown();
            return Result(null);
        }

        public override apiResponseDetails ReadSpecialData(byte command, uint length, uint timeoutMs, uint address = 0)
        {
            return Details(_part.ReadSpecial(command, length));
        }

        public override apiResponseDetails ReadSpecialMemory(byte[] writeData, uint readLength, uint addressLength, uint dummyCount, uint dataLane)
        {
            return Details(_part.ReadSpecial(writeData[0], readLength));
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint count, uint length, out byte[] data)
        {
            data = _part.ReadSpecial(command.Cmd, length);
            var failed = data == null;
            data ??= new byte[0];
            return Result(failed ? $"ERROR: read 0x{command.Cmd:X2} not answered" : null);
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool writeEnable, bool waitReady)
        {
            if (writeEnable)
            {
                _part.Command(0x06, new byte[0]);
            }
            return Result(_part.Command(command.Cmd, data) ? null : $"ERROR: command 0x{command.Cmd:X2} not carried out");
        }

        public override spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint length = 1)
        {
            _part.Command(0x06, new byte[0]);
            return Result(_part.WriteStatus(command.Cmd, BigEndian(value, length)) ? null : $"ERROR: register write 0x{command.Cmd:X2} not carried out");
        }

        /// <summary>
        /// Returns false when the part carried the command out; status is then SR1.
        /// </summary>
        public override bool SendCommand(out uint status, byte command, uint data = 0, uint dataLength = 0, uint dataBits = 0)
        {
            var done = _part.Command(command, BigEndian(data, dataLength));
            status = _part.ReadSpecial(0x05, 1)?[0] ?? 0xFFu;
            return !done;
        }

        /// <summary>
        /// Erases count units from startAddress, step bytes apart; EndVerifyData reports the result.
        /// </summary>
        public spiApiResponse EraseDevice(SQspiCommandParameters command, uint count, uint size, uint startAddress, uint step)
        {
            string error = null;
            for (uint i = 0; i < count && error == null; i++)
            {
                error = _part.Erase(command.Cmd, command.AddrLength, startAddress + (long)i * step);
            }
            _transfer = Transfer.None;
            _pending = Result(error);
            return _pending;
        }

        public spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfSlices, long sliceSize, long startPage, long pageSize)
        {
            return Begin(Transfer.Write, command, numberOfSlices * sliceSize, startPage * pageSize);
        }

        public spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfSlices, long sliceSize, long verifySize, long startPage, long pageSize)
        {
            return Begin(Transfer.Verify, command, numberOfSlices * sliceSize, startPage * pageSize);
        }

        private spiApiResponse Begin(Transfer transfer, SQspiCommandParameters command, long length, long address)
        {
            _transfer = transfer;
            _command = command;
            _length = length;
            _address = address;
            _data = null;
            _pending = null;
            return Result(_part.Powered ? null : "ERROR: part not powered");
        }

        public void WriteSliceData(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Completes the pending erase, or programs or compares the data handed over since
        /// BeginWriteData or BeginVerifyData; a compare fails at the first differing address.
        /// </summary>
        public override spiApiResponse EndVerifyData(uint timeoutMs)
        {
            var transfer = _transfer;
            var pending = _pending ?? Result(null);
            _transfer = Transfer.None;
            _pending = null;
            if (transfer == Transfer.None)
            {
                return pending;
            }
            if (_data == null || _data.Length < _length)
            {
                return Result($"ERROR: {_length} bytes expected, {_data?.Length ?? 0} received at 0x{_address:X8}");
            }
            var data = _data.AsSpan(0, (int)_length).ToArray();
            if (transfer == Transfer.Write)
            {
                return Result(_part.Program(_command.Cmd, _command.AddrLength, _address, data));
            }
            var read = new byte[_length];
            var error = _part.Read(_command.Cmd, _command.AddrLength, _address, read);
            if (error != null)
            {
                return Result(error);
            }
            var index = read.AsSpan().CommonPrefixLength(data);
            return index == read.Length
                ? Result(null)
                : Result($"ERROR: verify failed at 0x{_address + index:X8}, expected 0x{data[index]:X2}, read 0x{read[index]:X2}", (uint)(_address + index));
        }

        public spiApiResponse ReadData(SQspiCommandParameters command, uint startPage, uint numberOfSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs)
        {
            var read = new byte[(long)numberOfSlices * sliceSize];
            var response = Result(_part.Read(command.Cmd, command.AddrLength, (long)startPage * pageSize, read));
            Array.Copy(read, data, Math.Min(read.Length, data.Length));
            return response;
        }

        public spiApiResponse BlankCheckDevice(SQspiCommandParameters command, uint numberOfPages, uint pageSize, uint startPage)
        {
            var address = (long)startPage * pageSize;
            var read = new byte[(long)numberOfPages * pageSize];
            var error = _part.Read(command.Cmd, command.AddrLength, address, read);
            var index = error == null ? read.AsSpan().IndexOfAnyExcept((byte)0xFF) : -1;
            return Result(error ?? (index < 0 ? null : $"ERROR: not blank at 0x{address + index:X8}"));
        }

        public override void ResetCommandInterface()
        {
            _transfer = Transfer.None;
            _pending = null;
            _data = null;
        }
    }
}
