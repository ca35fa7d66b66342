/*
 * Builds and initializes an SMBus interface over a given host interface. The typed overloads
 * create SmbusIO for IO_MAPPED or SmbusMemory for MEMORY_MAPPED, call SmbusInit with or without a
 * base address, and throw if it reports failure. The untyped overloads try one type and fall back
 * to the other, and when both fail they throw one exception carrying both messages. CloseInterface
 * hands the interface to SmbusUnInit.
 */
using System;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Services.Smbus
{
    public class SmbusInterfaceFactory
    {

        /// <summary>
        /// Rejects a host interface for which CheckIfNullOrNone is true before constructing
        /// anything. SmbusInit without an address lets the object find its own base; for SmbusIO
        /// that is the I/O BAR of the PCI SMBus function.
        /// </summary>
        public static ISmbusInterface OpenInterface(SMBUS_INTERFACE_TYPE type, IHostInterface hif)
        {
            ISmbusInterface temp = null;
            try 
            {
                if (HInterfaceFactory.CheckIfNullOrNone(hif)) throw new Exception("IHostInterface cannot be null!");
                switch(type)
                {
                    case SMBUS_INTERFACE_TYPE.IO_MAPPED:
                        temp = new SmbusIO(hif);
                        break;
                    case SMBUS_INTERFACE_TYPE.MEMORY_MAPPED:
                        temp = new SmbusMemory(hif);
                        break;
                    default:
                        //nothing to do
                        break;
                }

                if (!temp.SmbusInit()) throw new Exception("Failed to Init SMBUS Controller!");
                return temp;
            }
            catch (Exception ex)
            {                
                throw ex;
            }  
        }

        /// <summary>
        /// Same as the overload above, but hands smbBaseAddress to SmbusInit, so SmbusIO skips the
        /// PCI search and keeps only the low 32 bits of the address.
        /// </summary>
        public static ISmbusInterface OpenInterface(SMBUS_INTERFACE_TYPE type, IHostInterface hif, ulong smbBaseAddress)
        {
            ISmbusInterface temp = null;
            try
            {
                if (HInterfaceFactory.CheckIfNullOrNone(hif)) throw new Exception("IHostInterface cannot be null!");
                switch (type)
                {
                    case SMBUS_INTERFACE_TYPE.IO_MAPPED:
                        temp = new SmbusIO(hif);
                        break;
                    case SMBUS_INTERFACE_TYPE.MEMORY_MAPPED:
                        temp = new SmbusMemory(hif);
                        break;
                    default:
                        //nothing to do
                        break;
                }

                if (!temp.SmbusInit(smbBaseAddress)) throw new Exception("Failed to Init SMBUS Controller!");
                return temp;
            }
            catch (Exception ex)
            {
                throw ex;
            }  
        }

        /// <summary>
        /// Tries memory-mapped access first, and I/O access only if that throws, which includes
        /// SmbusInit returning false.
        /// </summary>
        public static ISmbusInterface OpenInterface(IHostInterface hif)
        {
            try
            {
                return OpenInterface(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED, hif);
            }
            catch (Exception ex1)
            {
                try
                {
                    return OpenInterface(SMBUS_INTERFACE_TYPE.IO_MAPPED, hif);
                }
                catch (Exception ex2)
                {
                    
                    // Both messages are combined, MMIO first, so neither failure is lost.
                    throw new Exception(string.Format("Failed to Init SMBUS Controller! Host interface:{0} . MMIO access error: {1} , IO access error:{2})", hif?.GetInterfaceName(), ex1.Message, ex2.Message));
                }
            }

        }

        /// <summary>
        /// Reverses the order used by OpenInterface(hif): with an explicit address, the I/O type is
        /// tried first and memory-mapped second, both with the same address. The combined message
        /// still lists the MMIO error first.
        /// </summary>
        public static ISmbusInterface OpenInterface(IHostInterface hif, ulong smbBaseAddress)
        {
            try
            {
                return OpenInterface(SMBUS_INTERFACE_TYPE.IO_MAPPED, hif, smbBaseAddress);
            }
            catch(Exception ex2)
            {
           
                try
                {
                    return OpenInterface(SMBUS_INTERFACE_TYPE.MEMORY_MAPPED, hif, smbBaseAddress);
                }
                catch (Exception ex1)
                {                    
                    throw new Exception(string.Format("Failed to Init SMBUS Controller! Host interface:{0} . MMIO access error: {1} , IO access error:{2})", hif?.GetInterfaceName(), ex1.Message, ex2.Message));
                }
            }
        }

        /// <summary>
        /// A null interface is ignored; otherwise SmbusUnInit runs, which for SmbusIO resets the
        /// controller registers.
        /// </summary>
        public static void CloseInterface(ISmbusInterface smbInterface)
        {
            if (smbInterface != null) smbInterface.SmbusUnInit();
            
        }
    }
}
