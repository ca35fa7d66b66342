/*
 * Drives one of two SMBus controllers on a CPU through PCI configuration reads and writes made by
 * a host interface. A constructor picks or checks that interface and finds the configuration base,
 * SMBusInit must then run to choose the controller's register offsets and bus, device and
 * function, and only after that do ReadSmb and WriteSmb target the right registers. Each transfer
 * writes the control register, builds a command register value and triggers it, polling the status
 * register through CheckBusy and, for reads, WaitForData. The cached register fields are scratch
 * values that every call overwrites.
 */
using System;
using System.Threading;



namespace Intel.GALDETRO.Services.Smbus  
{
    

    public class UncoreSmbus 
    {
        protected Intel.GALDETRO.Services.HostInterface.IHostInterface hif;
        /// <summary>
        /// Fallback bus and device, used until SMBusInit replaces them with values from the device
        /// lookup list.
        /// </summary>
        uint bus = 127;
        uint device = 15;
        uint function;
        /// <summary>
        /// Written into the SMB_DTI field of the control register before every read and write; the
        /// default is 10.
        /// </summary>
        uint smbDti = 10;
        /// <summary>
        /// All offsets stay zero until SMBusInit sets them, so ReadSmb or WriteSmb called earlier
        /// would address offset zero.
        /// </summary>
        uint smbCmdRegOffset;
        uint smbStatRegOffset;
        uint smbCntlRegOffset;
        uint mhMainCntlOffset;
        uint mcMtrOffset;
        /// <summary>
        /// Last values read or built for each register; CheckBusy and WaitForData leave the latest
        /// status in smbStatReg.
        /// </summary>
        uint smbCmdReg;
        uint smbStatReg;
        uint smbCntlReg;
        uint mhMainCntl;
        uint mcMtr;

        /// <summary>
        /// Passed as the first argument of every PCI access below; kept when FindCfgBar cannot read
        /// the real value.
        /// </summary>
        uint pciexbar = 0xC0000000;

        /// <summary>
        /// Hex strings matched by SMBusInit; the second device ID is tried only when the first
        /// gives too few entries, and has no setter.
        /// </summary>
        string controllerDeviceID = "3CA8";
        string controllerIvtDeviceID = "EA8";
        string controllerVendorID = "8086";

        public enum SmbusWordAccess
        {
            Enable = 1,
            Disable = 0
        }
        /// <summary>
        /// Copied into SMB_WORD_ACCESS of both read and write commands; in ReadSmb it also decides
        /// whether the whole RDATA field or only its low byte is returned.
        /// </summary>
        SmbusWordAccess _smbusWordAccess = SmbusWordAccess.Disable;
        public SmbusWordAccess WordAccess
        {
            set { this._smbusWordAccess = value; }
        }

        public enum SmbusPntrSelect
        {
            Enable = 1,
            Disable = 0
        }
        /// <summary>
        /// Affects reads only; WriteSmb always clears SMB_PNTR_SEL.
        /// </summary>
        SmbusPntrSelect _smbusPntrSelect = SmbusPntrSelect.Disable;
        public SmbusPntrSelect PntrSelect
        {
            set { this._smbusPntrSelect = value; }
        }

        
        public enum SmbusWrPntr
        {
            Enable = 1,
            Disable = 0
        }
        /// <summary>
        /// Affects writes only; ReadSmb always clears SMB_WRT_PNTR.
        /// </summary>
        SmbusWrPntr _smbusWrPntr = SmbusWrPntr.Disable;
        public SmbusWrPntr WrPntr
        {
            set { this._smbusWrPntr = value; }
        }

        public uint SMB_DTI
        {
            set { this.smbDti = value; }
        }
        public string CONTROLLER_DEVICE_ID
        {
            set { this.controllerDeviceID = value; }
        }
        public string CONTROLLER_VENDOR_ID
        {
            set { this.controllerVendorID = value; }
        }

