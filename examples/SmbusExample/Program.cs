using System;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;

namespace SmbusExample
{
    /// <summary>
    /// Writes and reads back a byte and a block through the PCH SMBus, then a byte through the
    /// memory controller's SMBus, on the simulated machine in stubs/.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            IHostInterface hif = HInterfaceFactory.OpenInterface(HostInterfaceType.PCI);
            ISmbusInterface smbus = SmbusInterfaceFactory.OpenInterface(hif);
            Console.WriteLine("PCH SMBus opened through {0} on {1}", smbus.GetType().Name, hif.GetInterfaceName());

            smbus.ByteDataW(0xA0, 0x10, 0x5A);
            Console.WriteLine("byte at 0xA0:10 = 0x{0:X2}", smbus.ByteDataR(0xA0, 0x10));

            smbus.BlockWrite(0xA0, 0x20, 0x11, 0x22, 0x33);
            Console.WriteLine("block at 0xA0:20 = {0}", BitConverter.ToString(smbus.BlockRead(0xA0, 0x20)));

            SmbusInterfaceFactory.CloseInterface(smbus);
            HInterfaceFactory.CloseInterface(hif);

            UncoreSmbus uncore = new UncoreSmbus();
            uncore.SMBusInit(0, 0);
            uncore.WriteSmb(0xA4, 0x30, 0x6C);
            Console.WriteLine("uncore byte at 0xA4:30 = 0x{0:X2}", uncore.ReadSmb(0xA4, 0x30));
        }
    }
}
