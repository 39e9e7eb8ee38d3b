// Stand-in for a device: a simulated Winbond W25 serial NOR flash part in the programmer's socket.
// It keeps the array, three security registers and the status registers in memory and carries
// out the SPI opcodes the algorithms send through AlgoFpgaApiv04. Not a model of timing or of every
// opcode the real parts have.
using System;
using System.Linq;

namespace AlgoApi.Simulation
{
    public class SimulatedW25Part
    {
        public const int SecurityRegisterSize = 256;
        private const int SectorSize = 4096;
        private const int BlockSize = 65536;

        private readonly byte[][] _statusRegisters;
        private readonly byte[][] _uniqueIds;
        private bool _blockLocks;
        private bool _writeEnabled;

        public byte[] JedecId { get; }
        public byte[] Array { get; }
        public byte[][] SecurityRegisters { get; }
        public int Dies { get; }
        public int SelectedDie { get; private set; }
        public bool Powered { get; private set; }

        /// <param name="jedecId">The 3 bytes the part answers to 0x9F.</param>
        /// <param name="arraySize">Array size in bytes.</param>
        /// <param name="dies">Number of dies; each has its own unique ID.</param>
        /// <param name="uniqueIds">16 bytes per die, or null to make them up.</param>
        public SimulatedW25Part(byte[] jedecId, long arraySize, int dies = 1, byte[][] uniqueIds = null)
        {
            JedecId = jedecId;
            Dies = dies;
            Array = new byte[arraySize];
            System.Array.Fill(Array, (byte)0xFF);
            SecurityRegisters = Enumerable.Range(0, 3).Select(_ => Enumerable.Repeat((byte)0xFF, SecurityRegisterSize).ToArray()).ToArray();
            _statusRegisters = Enumerable.Range(0, dies).Select(_ => new byte[3]).ToArray();
            _uniqueIds = uniqueIds ?? Enumerable.Range(0, dies)
                .Select(die => Enumerable.Range(0, 16).Select(i => (byte)(jedecId[2] * 16 + die * 0x31 + i * 7)).ToArray()).ToArray();
        }

        private byte[] Sr => _statusRegisters[SelectedDie];

        /// <summary>
        /// SR3 bit 0 (ADS): the current address mode.
        /// </summary>
        public bool FourByteMode => (Sr[2] & 0x01) != 0;

        /// <summary>
        /// Individual block locks protect the array when SR3 bit 2 (WPS) selects them; they are all
        /// set at power-up and cleared by the global unlock 0x98.
        /// </summary>
        private bool ArrayLocked => _blockLocks && (Sr[2] & 0x04) != 0;

        /// <summary>
        /// Volatile state starts over: die 0, write disabled, block locks set, and the address mode
        /// taken from SR3 bit 1 (ADP).
        /// </summary>
        public void PowerUp()
        {
            Powered = true;
            SelectedDie = 0;
            _writeEnabled = false;
            _blockLocks = true;
            foreach (var sr in _statusRegisters)
            {
                sr[2] = (byte)((sr[2] & 0xFE) | ((sr[2] >> 1) & 0x01));
            }
        }

        public void PowerDown()
        {
            Powered = false;
        }

        /// <summary>
        /// The bytes the part answers to a read-type opcode with no address: ID, unique ID or a
        /// status register. Null for any other opcode, or when unpowered.
        /// </summary>
        public byte[] ReadSpecial(byte opcode, uint length)
        {
            if (!Powered)
            {
                return null;
            }
            Func<int, byte> source;
            switch (opcode)
            {
                case 0x9F:
                    source = i => i < JedecId.Length ? JedecId[i] : (byte)0xFF;
                    break;
                case 0x4B:
                    source = i => i < 16 ? _uniqueIds[SelectedDie][i] : (byte)0xFF;
                    break;
                case 0x05:
                    source = _ => (byte)(Sr[0] | (_writeEnabled ? 0x02 : 0x00));
                    break;
                case 0x35:
                    source = _ => Sr[1];
                    break;
                case 0x15:
                    source = _ => Sr[2];
                    break;
                default:
                    return null;
            }
            return Enumerable.Range(0, (int)length).Select(source).ToArray();
        }