        /// <summary>
        /// Asks the factory for an XDP or CLI interface, then reads the configuration base; any
        /// exception reaches the caller.
        /// </summary>
        public UncoreSmbus()
        {
            try
            {
                this.hif = HostInterface.HInterfaceFactory.OpenInterface(new HostInterface.HostInterfaceType[] { HostInterface.HostInterfaceType.XDP, HostInterface.HostInterfaceType.CLI });
                FindCfgBar();
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The interface type is checked before FindCfgBar, so no PCI read goes through an
        /// interface of another type.
        /// </summary>
        public UncoreSmbus(Intel.GALDETRO.Services.HostInterface.IHostInterface hif)
        {
            this.hif = hif;
            if (hif.GetInterfaceType() != HostInterface.HostInterfaceType.CLI && hif.GetInterfaceType() != HostInterface.HostInterfaceType.XDP)
            {
                throw new Exception("Host interface must be CLI or XDP!");
            }
            FindCfgBar();
        }

        /// <summary>
        /// Reads the dword at bus 0, device 5, function 0, offset 0x84 and clears its low four
        /// bits, e.g. 0xC0000001 becomes 0xC0000000; any exception leaves the default 0xC0000000
        /// instead.
        /// </summary>
        public void FindCfgBar()
        {
            try
            {
                this.pciexbar = (hif.ReadPciDword(0, 5, 0, 0x84)) & 0xFFFFFFF0;
            }
            catch (Exception)
            {
                this.pciexbar = 0xC0000000;
            }
        }

        
        
        /// <summary>
        /// Must run before ReadSmb, WriteSmb or the WA methods, since it sets the offsets and the
        /// bus, device and function they all use. Controller 0 or 1 picks the register offsets; any
        /// other number throws before any hardware access.
        /// </summary>
        public void SMBusInit(int cpuNumber,int controllerNumber)
        {
            mhMainCntlOffset = 0x104;
            mcMtrOffset = 0x07C;

            switch (controllerNumber)
            {
                case 0:
                    smbCmdRegOffset=0x184;
                    smbCntlRegOffset=0x188;
                    smbStatRegOffset = 0x180;

                    break;
                case 1:
                    smbCmdRegOffset=0x194;
                    smbCntlRegOffset=0x198;
                    smbStatRegOffset = 0x190;

                    break;
                default:
                    throw new Exception("Controller number must be 0 or 1!");
                
            }


            //
            // find controller B:D:F based on CPU#
            //
            
            System.Collections.Generic.List<tutilities.BusDeviceFunction> BDFlist;

            // cpuNumber indexes the list in the order it is returned: with two entries, CPU 0 and
            // 1 resolve here and CPU 2 forces the second lookup, which throws if it too is short.
            BDFlist = tutilities.SytemINIoperations.GetBusDeviceFunctionList(controllerDeviceID, controllerVendorID);
            if (cpuNumber > (BDFlist.Count - 1))
            {
                BDFlist = tutilities.SytemINIoperations.GetBusDeviceFunctionList(controllerIvtDeviceID, controllerVendorID);

                if (cpuNumber > (BDFlist.Count - 1))
                {
                    throw new Exception(string.Format("Can not find controller {0}{1} , CPU# {2}!",controllerDeviceID,controllerIvtDeviceID,cpuNumber));
                }
            }
            
            // The list holds hex strings, so "7F" parses to 127.
            bus = UInt32.Parse(BDFlist[cpuNumber].Bus, System.Globalization.NumberStyles.HexNumber);
            device = UInt32.Parse(BDFlist[cpuNumber].Device, System.Globalization.NumberStyles.HexNumber);
            function = UInt32.Parse(BDFlist[cpuNumber].Function, System.Globalization.NumberStyles.HexNumber);

            
            
            smbStatReg = hif.ReadPciDword(pciexbar, bus, device, function, smbStatRegOffset);

            // A controller found busy at init gets a soft reset; an idle one skips straight to the
            // polling change.
            if (tutilities.BitsOperations.IsBitInHightLevel(smbStatReg, SMB_STAT_REG_BITS.SMB_BUSY.startBit))
            {

                smbCntlReg = hif.ReadPciDword(pciexbar, bus, device, function, smbCntlRegOffset);
                // Clears CKOVRD and sets SOFT_RST in a single write, holds that for 35 ms, then
                // sets CKOVRD and clears SOFT_RST. The second write reuses smbCntlReg, so the
                // control register's other bits are those read before the reset.
                smbCntlReg = tutilities.BitsOperations.SetRegisterSubValue(smbCntlReg, 0, SMB_CNTL_BITS.SMB_CKOVRD.startBit, SMB_CNTL_BITS.SMB_CKOVRD.endBit);

                smbCntlReg = tutilities.BitsOperations.SetRegisterSubValue(smbCntlReg, 1, SMB_CNTL_BITS.SMB_SOFT_RST.startBit, SMB_CNTL_BITS.SMB_SOFT_RST.endBit);
                hif.WritePciDword(pciexbar, bus, device, function, smbCntlRegOffset, smbCntlReg);
                Thread.Sleep(35);

                smbCntlReg = tutilities.BitsOperations.SetRegisterSubValue(smbCntlReg, 1, SMB_CNTL_BITS.SMB_CKOVRD.startBit, SMB_CNTL_BITS.SMB_CKOVRD.endBit);

                smbCntlReg = tutilities.BitsOperations.SetRegisterSubValue(smbCntlReg, 0, SMB_CNTL_BITS.SMB_SOFT_RST.startBit, SMB_CNTL_BITS.SMB_SOFT_RST.endBit);
                hif.WritePciDword(pciexbar, bus, device, function, smbCntlRegOffset, smbCntlReg);



            }

            //disable SMB_CNTL.SMB_TSOD_POLL_EN after reset SMBus

            smbCntlReg = hif.ReadPciDword(pciexbar, bus, device, function, smbCntlRegOffset);

            // Done after every init, reset or not; the register is read again first so that only
            // SMB_TSOD_POLL_EN changes.
            smbCntlReg = tutilities.BitsOperations.SetRegisterSubValue(smbCntlReg, 0, SMB_CNTL_BITS.SMB_TSOD_POLL_EN.startBit, SMB_CNTL_BITS.SMB_TSOD_POLL_EN.endBit);

            hif.WritePciDword(pciexbar, bus, device, function, smbCntlRegOffset, smbCntlReg);
        }

        /// <summary>
        /// Returns the read data, or throws when the status shows no data or a bus error.
        /// </summary>
        public uint ReadSmb(byte devAddr, byte offset)
        {
            uint returnvalue = UInt32.MaxValue;
            try
            {


                // Keeps only bits 3..1 of the 8-bit address for the SA field: 0xA6 gives 0x06
                // shifted to 3, and 0xB6 gives the same 3.
                devAddr = (byte)((devAddr & 0x0E) >> 1);

                // Rewriting DTI on each transfer makes a new SMB_DTI value take effect on the next
                // read.
                smbCntlReg = hif.ReadPciDword(pciexbar, bus, device, function, smbCntlRegOffset);

                smbCntlReg = tutilities.BitsOperations.SetRegisterSubValue(smbCntlReg, this.smbDti, SMB_CNTL_BITS.SMB_DTI.startBit, SMB_CNTL_BITS.SMB_DTI.endBit);
                hif.WritePciDword(pciexbar, bus, device, function, smbCntlRegOffset, smbCntlReg);

                // Built from zero so no field of an earlier command is carried over.
                smbCmdReg = 0;
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, offset, SMB_CMD_BITS.SMB_BA.startBit, SMB_CMD_BITS.SMB_BA.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, devAddr, SMB_CMD_BITS.SMB_SA.startBit, SMB_CMD_BITS.SMB_SA.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, 0x0, SMB_CMD_BITS.SMB_WRT_CMD.startBit, SMB_CMD_BITS.SMB_WRT_CMD.endBit);//SMB_WRT_CMD =0 read
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, 0x0, SMB_CMD_BITS.SMB_WRT_PNTR.startBit, SMB_CMD_BITS.SMB_WRT_PNTR.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, (uint)this._smbusWordAccess, SMB_CMD_BITS.SMB_WORD_ACCESS.startBit, SMB_CMD_BITS.SMB_WORD_ACCESS.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, (uint)this._smbusPntrSelect, SMB_CMD_BITS.SMB_PNTR_SEL.startBit, SMB_CMD_BITS.SMB_PNTR_SEL.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, 0x1, SMB_CMD_BITS.SMB_CMD_TRIGGER.startBit, SMB_CMD_BITS.SMB_CMD_TRIGGER.endBit);//SMB_CMD_TRIGGER =1 trigger

                // The first wait keeps a still-running command, such as one left by WriteSmb, from
                // being overwritten; the second waits for this read to finish.
                CheckBusy();

                hif.WritePciDword(pciexbar, bus, device, function, smbCmdRegOffset, smbCmdReg);

                CheckBusy();

                // Waits until either RDO or SBE is set; a controller that sets neither within 1001
                // reads fails the read below.
                smbStatReg = WaitForData();



                // Success needs RDO set and SBE clear; RDO with SBE both set is treated as a
                // failure.
                if (tutilities.BitsOperations.IsBitInHightLevel(smbStatReg, SMB_STAT_REG_BITS.SMB_RDO.startBit) && (!tutilities.BitsOperations.IsBitInHightLevel(smbStatReg, SMB_STAT_REG_BITS.SMB_SBE.startBit)))
                {
                    if (this._smbusWordAccess == SmbusWordAccess.Enable)
                    {
                        returnvalue = tutilities.BitsOperations.GetRegisterSubValue(smbStatReg, SMB_STAT_REG_BITS.SMB_RDATA.startBit, SMB_STAT_REG_BITS.SMB_RDATA.endBit);
                    }
                    else
                    {
                        // Without word access only the low byte of RDATA is returned, e.g. a field
                        // of 0x12AB yields 0xAB.
                        returnvalue = (tutilities.BitsOperations.GetRegisterSubValue(smbStatReg, SMB_STAT_REG_BITS.SMB_RDATA.startBit, SMB_STAT_REG_BITS.SMB_RDATA.endBit)) & (0xFF);
                    }
                }
                else
                {
                    // devAddr here is the reduced value, so a call with 0xA6 reports device 03.
                    throw new Exception(string.Format("Can not read data from device {0:x2},offset {1:x2}", devAddr, offset));
                    
                }

                return returnvalue;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// Returns once the command is triggered, without waiting for completion or checking the
        /// status; the next read or write finds out through its own CheckBusy.
        /// </summary>
        public void WriteSmb(byte devAddr, byte offset, ushort data)
        {

            try
            {

                smbCntlReg = hif.ReadPciDword(pciexbar, bus, device, function, smbCntlRegOffset);

                smbCntlReg = tutilities.BitsOperations.SetRegisterSubValue(smbCntlReg, smbDti, SMB_CNTL_BITS.SMB_DTI.startBit, SMB_CNTL_BITS.SMB_DTI.endBit);

                hif.WritePciDword(pciexbar, bus, device, function, smbCntlRegOffset, smbCntlReg);








                smbCmdReg = 0;
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, offset, SMB_CMD_BITS.SMB_BA.startBit, SMB_CMD_BITS.SMB_BA.endBit);
                // As in ReadSmb, the 8-bit address is reduced to the SA field's bits 3..1.
                devAddr = (byte)((devAddr & 0x0E) >> 1);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, devAddr, SMB_CMD_BITS.SMB_SA.startBit, SMB_CMD_BITS.SMB_SA.endBit);
                // data goes into SMB_WDATA unchanged whether word access is on or off.
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, data, SMB_CMD_BITS.SMB_WDATA.startBit, SMB_CMD_BITS.SMB_WDATA.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, 0x1, SMB_CMD_BITS.SMB_WRT_CMD.startBit, SMB_CMD_BITS.SMB_WRT_CMD.endBit);//SMB_WRT_CMD =1 write
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, (uint)this._smbusWordAccess, SMB_CMD_BITS.SMB_WORD_ACCESS.startBit, SMB_CMD_BITS.SMB_WORD_ACCESS.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, (uint)this._smbusWrPntr, SMB_CMD_BITS.SMB_WRT_PNTR.startBit, SMB_CMD_BITS.SMB_WRT_PNTR.endBit);
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, 0x1, SMB_CMD_BITS.SMB_CMD_TRIGGER.startBit, SMB_CMD_BITS.SMB_CMD_TRIGGER.endBit);//SMB_CMD_TRIGGER =1 trigger
                smbCmdReg = tutilities.BitsOperations.SetRegisterSubValue(smbCmdReg, 0x0, SMB_CMD_BITS.SMB_PNTR_SEL.startBit, SMB_CMD_BITS.SMB_PNTR_SEL.endBit);

