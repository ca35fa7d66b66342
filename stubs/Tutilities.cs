// Stand-in for the tutilities utility library: bit-field arithmetic and the system INI
// (System.ini next to the assemblies, read with ini-parser-netstandard).
using System;
using System.Collections.Generic;
using System.IO;
using IniParser;
using IniParser.Model;

namespace tutilities
{
    /// <summary>
    /// Bit fields of 32-bit registers; startBit and endBit are inclusive.
    /// </summary>
    public static class BitsOperations
    {
        public static bool IsBitInHightLevel(uint value, int bit)
        {
            return ((value >> bit) & 1) == 1;
        }

        /// <summary>
        /// Puts the low bits of value into the field and keeps the other bits of register.
        /// </summary>
        public static uint SetRegisterSubValue(uint register, uint value, int startBit, int endBit)
        {
            uint mask = FieldMask(startBit, endBit);
            return (register & ~(mask << startBit)) | ((value & mask) << startBit);
        }

        public static uint GetRegisterSubValue(uint register, int startBit, int endBit)
        {
            return (register >> startBit) & FieldMask(startBit, endBit);
        }

        private static uint FieldMask(int startBit, int endBit)
        {
            return (uint)((1UL << (endBit - startBit + 1)) - 1);
        }
    }

    /// <summary>
    /// A PCI function's location, each part in hex.
    /// </summary>
    public class BusDeviceFunction
    {
        public string Bus { get; set; }
        public string Device { get; set; }
        public string Function { get; set; }
    }

    /// <summary>
    /// Reads the system INI: a section for each PCI function (Bus, Device, Function, VendorID,
    /// DeviceID, all hex) and an SMBUS section whose Controller names the PCH SMBus function's section.
    /// </summary>
    public static class SytemINIoperations
    {
        private static IniData ReadSystemIni()
        {
            return new FileIniDataParser().ReadFile(Path.Combine(AppContext.BaseDirectory, "System.ini"));
        }

        /// <summary>
        /// The functions with these IDs, in file order. IDs are compared as hex numbers.
        /// </summary>
        public static List<BusDeviceFunction> GetBusDeviceFunctionList(string deviceId, string vendorId)
        {
            List<BusDeviceFunction> functions = new List<BusDeviceFunction>();
            foreach (SectionData section in ReadSystemIni().Sections)
            {
                KeyDataCollection keys = section.Keys;
                if (keys.ContainsKey("DeviceID") && keys.ContainsKey("VendorID")
                    && Convert.ToUInt32(keys["DeviceID"], 16) == Convert.ToUInt32(deviceId, 16)
                    && Convert.ToUInt32(keys["VendorID"], 16) == Convert.ToUInt32(vendorId, 16))
                {
                    functions.Add(new BusDeviceFunction { Bus = keys["Bus"], Device = keys["Device"], Function = keys["Function"] });
                }
            }
            return functions;
        }

        /// <summary>
        /// Bus, device and function of the PCH SMBus controller.
        /// </summary>
        public static byte[] GetSmbusBusDeviceFunctionPatameters()
        {
            IniData ini = ReadSystemIni();
            KeyDataCollection controller = ini[ini["SMBUS"]["Controller"]];
            return new byte[] { Convert.ToByte(controller["Bus"], 16), Convert.ToByte(controller["Device"], 16), Convert.ToByte(controller["Function"], 16) };
        }
    }
}
