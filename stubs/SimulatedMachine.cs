// Stand-in for the hardware: one simulated machine per process, reached only through
// SimulatedHostInterface. It holds PCI configuration space, a PCH SMBus host controller behind an
// I/O BAR and a memory BAR, two uncore SMBus controllers in each of the memory-controller functions
// (device 0x3CA8) that System.ini lists, and EEPROM-like devices (256 bytes, addresses 0xA0-0xAE)
// on every SMBus.
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.HostInterface
{
    internal static class SimulatedMachine
    {
        internal const uint IoBase = 0xEFA0;
        internal const ulong MemoryBase = 0x1FE010000;
        private const uint MmcfgBase = 0x80000000;
        private const int RegisterBlockSize = 32;

        // PCH SMBus register offsets and bits
        private const int HSTS = 0x00, HCTL = 0x02, HCMD = 0x03, TSA = 0x04, HD0 = 0x05, HD1 = 0x06, HBD = 0x07, AUXC = 0x0D;
        private const byte HCTL_START = 0x40, AUXC_E32B = 0x02, HCFG_I2C_EN = 0x04;
        private const byte HSTS_DONE = 0x02, HSTS_DEVICE_ERROR = 0x04;

        // uncore SMBus: STAT, CMD and CNTL of controller 0; controller 1 sits 0x10 higher
        private const uint UNCORE_STAT = 0x180, UNCORE_CMD = 0x184, UNCORE_CNTL = 0x188;
        private const ushort UNCORE_DEVICE_ID = 0x3CA8;

        private class Eeprom
        {
            public readonly byte[] Memory = new byte[256];
            public readonly Dictionary<byte, byte[]> Blocks = new Dictionary<byte, byte[]>();
            public byte Offset;
        }

        private static readonly Dictionary<(uint, uint, uint), byte[]> config = new Dictionary<(uint, uint, uint), byte[]>();
        private static readonly Dictionary<(string, uint), Eeprom> devices = new Dictionary<(string, uint), Eeprom>();
        private static readonly byte[] registers = new byte[RegisterBlockSize];
        private static readonly byte[] buffer = new byte[256];
        private static byte bufferIndex;

        static SimulatedMachine()
        {
            AddFunction(0x00, 0x05, 0, 0x3C28).SetDword(0x84, MmcfgBase | 1);

            byte[] smbus = AddFunction(0x00, 0x1F, 4, 0x1D22);
            smbus.SetDword(0x08, 0x0C050005);
            smbus.SetDword(0x10, unchecked((uint)MemoryBase) | 0x4);
            smbus.SetDword(0x14, (uint)(MemoryBase >> 32));
            smbus.SetDword(0x20, IoBase | 0x1);

            AddFunction(0x7F, 0x0F, 0, UNCORE_DEVICE_ID);
            AddFunction(0xFF, 0x0F, 0, UNCORE_DEVICE_ID);
        }

        private static byte[] AddFunction(uint bus, uint device, uint function, ushort deviceId)
        {
            byte[] space = new byte[4096];
            space.SetDword(0, (uint)deviceId << 16 | 0x8086);
            config[(bus, device, function)] = space;
            return space;
        }

        private static void SetDword(this byte[] bytes, uint offset, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                bytes[offset + i] = (byte)(value >> (8 * i));
            }
        }

        private static uint GetDword(this byte[] bytes, uint offset)
        {
            return BitConverter.ToUInt32(bytes, (int)offset);
        }

        #region PCI configuration space

        internal static bool IsMmcfgBase(uint pciexbar)
        {
            return pciexbar == (ReadConfig(0x00, 0x05, 0, 0x84, 4) & 0xFFFFFFF0);
        }

        /// <summary>
        /// Reads size bytes, low byte first; an absent function reads all ones.
        /// </summary>
        internal static uint ReadConfig(uint bus, uint device, uint function, uint offset, int size)
        {
            if (!config.TryGetValue((bus, device, function), out byte[] space))
            {
                return size == 4 ? 0xFFFFFFFF : 0xFF;
            }
            return size == 4 ? space.GetDword(offset) : space[offset];
        }

        /// <summary>
        /// Stores the value; a dword written to an uncore CMD register with bit 31 set runs it.
        /// </summary>
        internal static void WriteConfig(uint bus, uint device, uint function, uint offset, uint value, int size)
        {
            if (!config.TryGetValue((bus, device, function), out byte[] space))
            {
                return;
            }
            if (size == 1)
            {
                space[offset] = (byte)value;
                return;
            }
            space.SetDword(offset, value);
            if ((space.GetDword(0) >> 16) == UNCORE_DEVICE_ID && (offset == UNCORE_CMD || offset == UNCORE_CMD + 0x10) && (value >> 31) == 1)
            {
                uint controller = offset - UNCORE_CMD;
                RunUncoreCommand(space, string.Format("{0:x2}:{1:x2}.{2} controller {3}", bus, device, function, controller / 0x10), controller);
            }
        }

        /// <summary>
        /// Runs CMD on the device at CNTL[31:28] &lt;&lt; 4 | CMD[26:24] &lt;&lt; 1, offset CMD[23:16], and
        /// leaves the result in STAT: bit 30 after a write, bit 31 with the data after a read, bit 29
        /// when no device answers. The controller's registers sit registerDistance above controller 0's.
        /// </summary>
        private static void RunUncoreCommand(byte[] space, string bus, uint registerDistance)
        {
            uint command = space.GetDword(UNCORE_CMD + registerDistance);
            uint address = (space.GetDword(UNCORE_CNTL + registerDistance) >> 28) << 4 | ((command >> 24) & 0x7) << 1;
            byte offset = (byte)(command >> 16);
            bool word = ((command >> 29) & 1) == 1;
            Eeprom eeprom = Device(bus, address);
            uint status;
            if (eeprom == null)
            {
                status = 1u << 29;
            }
            else if (((command >> 27) & 1) == 1)
            {
                eeprom.Memory[offset] = (byte)command;
                if (word)
                {
                    eeprom.Memory[(byte)(offset + 1)] = (byte)(command >> 8);
                }
                status = 1u << 30;
            }
            else
            {
                status = 1u << 31 | eeprom.Memory[offset] | (word ? (uint)eeprom.Memory[(byte)(offset + 1)] << 8 : 0);
            }
            space.SetDword(UNCORE_STAT + registerDistance, status);
        }

        #endregion

        private static Eeprom Device(string bus, uint address)
        {
            if (address < 0xA0 || address > 0xAE || (address & 1) == 1)
            {
                return null;
            }
            if (!devices.TryGetValue((bus, address), out Eeprom eeprom))
            {
                eeprom = new Eeprom();
                devices[(bus, address)] = eeprom;
            }
            return eeprom;
        }

        #region PCH SMBus register block

        /// <summary>
        /// Reads size bytes of the register block at windowBase, low byte first. Outside the block
        /// all ones are read.
        /// </summary>
        internal static uint ReadSmbus(ulong windowBase, ulong address, int size)
        {
            if (address < windowBase || address + (ulong)size > windowBase + RegisterBlockSize)
            {
                return size == 4 ? 0xFFFFFFFF : 0xFF;
            }
            uint value = 0;
            for (int i = 0; i < size; i++)
            {
                value |= (uint)ReadRegister((int)(address - windowBase) + i) << (8 * i);
            }
            return value;
        }

        /// <summary>
        /// Writes size bytes of the register block at windowBase, low byte first, then runs the
        /// command when HCTL was written with START. Outside the block writes are dropped.
        /// </summary>
        internal static void WriteSmbus(ulong windowBase, ulong address, uint value, int size)
        {
            if (address < windowBase || address + (ulong)size > windowBase + RegisterBlockSize)
            {
                return;
            }
            bool start = false;
            for (int i = 0; i < size; i++)
            {
                start |= WriteRegister((int)(address - windowBase) + i, (byte)(value >> (8 * i)));
            }
            if (start)
            {
                RunCommand();
            }
        }

        private static byte ReadRegister(int register)
        {
            switch (register)
            {
                case HCTL:
                    if ((registers[AUXC] & AUXC_E32B) != 0)
                    {
                        bufferIndex = 0;
                    }
                    return registers[HCTL];
                case HBD:
                    return buffer[bufferIndex++];
                default:
                    return registers[register];
            }
        }

        /// <summary>
        /// Returns true when the write starts a command.
        /// </summary>
        private static bool WriteRegister(int register, byte value)
        {
            switch (register)
            {
                case HSTS:
                    registers[HSTS] &= (byte)~value;
                    return false;
                case HCTL:
                    registers[HCTL] = (byte)(value & ~HCTL_START);
                    return (value & HCTL_START) != 0;
                case HBD:
                    buffer[bufferIndex++] = value;
                    return false;
                default:
                    registers[register] = value;
                    return false;
            }
        }

        /// <summary>
        /// Runs the command in HCTL bits 4:2 on the device at TSA bits 7:1 (TSA bit 0 = read) and
        /// leaves 0x02 in HSTS, or 0x04 when no device answers.
        /// </summary>
        private static void RunCommand()
        {
            byte command = registers[HCMD];
            bool read = (registers[TSA] & 1) == 1;
            int protocol = (registers[HCTL] >> 2) & 0x7;
            Eeprom eeprom = Device("pch", (uint)(registers[TSA] & 0xFE));
            if (eeprom == null || (protocol == 6 && (ReadConfig(0x00, 0x1F, 4, 0x40, 1) & HCFG_I2C_EN) == 0))
            {
                registers[HSTS] = HSTS_DEVICE_ERROR;
                return;
            }
            switch (protocol)
            {
                case 1: // byte: a write sets the current offset, a read returns the byte there
                    if (read)
                    {
                        registers[HD0] = eeprom.Memory[eeprom.Offset++];
                    }
                    else
                    {
                        eeprom.Offset = command;
                    }
                    break;
                case 2: // byte data
                    if (read)
                    {
                        registers[HD0] = eeprom.Memory[command];
                    }
                    else
                    {
                        eeprom.Memory[command] = registers[HD0];
                    }
                    break;
                case 3: // word data
                case 4: // process call: stores the word, then returns it
                    if (!read || protocol == 4)
                    {
                        eeprom.Memory[command] = registers[HD0];
                        eeprom.Memory[(byte)(command + 1)] = registers[HD1];
                    }
                    registers[HD0] = eeprom.Memory[command];
                    registers[HD1] = eeprom.Memory[(byte)(command + 1)];
                    break;
                case 5: // block
                    if (read)
                    {
                        LoadBlock(eeprom, command);
                    }
                    else
                    {
                        eeprom.Blocks[command] = buffer[..registers[HD0]];
                    }
                    break;
                case 6: // I2C read: the bytes from offset HD1 on
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        buffer[i] = eeprom.Memory[(byte)(registers[HD1] + i)];
                    }
                    bufferIndex = 0;
                    break;
                case 7: // block process
                    eeprom.Blocks[command] = buffer[..registers[HD0]];
                    LoadBlock(eeprom, command);
                    break;
            }
            registers[HSTS] = HSTS_DONE;
        }

        private static void LoadBlock(Eeprom eeprom, byte command)
        {
            byte[] block = eeprom.Blocks.GetValueOrDefault(command, Array.Empty<byte>());
            block.CopyTo(buffer, 0);
            registers[HD0] = (byte)block.Length;
            bufferIndex = 0;
        }

        #endregion
    }
}