                CheckBusy();

                hif.WritePciDword(pciexbar, bus, device, function, smbCmdRegOffset, smbCmdReg);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the status up to 1001 times and returns it at the first read with SMB_BUSY clear,
        /// else throws. Callers ignore the return value; smbStatReg also holds it.
        /// </summary>
        uint CheckBusy()
        {

            int count = 0;
            int max_count = 1000;


            try
            {
                do
                {
                    smbStatReg = hif.ReadPciDword(pciexbar, bus, device, function, smbStatRegOffset);
                    if (!tutilities.BitsOperations.IsBitInHightLevel(smbStatReg, SMB_STAT_REG_BITS.SMB_BUSY.startBit))
                    {
                        return smbStatReg;
                    }


                } while (count++ < max_count);

                throw new Exception("SMBUS is not ready!");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }




        /// <summary>
        /// Returns the last status read even after the limit is reached, leaving the decision to
        /// the caller.
        /// </summary>
        uint WaitForData()
        {

            try
            {
                // bounded as in CheckBusy
                int count = 0;
                int max_count = 1000;
                smbStatReg = hif.ReadPciDword(pciexbar, bus, device, function, smbStatRegOffset);//READ_PCI_DWORD
                while ((!tutilities.BitsOperations.IsBitInHightLevel(smbStatReg, SMB_STAT_REG_BITS.SMB_RDO.startBit)) && (!tutilities.BitsOperations.IsBitInHightLevel(smbStatReg, SMB_STAT_REG_BITS.SMB_SBE.startBit)) && (count++ < max_count))
                {
                    smbStatReg = hif.ReadPciDword(pciexbar, bus, device, function, smbStatRegOffset);

                }
                return smbStatReg;

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Clears bits 7..0 at mhMainCntlOffset, sets bit 8 at mcMtrOffset, then sets bit 15 at
        /// mhMainCntlOffset, re-reading each register before its write. It uses the controller's
        /// bus, device and function, so SMBusInit has to run first.
        /// </summary>
        void DoSMBusWA()
        {
            //disable ME region
            try
            {
                mhMainCntl = hif.ReadPciDword(pciexbar, bus, device, function, mhMainCntlOffset);
                mhMainCntl = tutilities.BitsOperations.SetRegisterSubValue(mhMainCntl, 0, 0, 7);
                hif.WritePciDword(pciexbar, bus, device, function, mhMainCntlOffset, mhMainCntl);

            //clear MCMTR.DID bit
                mcMtr = hif.ReadPciDword(pciexbar, bus, device, function, mcMtrOffset);
                // Sets bit 8 to 1; UnDoSMBusWA sets it back to 0.
                mcMtr = tutilities.BitsOperations.SetRegisterSubValue(mcMtr, 0x1, 8, 8);
                hif.WritePciDword(pciexbar, bus, device, function, mcMtrOffset, mcMtr);

            //enable ME region
                mhMainCntl = hif.ReadPciDword(pciexbar, bus, device, function, mhMainCntlOffset);
                mhMainCntl = tutilities.BitsOperations.SetRegisterSubValue(mhMainCntl, 0x1, 15, 15);
                hif.WritePciDword(pciexbar, bus, device, function, mhMainCntlOffset, mhMainCntl);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reverses DoSMBusWA: clears bit 15, writes 0x1F into bits 7..0, then clears bit 8 at
        /// mcMtrOffset. Bits 7..0 get the fixed value 0x1F, not the value they held before
        /// DoSMBusWA.
        /// </summary>
        void UnDoSMBusWA()
        {
            //WA for pcode access PCIE EP device after a SMBus access

            //disable ME region
            try
            {
                mhMainCntl = hif.ReadPciDword(pciexbar, bus, device, function, mhMainCntlOffset);
                mhMainCntl = tutilities.BitsOperations.SetRegisterSubValue(mhMainCntl, 0x0, 15, 15);
                hif.WritePciDword(pciexbar, bus, device, function, mhMainCntlOffset, mhMainCntl);

                //enable ME region
                mhMainCntl = hif.ReadPciDword(pciexbar, bus, device, function, mhMainCntlOffset);
                mhMainCntl = tutilities.BitsOperations.SetRegisterSubValue(mhMainCntl, 0x1f, 0, 7);
                hif.WritePciDword(pciexbar, bus, device, function, mhMainCntlOffset, mhMainCntl);

                //clear MCMTR.DID bit
                mcMtr = hif.ReadPciDword(pciexbar, bus, device, function, mcMtrOffset);
                mcMtr = tutilities.BitsOperations.SetRegisterSubValue(mcMtr, 0x0, 8, 8);
                hif.WritePciDword(pciexbar, bus, device, function, mcMtrOffset, mcMtr);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

}
