/*
 * Forwards every call to a host interface opened on the simulated machine, except reads of the
 * status locations while Status is non-null: an I/O byte at SmbusTests.IoBase, a byte or dword at
 * SmbusTests.MemoryBase, and an extended PCI dword at UncoreStat. Because Status can be set after
 * construction, initialisation sees the machine's real values and only later polls see the frozen
 * status.
 */
using Intel.GALDETRO.Services.HostInterface;

namespace Smbus.Tests
{
    /// <summary>
    /// A host interface over the simulated machine whose controller status reads give Status once
    /// it is set: the PCH SMBus HSTS byte through either BAR, and STAT of uncore controller 0.
    /// </summary>
    internal class StuckStatusHostInterface : IHostInterface
    {
        private const uint UncoreStat = 0x180;

        private readonly IHostInterface machine;

        /// <summary>
        /// Null leaves every read untouched; once set, byte reads get only its low byte, while the
        /// UncoreStat dword read returns it whole.
        /// </summary>
        public uint? Status;

        public StuckStatusHostInterface(HostInterfaceType type)
        {
            machine = HInterfaceFactory.OpenInterface(type);
        }

        public uint ReadPciDword(byte bus, byte device, byte function, uint offset)
        {
            return machine.ReadPciDword(bus, device, function, offset);
        }

        public uint ReadPciDword(uint pciexbar, uint bus, uint device, uint function, uint offset)
        {
            // Matches on offset alone, so a read at 0x180 on any bus, device and function through
            // this overload gets Status.
            return Status != null && offset == UncoreStat ? Status.Value : machine.ReadPciDword(pciexbar, bus, device, function, offset);
        }

        public void WritePciDword(uint pciexbar, uint bus, uint device, uint function, uint offset, uint value)
        {
            machine.WritePciDword(pciexbar, bus, device, function, offset, value);
        }

        public byte ReadPciByte(byte bus, byte device, byte function, uint offset)
        {
            return machine.ReadPciByte(bus, device, function, offset);
        }

        public void WritePciByte(byte bus, byte device, byte function, uint offset, byte value)
        {
            machine.WritePciByte(bus, device, function, offset, value);
        }

        public byte HTIOreadByte(uint port)
        {
            return Status != null && port == SmbusTests.IoBase ? (byte)Status.Value : machine.HTIOreadByte(port);
        }

        public void HTIOwriteByte(uint port, byte value)
        {
            machine.HTIOwriteByte(port, value);
        }

        public uint HTreadUint(ulong address)
        {
            // Keeps the upper three bytes from the machine and ORs Status into the low byte:
            // machine 0x12345678 with Status 0x40 gives 0x12345640.
            return Status != null && address == SmbusTests.MemoryBase ? (machine.HTreadUint(address) & 0xFFFFFF00) | Status.Value : machine.HTreadUint(address);
        }

        public void HTwriteUint(ulong address, uint value)
        {
            machine.HTwriteUint(address, value);
        }

        public byte HTreadByte(ulong address)
        {
            return Status != null && address == SmbusTests.MemoryBase ? (byte)Status.Value : machine.HTreadByte(address);
        }

        public string GetInterfaceName()
        {
            return machine.GetInterfaceName();
        }

        public HostInterfaceType GetInterfaceType()
        {
            return machine.GetInterfaceType();
        }
    }
}
