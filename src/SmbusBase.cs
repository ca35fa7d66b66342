/*
 * Locates the SMBus controller among PCI functions 4, 3 and 1 of device 0x1f on bus 0, reads its
 * I/O or memory BAR, and turns the controller's I2C enable bit on or off in PCI config space.
 * FindSmbusAddress picks the first of those functions whose class code is 0x0C05 and passes it to
 * GetIOBar or GetMemoryMappedBar, which walk the six BAR dwords starting at offset 0x10.
 * SetI2cEnable may close the shared hif, open a PCI or ROOTKIT interface for the config write, and
 * then reopen the original type, so hif can refer to a new object after it returns. SmbusIO
 * reaches the controller through this same hif field.
 */
using System;
using Intel.GALDETRO.Services.HostInterface;
using tutilities;

namespace Intel.GALDETRO.Services.Smbus
{
    public class SmbusBase
    {
        /// <summary>
        /// Host access shared with subclasses. SetI2cEnable can replace it with a newly opened
        /// interface, so a copy taken before that call may no longer be the one in use.
        /// </summary>
        protected IHostInterface hif;

        /// <summary>
        /// Bit 2 of the config byte at 0x40. SetI2cEnable sets or clears only this bit.
        /// </summary>
        private const byte SMB_HCFG_I2C_EN = (1 << 2);

        /// <summary>
        /// Leaves hif null. Every member below calls through hif, so it must be set before use.
        /// </summary>
        public SmbusBase()
        {

        }
        public SmbusBase(IHostInterface hostinterface)
        {
            hif = hostinterface;
            
        }
        /// <summary>
        /// Reads the dword at 0x20 first, and if its bit 0 (I/O space) is set, returns it with bit
        /// 0 cleared. Otherwise it walks the BAR dwords 0x10 through 0x24 and returns the first I/O
        /// BAR, throwing if there is none. A 64-bit memory BAR makes the loop skip its upper dword.
        /// For example, a BAR at 0x10 with low bits 0x4 bumps i to 1 and offset to 0x14, and the
        /// end-of-loop step moves offset to 0x18, so 0x14 is never read as a BAR.
        /// </summary>
        private ulong GetIOBar(byte bus, byte device, byte function)
        {
            ulong bar = hif.ReadPciDword(bus, device, function, 0x20);
                      
            if ((bar & 0x1) == 1)
            {
                return (bar & (0xFFFFFFFE));
            }
            else
            {
                
                uint offset = 0x10;

                for (uint i = 0; i < 6; i++)
                {
                    // Index 4 is offset 0x20, already read above, so it is skipped; the offset
                    // still advances past it.
                    if (i != 4)
                    {
                        bar = hif.ReadPciDword(bus, device, function, offset);

                        // Bit 0 clear with bits 2:1 equal to 10b marks a 64-bit memory BAR, whose
                        // next dword holds its upper half.
                        if (((bar & 1) == 0) && ((bar & 6) == 4))
                        {
                            i++;
                            offset += 4;
                        }
                        else if ((bar & 1) == 1)
                        {
                            return (bar & (0xFFFFFFFE));
                        }
                    }
                    offset += 4;
                }
                throw new Exception(string.Format("Cannot find SMBUS IO BAR [bdf:{0:x2},{1:x2},{2:x2}]", bus, device, function));
            }
        }
        /// <summary>
        /// Returns the first memory BAR among the six dwords from 0x10, with the low four flag bits
        /// masked off. A 64-bit BAR is joined with the following dword as its upper 32 bits; for
        /// example, low 0x80000004 and high 0x2 give 0x280000000. Zero dwords and I/O BARs are
        /// passed over, and the method throws if none qualifies.
        /// </summary>
        private ulong GetMemoryMappedBar(byte bus, byte device, byte function)
        {
            ulong barHigh;
            ulong barLow;
            uint offset = 0x10;
            for (uint i = 0; i < 6; i++)
            {
                barLow = hif.ReadPciDword(bus, device, function, offset);
                //64bit MMIO				
                if (((barLow & 0x01) == 0) && ((barLow & 0x6) == 0x4))
                {
                    offset += 4;
                    barHigh = hif.ReadPciDword(bus, device, function, offset);
                    return (((barHigh << 32) | barLow) & (0xFFFFFFFFFFFFFFF0));
                }
                else if ((barLow != 0) && ((barLow & 0x01) == 0))
                {//32bit MMIO
                    return (barLow & (0xFFFFFFFFFFFFFFF0));
                }
                offset += 4;
            }
            throw new Exception(string.Format("Cannot find SMBUS Memory BAR [bdf:{0:x2},{1:x2},{2:x2}]", bus, device, function));
        }
        /// <summary>
        /// Checks functions 4, 3 and 1 of bus 0 device 0x1f, in that order. It uses the first
        /// function whose dword at config offset 8 has 0x0C05 in its top 16 bits, which is the PCI
        /// base class and subclass for an SMBus controller. findIObar chooses between GetIOBar and
        /// GetMemoryMappedBar on that function, and the method throws when no function matches.
        /// </summary>
        protected ulong FindSmbusAddress(bool findIObar)
        {
            uint classRegister = hif.ReadPciDword(0, 0x1f, 0x4, 0x8);
            uint classCode = ((classRegister >> 16) & 0x0000FFFF);
            ulong bar;
            if (classCode == 0x0C05)
            {
                if (findIObar)
                {
                    bar = GetIOBar(0, 0x1f, 0x4);
                }
                else
                {
                    bar = GetMemoryMappedBar(0, 0x1f, 0x4);
                }
            }
            else
            {
                classRegister = hif.ReadPciDword(0, 0x1f, 0x3,0x8);
                classCode = ((classRegister >> 16) & 0x0000FFFF);
                if (classCode == 0x0C05)
                {
                    if (findIObar)
                    {
                        bar = GetIOBar(0, 0x1f, 0x3);
                    }
                    else
                    {
                        bar = GetMemoryMappedBar(0, 0x1f, 0x3);
                    }
                }
                else
                {
                    classRegister = hif.ReadPciDword(0, 0x1f, 0x1, 0x8);
                    classCode = ((classRegister >> 16) & 0x0000FFFF);
                    if (classCode == 0x0C05)
                    {
                        if (findIObar)
                        {
                            bar = GetIOBar(0, 0x1f, 0x1);
                        }
                        else
                        {
                            bar = GetMemoryMappedBar(0, 0x1f, 0x1);
                        }
                    }
                    else
                    {
                        throw new Exception("Cannot find SMBUS controller device [bdf:0,1f,4, bdf:0,1f,3 and bdf:0,1f,1]");
                    }
                }
            }

            return bar;
        }

