/*
 * Runs the PCH SMBus jobs of SmbusInterfaceFactory and ISmbusInterface against the simulated
 * machine in stubs/, over both the I/O-mapped and the memory-mapped register window. Each test
 * opens a host interface, gets an SMBus interface from the factory and then checks the data read
 * back, the status byte and its description. All tests share the one simulated machine and its
 * EEPROM contents, so they run one at a time. Each case uses its own device address (0xA2 for I/O,
 * 0xA4 for memory) or its own offsets, which keeps the data one test writes from reaching another.
 */
using System;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Xunit;

// The simulated machine is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Smbus.Tests
{
    /// <summary>
    /// The PCH SMBus jobs, through SmbusInterfaceFactory, on the simulated machine in stubs/. Each
    /// test keeps to its own device addresses and offsets.
    /// </summary>
    public class SmbusTests
    {
        // where the simulated controller's BARs point
        internal const uint IoBase = 0xEFA0;
        /// <summary>
        /// These match SimulatedMachine: IoBase is BAR 0x20 with bit 0 set, and MemoryBase sits
        /// above 4 GiB, so its low dword (with 0x4, a 64-bit BAR) is at 0x10 and its high dword at
        /// 0x14.
        /// </summary>
        internal const ulong MemoryBase = 0x1FE010000;

        /// <summary>
        /// Every host interface type opens on the same simulated machine; the type changes only
        /// GetInterfaceName and GetInterfaceType.
        /// </summary>
        private static IHostInterface Hif(HostInterfaceType type = HostInterfaceType.PCI)
        {
            return HInterfaceFactory.OpenInterface(type);
        }

        private static ISmbusInterface Open(SMBUS_INTERFACE_TYPE type)
        {
            return SmbusInterfaceFactory.OpenInterface(type, Hif());
        }

        [Fact]
        public void OpenFindsTheControllerOnPciMemoryFirstAndClosesIt()
        {
            IHostInterface hif = Hif();
            ISmbusInterface smbus = SmbusInterfaceFactory.OpenInterface(hif);
            // With only a host interface, the factory is expected to pick the memory window first.
            // 0xA0 is in the EEPROM range 0xA0-0xAE, so the quick command gets HSTS 0x02.
            Assert.IsType<SmbusMemory>(smbus);
            smbus.QuickWR(0xA0);
            Assert.Equal("Command succeed!", smbus.GetLatestStatusDescription());
            SmbusInterfaceFactory.CloseInterface(smbus);

            smbus = SmbusInterfaceFactory.OpenInterface(SMBUS_INTERFACE_TYPE.IO_MAPPED, hif);
            smbus.QuickWR(0xA0);
            SmbusInterfaceFactory.CloseInterface(smbus);
        }

        [Fact]
        public void OpenRefusesANullHostInterface()
        {
            // Each of the three factory overloads must reject a null host interface with the same
            // message.
            Assert.Contains("IHostInterface cannot be null!", Assert.Throws<Exception>(() => SmbusInterfaceFactory.OpenInterface(SMBUS_INTERFACE_TYPE.IO_MAPPED, null)).Message);
            Assert.Contains("IHostInterface cannot be null!", Assert.Throws<Exception>(() => SmbusInterfaceFactory.OpenInterface(null)).Message);
            Assert.Contains("IHostInterface cannot be null!", Assert.Throws<Exception>(() => SmbusInterfaceFactory.OpenInterface(null, IoBase)).Message);
        }

        [Fact]
        public void OpenFindsAnIoBarPastBar4()
        {
            IHostInterface hif = Hif();
            // Sets the BAR one byte at a time because WritePciByte needs no MMCFG base.
            // IHostInterface offers dword writes only through the pciexbar overload.
            void SetBar(uint offset, uint value)
            {
                for (uint i = 0; i < 4; i++)
                {
                    hif.WritePciByte(0, 0x1F, 4, offset + i, (byte)(value >> (int)(8 * i)));
                }
            }

            // Moves the I/O BAR from 0x20 to 0x24, so the factory must look past the usual BAR.
            // The finally block puts it back, because a moved BAR would break every later test on
            // the shared machine.
            SetBar(0x20, 0);
            SetBar(0x24, IoBase | 1);
            try
            {
                SmbusInterfaceFactory.OpenInterface(SMBUS_INTERFACE_TYPE.IO_MAPPED, hif).QuickWR(0xA0);
            }
            finally
            {
                SetBar(0x24, 0);
                SetBar(0x20, IoBase | 1);
            }
        }

        [Fact]
        public void OpenAtABaseTriesIoFirstThenMemory()
        {
            IHostInterface hif = Hif();
            // With a bare base the factory tries I/O first. IoBase falls in the I/O window, while
            // MemoryBase read as a port falls outside it and reads 0xFF, so the factory moves on
            // to the memory window.
            Assert.IsType<SmbusIO>(SmbusInterfaceFactory.OpenInterface(hif, IoBase));
            ISmbusInterface smbus = SmbusInterfaceFactory.OpenInterface(hif, MemoryBase);
            Assert.IsType<SmbusMemory>(smbus);
            smbus.QuickWR(0xA0);
            SmbusInterfaceFactory.OpenInterface(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED, hif, MemoryBase).QuickWR(0xA0);
            SmbusInterfaceFactory.OpenInterface(SMBUS_INTERFACE_TYPE.IO_MAPPED, hif, IoBase).QuickWR(0xA0);

            // 0x1000 lies outside both windows, so HSTS reads 0xFF through each of them, and the
            // exception carries both failures.
            string message = Assert.Throws<Exception>(() => SmbusInterfaceFactory.OpenInterface(hif, 0x1000)).Message;
            Assert.Contains("MMIO access error: Status register read from SMBUS controller canot be 0xff", message);
            Assert.Contains("IO access error:Status register read from SMBUS controller canot be 0xff", message);
        }

        [Theory]
        [InlineData(SMBUS_INTERFACE_TYPE.IO_MAPPED, 0xA2)]
        [InlineData(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED, 0xA4)]
        public void ByteTransactions(SMBUS_INTERFACE_TYPE type, byte device)
        {
            ISmbusInterface smbus = Open(type);
            smbus.QuickWR(device);
            smbus.ByteDataW(device, 0x10, 0x5A);
            smbus.ByteDataW(device, 0x11, 0xC3);
            Assert.Equal(0x5A, smbus.ByteDataR(device, 0x10));

            // send byte sets the device's offset; each receive byte reads on from there
            smbus.ByteW(device, 0x10);
            // ByteW set the device's Offset to 0x10. Each ByteR returns Memory[Offset++], giving
            // 0x5A and then 0xC3, the bytes written at 0x10 and 0x11.
            Assert.Equal(0x5A, smbus.ByteR(device));
            Assert.Equal(0xC3, smbus.ByteR(device));

            // a bus error on every try is reported, not taken for a transfer
            StuckStatusHostInterface stuck = new StuckStatusHostInterface(HostInterfaceType.PCI);
            smbus = SmbusInterfaceFactory.OpenInterface(type, stuck);
            // StatusAndReset maps status 0x08 to "Bus error!". Here every transaction is expected
            // to give up with a time-out instead of returning data.
            stuck.Status = 0x08;
            Assert.Equal("Bus error time out!", Assert.Throws<Exception>(() => smbus.QuickWR(device)).Message);
            Assert.Equal("Bus error time out!", Assert.Throws<Exception>(() => smbus.ByteW(device, 0x10)).Message);
            Assert.Equal("Bus error time out!", Assert.Throws<Exception>(() => smbus.ByteR(device)).Message);
            Assert.Equal("Bus error time out!", Assert.Throws<Exception>(() => smbus.ByteDataW(device, 0x10, 0x00)).Message);
            Assert.Equal("Bus error time out!", Assert.Throws<Exception>(() => smbus.ByteDataR(device, 0x10)).Message);
        }

        [Theory]
        [InlineData(SMBUS_INTERFACE_TYPE.IO_MAPPED)]
        [InlineData(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED)]
        public void NoDeviceAnswersGivesADeviceError(SMBUS_INTERFACE_TYPE type)
        {
            ISmbusInterface smbus = Open(type);
            // 0xB0 is above 0xAE, so Device returns null and RunCommand leaves HSTS_DEVICE_ERROR
            // (0x04).
            Assert.StartsWith("Device error!", Assert.Throws<Exception>(() => smbus.ByteDataR(0xB0, 0x10)).Message);
            Assert.Equal(0x04, smbus.GetLatestStatus());
            Assert.Equal("Device error!", smbus.GetLatestStatusDescription());
        }

        [Theory]
        [InlineData(SMBUS_INTERFACE_TYPE.IO_MAPPED, 0xA2)]
        [InlineData(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED, 0xA4)]
        public void WordTransactions(SMBUS_INTERFACE_TYPE type, byte device)
        {
            ISmbusInterface smbus = Open(type);
            // The word goes low byte first: HD0 0x34 lands at 0x20 and HD1 0x12 at 0x21.
            smbus.WordDataW(device, 0x20, 0x34, 0x12);
            Assert.Equal(new byte[] { 0x34, 0x12 }, smbus.WordDataR(device, 0x20));

            // Process call (protocol 4) stores the word and then returns it, so a later WordDataR
            // at 0x22 sees the same bytes.
            Assert.Equal(new byte[] { 0xEF, 0xBE }, smbus.Process(device, 0x22, 0xEF, 0xBE));
            Assert.Equal(new byte[] { 0xEF, 0xBE }, smbus.WordDataR(device, 0x22));
        }

        [Theory]
        [InlineData(SMBUS_INTERFACE_TYPE.IO_MAPPED, 0xA2)]
        [InlineData(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED, 0xA4)]
        public void BlockTransactions(SMBUS_INTERFACE_TYPE type, byte device)
        {
            ISmbusInterface smbus = Open(type);
            smbus.BlockWrite(device, 0x30, 0x01, 0x02, 0x03, 0x04);
            // BlockRead puts the count first. The write stored buffer[..HD0], so the count is 4.
            Assert.Equal(new byte[] { 4, 0x01, 0x02, 0x03, 0x04 }, smbus.BlockRead(device, 0x30));

            // Block process stores the block under 0x31 and loads it straight back. Offset 0x32
            // was never written, so LoadBlock finds an empty array and the read gives only the
            // count 0.
            Assert.Equal(new byte[] { 2, 0x09, 0x08 }, smbus.BlockProcess(device, 0x31, 0x09, 0x08));
            Assert.Equal(new byte[] { 0 }, smbus.BlockRead(device, 0x32));
        }

        [Theory]
        [InlineData(SMBUS_INTERFACE_TYPE.IO_MAPPED, HostInterfaceType.PCI, 0xA2)]
        [InlineData(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED, HostInterfaceType.CLI, 0xA4)]
        public void I2CReadEnablesI2COnlyDuringTheRead(SMBUS_INTERFACE_TYPE type, HostInterfaceType hifType, byte device)
        {
            // CLI on the memory case shows the host interface type has no effect on the transfer.
            IHostInterface hif = Hif(hifType);
            ISmbusInterface smbus = SmbusInterfaceFactory.OpenInterface(type, hif);
            smbus.ByteDataW(device, 0x40, 0x61);
            smbus.ByteDataW(device, 0x41, 0x62);
            smbus.ByteDataW(device, 0x42, 0x63);

            // the simulated controller answers an I2C read only while I2C is enabled
            Assert.Equal(new byte[] { 0x61, 0x62, 0x63 }, smbus.I2CRead(device, 0x40, 3));
            // Bit 0x04 at 0x40 of 00:1F.4 is HCFG_I2C_EN. RunCommand rejects protocol 6 while it
            // is clear, so the successful read proves it was set during the read and cleared
            // afterwards.
            Assert.Equal(0, hif.ReadPciByte(0, 0x1F, 4, 0x40) & 0x04);
            // With I2C off again, plain SMBus byte data still works at the same offsets.
            Assert.Equal(0x61, smbus.ByteDataR(device, 0x40));

            // a read that fails turns I2C off too: no device, a bus error, a byte-done bit that stays set
            Assert.StartsWith("Device error!", Assert.Throws<Exception>(() => smbus.I2CRead(0xB0, 0x40, 3)).Message);
            Assert.Equal(0, hif.ReadPciByte(0, 0x1F, 4, 0x40) & 0x04);
            StuckStatusHostInterface stuck = new StuckStatusHostInterface(HostInterfaceType.PCI);
            smbus = SmbusInterfaceFactory.OpenInterface(type, stuck);
            stuck.Status = 0x08;
            Assert.StartsWith("Bus error!", Assert.Throws<Exception>(() => smbus.I2CRead(device, 0x40, 3)).Message);
            // Status 0x80 is expected to be reported as a hang during I2CRead.
            stuck.Status = 0x80;
            Assert.StartsWith("Controller is hanged!", Assert.Throws<Exception>(() => smbus.I2CRead(device, 0x40, 3)).Message);
            Assert.Equal(0, hif.ReadPciByte(0, 0x1F, 4, 0x40) & 0x04);
        }

        [Theory]
        [InlineData(SMBUS_INTERFACE_TYPE.IO_MAPPED)]
        [InlineData(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED)]
        public void StatusAndReset(SMBUS_INTERFACE_TYPE type)
        {
            IHostInterface hif = Hif();
            ISmbusInterface smbus = SmbusInterfaceFactory.OpenInterface(type, hif);

            // a quick command started by hand leaves its status for GetSmbusStatus
            hif.HTIOwriteByte(IoBase + 0x04, 0xA6);
            hif.HTIOwriteByte(IoBase + 0x02, 0x40);
            Assert.Equal(0, smbus.GetSmbusStatus());
            Assert.Equal(0x02, smbus.GetLatestStatus());
            Assert.Equal("Command succeed!", smbus.GetLatestStatusDescription());
            // HSTS reads 0 afterwards, so GetSmbusStatus cleared the 0x02 it reported; HSTS bits
            // clear when written with ones.
            Assert.Equal(0, hif.HTIOreadByte(IoBase));

            Assert.Equal("Controller is hanged!", smbus.GetSmbusStatusDescription(0x01));
            // Extra bits beside DONE still count as success (0x42), but 0x03 is expected to be
            // unknown.
            Assert.Equal("Command succeed!", smbus.GetSmbusStatusDescription(0x42));
            Assert.Equal("Device error!", smbus.GetSmbusStatusDescription(0x04));
            Assert.Equal("Bus error!", smbus.GetSmbusStatusDescription(0x08));
            Assert.Equal("Unknown error!", smbus.GetSmbusStatusDescription(0x03));

            // Sets AUXC E32B, so the check after SmbusReset shows that reset clears AUXC as well
            // as TSA.
            hif.HTIOwriteByte(IoBase + 0x0D, 0x02);
            smbus.SmbusReset();
            Assert.Equal(0, hif.HTIOreadByte(IoBase + 0x04));
            Assert.Equal(0, hif.HTIOreadByte(IoBase + 0x0D));
        }
    }
}
