// Stand-in for the host-interface library (device access layer). Every interface it opens reaches
// the one simulated machine in SimulatedMachine.cs; no real hardware is touched.

namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Ways of reaching the hardware. NONE marks an interface that reaches nothing.
    /// </summary>
    public enum HostInterfaceType
    {
        NONE,
        PCI,
        ROOTKIT,
        CLI,
        XDP
    }

    /// <summary>
    /// PCI configuration, port I/O and memory access to the machine.
    /// </summary>
    public interface IHostInterface
    {
        uint ReadPciDword(byte bus, byte device, byte function, uint offset);

        /// <summary>
        /// Enhanced configuration access through the MMCFG window at pciexbar.
        /// </summary>
        uint ReadPciDword(uint pciexbar, uint bus, uint device, uint function, uint offset);

        void WritePciDword(uint pciexbar, uint bus, uint device, uint function, uint offset, uint value);

        byte ReadPciByte(byte bus, byte device, byte function, uint offset);

        void WritePciByte(byte bus, byte device, byte function, uint offset, byte value);

        byte HTIOreadByte(uint port);

        void HTIOwriteByte(uint port, byte value);

        uint HTreadUint(ulong address);

        void HTwriteUint(ulong address, uint value);

        byte HTreadByte(ulong address);

        string GetInterfaceName();

        HostInterfaceType GetInterfaceType();
    }

    /// <summary>
    /// Opens and closes host interfaces.
    /// </summary>
    public static class HInterfaceFactory
    {
        /// <summary>
        /// Opens an interface of the first type listed; every type opens on the simulated machine.
        /// </summary>
        public static IHostInterface OpenInterface(params HostInterfaceType[] types)
        {
            return new SimulatedHostInterface(types[0]);
        }

        /// <summary>
        /// Nothing is held open on the simulated machine, so there is nothing to release.
        /// </summary>
        public static void CloseInterface(IHostInterface hif)
        {

        }

        public static bool CheckIfNullOrNone(IHostInterface hif)
        {
            return hif == null || hif.GetInterfaceType() == HostInterfaceType.NONE;
        }
    }

    /// <summary>
    /// A host interface of one type over the simulated machine. Port and memory accesses outside the
    /// SMBus controller's BARs read all ones and drop writes.
    /// </summary>
    internal class SimulatedHostInterface : IHostInterface
    {
        private readonly HostInterfaceType type;

        public SimulatedHostInterface(HostInterfaceType type)
        {
            this.type = type;
        }

        public uint ReadPciDword(byte bus, byte device, byte function, uint offset)
        {
            return SimulatedMachine.ReadConfig(bus, device, function, offset, 4);
        }

        public uint ReadPciDword(uint pciexbar, uint bus, uint device, uint function, uint offset)
        {
            return SimulatedMachine.IsMmcfgBase(pciexbar) ? SimulatedMachine.ReadConfig(bus, device, function, offset, 4) : 0xFFFFFFFF;
        }

        public void WritePciDword(uint pciexbar, uint bus, uint device, uint function, uint offset, uint value)
        {
            if (SimulatedMachine.IsMmcfgBase(pciexbar))
            {
                SimulatedMachine.WriteConfig(bus, device, function, offset, value, 4);
            }
        }

        public byte ReadPciByte(byte bus, byte device, byte function, uint offset)
        {
            return (byte)SimulatedMachine.ReadConfig(bus, device, function, offset, 1);
        }

        public void WritePciByte(byte bus, byte device, byte function, uint offset, byte value)
        {
            SimulatedMachine.WriteConfig(bus, device, function, offset, value, 1);
        }

        public byte HTIOreadByte(uint port)
        {
            return (byte)SimulatedMachine.ReadSmbus(SimulatedMachine.IoBase, port, 1);
        }

        public void HTIOwriteByte(uint port, byte value)
        {
            SimulatedMachine.WriteSmbus(SimulatedMachine.IoBase, port, value, 1);
        }

        public uint HTreadUint(ulong address)
        {
            return SimulatedMachine.ReadSmbus(SimulatedMachine.MemoryBase, address, 4);
        }

        public void HTwriteUint(ulong address, uint value)
        {
            SimulatedMachine.WriteSmbus(SimulatedMachine.MemoryBase, address, value, 4);
        }

        public byte HTreadByte(ulong address)
        {
            return (byte)SimulatedMachine.ReadSmbus(SimulatedMachine.MemoryBase, address, 1);
        }

        public string GetInterfaceName()
        {
            return "Simulated " + type.ToString();
        }

        public HostInterfaceType GetInterfaceType()
        {
            return type;
        }
    }
}