        /// <summary>
        /// Turns the I2C enable bit on or off with a read-modify-write of config byte 0x40, keeping
        /// the other bits. For example, 0x01 becomes 0x05 when enabling, and 0x05 becomes 0x01 when
        /// disabling. The target function comes from GetSmbusBusDeviceFunctionPatameters, with
        /// bdf[0], bdf[1] and bdf[2] passed as bus, device and function.
        /// </summary>
        protected void SetI2cEnable(bool I2CenableSetBit)
        {
            HostInterfaceType originalType = hif.GetInterfaceType();
            // Config writes here go through a PCI or ROOTKIT interface. Any other type is closed
            // and replaced before the write.
            if (hif.GetInterfaceType() != HostInterfaceType.PCI && hif.GetInterfaceType() != HostInterfaceType.ROOTKIT )
            {
                // read Bus:device:function, i2c enable bit in bdf info.
                HInterfaceFactory.CloseInterface(hif);
                try
                {
                    hif = HInterfaceFactory.OpenInterface(HostInterfaceType.PCI, HostInterfaceType.ROOTKIT);

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            byte[] bdf = SytemINIoperations.GetSmbusBusDeviceFunctionPatameters();
            //
            byte hostConfig = hif.ReadPciByte(bdf[0], bdf[1], bdf[2], 0x40);
 
            //Physically Enable or Disable I2C
            if (I2CenableSetBit)
            {
                hif.WritePciByte(bdf[0], bdf[1], bdf[2], 0x40, (byte)(hostConfig|SMB_HCFG_I2C_EN)); //I2C ENABLE   
            }
            else
            {
                this.hif.WritePciByte(bdf[0], bdf[1], bdf[2], 0x40, (byte)(hostConfig & ~SMB_HCFG_I2C_EN));//I2C DISABLE
            }
          
            // Retore Hostinterface
            if (originalType != hif.GetInterfaceType())
            {
                HInterfaceFactory.CloseInterface(hif);
                try
                {
                    hif = HInterfaceFactory.OpenInterface(originalType);

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