        /// <summary>
        /// Status register writes reach every die; only BUSY and SUS are per die, and they read 0
        /// here. SR2 bits 3 to 5 (LB1 to LB3) are one-time: once set they stay set.
        /// </summary>
        public bool WriteStatus(byte opcode, byte[] data)
        {
            if (!Powered || data.Length == 0)
            {
                return false;
            }
            foreach (var sr in _statusRegisters)
            {
                switch (opcode)
                {
                    case 0x01:
                        sr[0] = (byte)(data[0] & 0xFC);
                        if (data.Length > 1)
                        {
                            sr[1] = (byte)((data[1] & 0x7F) | (sr[1] & 0x38));
                        }
                        break;
                    case 0x31:
                        sr[1] = (byte)((data[0] & 0x7F) | (sr[1] & 0x38));
                        break;
                    case 0x11:
                        sr[2] = (byte)((data[0] & 0xFE) | (sr[2] & 0x01));
                        break;
                    default:
                        return false;
                }
            }
            _writeEnabled = false;
            return true;
        }

        /// <summary>
        /// Commands with no address: write enable and disable, enter and exit 4-byte mode, global
        /// block unlock, die select (the data byte is the die). False when not carried out.
        /// </summary>
        public bool Command(byte opcode, byte[] data)
        {
            if (!Powered)
            {
                return false;
            }
            switch (opcode)
            {
                case 0x06:
                    _writeEnabled = true;
                    return true;
                case 0x04:
                    _writeEnabled = false;
                    return true;
                case 0xB7:
                case 0xE9:
                    foreach (var sr in _statusRegisters)
                    {
                        sr[2] = (byte)(opcode == 0xB7 ? sr[2] | 0x01 : sr[2] & 0xFE);
                    }
                    return true;
                case 0x98:
                    _blockLocks = false;
                    _writeEnabled = false;
                    return true;
                case 0xC2:
                    if (data.Length == 0 || data[0] >= Dies)
                    {
                        return false;
                    }
                    SelectedDie = data[0];
                    return true;
                case 0x01:
                case 0x31:
                case 0x11:
                    return WriteStatus(opcode, data);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads the array (0x03, 0x0B, 0x3B, 0x6B, 0x3C, 0x6C) or a security register (0x48).
        /// Returns the error text, or null when read.
        /// </summary>
        public string Read(byte opcode, uint addressLength, long address, byte[] target)
        {
            var error = CheckAddress(opcode, addressLength, address);
            if (error != null)
            {
                return error;
            }
            if (opcode == 0x48)
            {
                return SecurityRegisterAccess(address, target.Length, out var register, out var offset)
                       ?? Copy(register, offset, target, 0, target.Length);
            }
            if (System.Array.IndexOf(new byte[] { 0x03, 0x0B, 0x3B, 0x6B, 0x3C, 0x6C }, opcode) < 0)
            {
                return $"ERROR: unknown read opcode 0x{opcode:X2} at 0x{address:X8}";
            }
            return ArrayAccess(address, target.Length) ?? Copy(Array, address, target, 0, target.Length);
        }

        /// <summary>
        /// Page program of the array (0x02, 0x32, 0x34) or of a security register (0x42): bits only
        /// go from 1 to 0. Returns the error text, or null when programmed.
        /// </summary>
        public string Program(byte opcode, uint addressLength, long address, byte[] data)
        {
            var error = CheckAddress(opcode, addressLength, address);
            if (error != null)
            {
                return error;
            }
            byte[] target;
            long offset;
            if (opcode == 0x42)
            {
                error = SecurityRegisterAccess(address, data.Length, out target, out offset, true);
            }
            else if (opcode == 0x02 || opcode == 0x32 || opcode == 0x34)
            {
                error = ArrayAccess(address, data.Length);
                target = Array;
                offset = address;
                if (error == null && ArrayLocked)
                {
                    // A locked block ignores the program, as the real part does.
                    return null;
                }
            }
            else
            {
                return $"ERROR: unknown program opcode 0x{opcode:X2} at 0x{address:X8}";
            }
            if (error != null)
            {
                return error;
            }
            for (var i = 0; i < data.Length; i++)
            {
                target[offset + i] &= data[i];
            }
            return null;
        }

        /// <summary>
        /// Sector erase 0x20 (4 KB), block erase 0xD8 and 0xDC (64 KB) of the array, wrapping past
        /// its end, or erase of a security register (0x44). Returns the error text, or null.
        /// </summary>
        public string Erase(byte opcode, uint addressLength, long address)
        {
            var error = CheckAddress(opcode, addressLength, address);
            if (error != null)
            {
                return error;
            }
            if (opcode == 0x44)
            {
                error = SecurityRegisterAccess(address, SecurityRegisterSize, out var register, out _, true);
                if (error == null)
                {
                    System.Array.Fill(register, (byte)0xFF);
                }
                return error;
            }
            int size = opcode == 0x20 ? SectorSize : opcode == 0xD8 || opcode == 0xDC ? BlockSize : 0;
            if (size == 0)
            {
                return $"ERROR: unknown erase opcode 0x{opcode:X2} at 0x{address:X8}";
            }
            if (!ArrayLocked)
            {
                var start = address / size * size % Array.Length;
                System.Array.Fill(Array, (byte)0xFF, (int)start, (int)Math.Min(size, Array.Length - start));
            }
            return null;
        }

        /// <summary>
        /// The 4-byte opcodes always take 4 address bytes; the others take 4 in 4-byte mode and 3
        /// otherwise, and a 3-byte address reaches only the first 16 MB.
        /// </summary>
        private string CheckAddress(byte opcode, uint addressLength, long address)
        {
            if (!Powered)
            {
                return $"ERROR: part not powered at 0x{address:X8}";
            }
            var expected = System.Array.IndexOf(new byte[] { 0x3C, 0x6C, 0x34, 0xDC }, opcode) >= 0 || FourByteMode ? 4u : 3u;
            if (addressLength != expected)
            {
                return $"ERROR: {addressLength}-byte address in {(FourByteMode ? 4 : 3)}-byte mode for opcode 0x{opcode:X2} at 0x{address:X8}";
            }
            if (expected == 3 && address > 0xFFFFFF)
            {
                return $"ERROR: address beyond 3-byte range at 0x{address:X8}";
            }
            return null;
        }

        private string ArrayAccess(long address, long length)
        {
            return address + length > Array.Length ? $"ERROR: address out of range at 0x{address:X8}" : null;
        }

        /// <summary>
        /// Security register n (1 to 3) sits at n * 0x1000, 256 bytes long; erase and program fail
        /// while its lock bit (SR2 bit 2 + n) is set.
        /// </summary>
        private string SecurityRegisterAccess(long address, long length, out byte[] register, out long offset, bool modify = false)
        {
            var number = (int)(address >> 12);
            offset = address & 0xFFF;
            register = null;
            if (number < 1 || number > 3 || offset + length > SecurityRegisterSize)
            {
                return $"ERROR: no security register at 0x{address:X8}";
            }
            if (modify && (Sr[1] & (0x04 << number)) != 0)
            {
                return $"ERROR: security register {number} locked at 0x{address:X8}";
            }
            register = SecurityRegisters[number - 1];
            return null;
        }

        private static string Copy(byte[] source, long sourceOffset, byte[] target, long targetOffset, long length)
        {
            System.Array.Copy(source, sourceOffset, target, targetOffset, length);
            return null;
        }
    }
}
