using System;
using System.Threading;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Services.Smbus
{
    /// <summary>
    /// Driver that reaches the controller through 32-bit reads and writes at smbaseAddress. Each
    /// dword covers four byte registers, so HSTS is bits 0-7 of offset 0, HCTL is bits 16-23 and
    /// HCMD is bits 24-31. Likewise TSA, HD0, HD1 and HBD are bits 0-7, 8-15, 16-23 and 24-31 of
    /// offset 4.
    /// </summary>
    public class SmbusMemory : SmbusBase,ISmbusInterface
    {
        #region GLOBAL CONSTANTS

        #region SMbus registers

        /// <summary>
        /// The byte offsets below explain the shifts used later. Offset 0x05 (HD0) is bits 8-15 of
        /// the dword at 0x04, and 0x0D (AUXC) is bits 8-15 of the dword at 0x0C.
        /// </summary>
        private const byte SMB_HSTS_IUS = 0x40;
        private const byte SMB_OFF_HSTS = 0x00;
        private const byte SMB_HSTS_CLEARALL = 0xFF;
        private const byte SMB_OFF_HCTL = 0x02;
        private const byte SMB_OFF_HCMD = 0x03;
        private const byte SMB_OFF_TSA = 0x04;
        private const byte SMB_OFF_HD0 = 0x05;
        private const byte SMB_OFF_HD1 = 0x06;
        private const byte SMB_OFF_PEC = 0x08;
        private const byte SMB_OFF_RSA = 0x09;
        private const byte SMB_OFF_SD_L = 0x0A;
        private const byte SMB_OFF_AUXS = 0x0C;
        private const byte SMB_OFF_AUXC = 0x0D;
        #endregion

        #region command register bits

        private const byte SMB_HCTL_CMD_BLOCK = 0x14;
        private const byte SMB_HCTL_CMD_BYTE = 0x18;
        private const byte SMB_HCTL_CMD_PROCESS = 0x10;
        private const byte SMB_AUXC_E32B = 0x02;
        private const byte SMB_HCTL_START = 0x40;
        private const byte SMB_OFF_HBD = 0x07;
        private const byte SMB_HSTS_USE = 0x40;
        private const byte SMB_HCTL_LAST_BYTE = 0x20;
        private const byte SMB_HCTL_CMD_QUICK = 0x00;

        #endregion

        #region global masks

        /// <summary>
        /// Evaluates to 0xBF, which sets every status bit except 0x40. Because it is written as a
        /// whole dword at offset 0, the HCTL and HCMD bytes are written as zero at the same time.
        /// </summary>
        private const byte bClearSticky = (unchecked((byte)(~SMB_HSTS_USE)));
        /// <summary>
        /// Equals SMB_HCTL_CMD_BLOCK | 0x08 (0x14 | 0x08).
        /// </summary>
        private const byte SMB_HCTL_CMD_BLOCK_PROC = 0x1C;
        /// <summary>
        /// Matches the value GetSmbusStatus returns for a bus error, which is the only result the
        /// transfer loops retry on.
        /// </summary>
        private const byte ERR_BUS_ERROR = 0x08;

        #endregion

        #region PCI register bits

        private const byte SMB_HCFG_OFF = 0x40;
        private const byte SMB_HCFG_I2C_EN = (0x04);
        private const byte SMB_HCTL_CMD_I2C_READ = (SMB_HCTL_CMD_BYTE);

        #endregion
        #endregion

        /// <summary>
        /// Upper bound on attempts in every transfer loop. After that many bus errors in a row the
        /// transfer throws "Bus error time out!".
        /// </summary>
        const int BUS_ERROR_MAX_RETRY = 20;
        private UInt64 smbaseAddress;
        private bool initDone;
        private byte latestStatus;
        private byte busErrorStatus;
        private string statusDescription;
        /// <summary>
        /// Shared loop counter for the transfer methods. It is a field rather than a local, so it
        /// still holds its last value after the loop when the method checks for exhaustion.
        /// </summary>
        private UInt32 attempt;
        private byte deviceAddress;

        #region constructors and public methods

        /// <summary>
        /// This constructor leaves initDone false until SmbusInit sets it.
        /// </summary>
        public SmbusMemory()
        {

        }

        /// <summary>
        /// initDone starts true here; SmbusInit sets it again from each check of the controller.
        /// </summary>
        public SmbusMemory(IHostInterface hif)
            : base(hif)
        {
            this.initDone = true;
        }

        /// <summary>
        /// performs smbus initialization
        /// </summary>
        /// <returns>initialization status</returns>
        public bool SmbusInit()
        {
            // Looks up the base address and then runs the same busy check and reset as the
            // overload that takes an address.
            smbaseAddress = FindSmbusAddress(false);

            return SmbusInit(smbaseAddress);

        }

        /// <summary>
        /// Stores the base address, then checks whether the controller is idle. If it is not, one
        /// reset is tried. A controller that is still busy after the reset marks the driver as not
        /// initialized.
        /// </summary>
        public bool SmbusInit(UInt64 controllerBaseAddress)
        {
            smbaseAddress = controllerBaseAddress;
            initDone = true;

            UInt32 busy = SMBfree();
            if (busy != 0)
            {
                SmbusReset();
                busy = SMBfree();
                if (busy != 0)
                {
                    initDone = false;
                }
            }

            return initDone;
        }

        /// <summary>
        /// Method to uninitialize SMBus DeviceDriver. Currently it 
        /// calls reset and should be called before exiting from the 
        /// application
        /// </summary>
        public void SmbusUnInit()
        {
            SmbusReset();
        }

        /// <summary>
        /// return if the SMBUS is free
        /// </summary>
        /// <returns>
        /// value of the  status register, which is inits of  
        /// HSTS_FAILED_TRANSACTION, HSTS_BUS_ERROR, HSTS_DEVICE_ERROR, HSTS_INT
        /// masked
        /// </returns>
        private UInt32 SMBfree()
        {
            // Returns 0 when the HSTS byte reads as zero and 1 otherwise. An all-ones dword is
            // treated as a failed read and throws instead.
            UInt32 status_value = 0;

            status_value = hif.HTreadUint( smbaseAddress);

            if (status_value == 0xFFFFFFFF)
            {

                // this could mean that reading from SMBUS controller resulted
                // in some error
                throw new Exception("Status register read from SMBUS controller canot be 0xff");

            }

            // Example: a read of 0x00440000 has a zero low byte, so 0x004400FF is written back.
            // This keeps the upper three bytes and writes 0xFF into HSTS.
            if ((status_value & 0xFF) == 0)
            {
                // clear possible old status and return free state
                hif.HTwriteUint(smbaseAddress, status_value & 0xFFFFFF00 | SMB_HSTS_CLEARALL);

                return 0; // non busy state
            }

            return 1; // busy status
        }

        /// <summary>
        /// Order matters. Status is cleared first, and TSA/HD0/HD1/HBD are zeroed. Two status reads
        /// follow, then selected bytes of the 0x08 and 0x0C dwords are cleared, and status is
        /// cleared once more at the end.
        /// </summary>
        public void SmbusReset()
        {
            UInt32 tmp_value = 0;

            // perform soft reset
            hif.HTwriteUint(smbaseAddress, SMB_HSTS_CLEARALL);
            // Zeroes all four bytes at offset 4: address, both data bytes and the block data byte.
            hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, 0x0);

            // flush old status
            hif.HTreadUint(smbaseAddress);

            // let status to come in
            hif.HTreadUint(smbaseAddress);

            // reset sticky bits
            tmp_value = hif.HTreadUint(smbaseAddress + SMB_OFF_PEC);
            // The mask 0xFF00FF00 clears bytes 0x08 (PEC) and 0x0A (SD_L) and keeps bytes 0x09 and
            // 0x0B.
            hif.HTwriteUint(smbaseAddress + SMB_OFF_PEC, (tmp_value & 0xFF00FF00U));

            tmp_value = hif.HTreadUint(smbaseAddress + SMB_OFF_AUXS);
            // The mask 0xFFFF0000 clears both AUXS and AUXC, which also turns off the E32B bit set
            // by the block transfers.
            hif.HTwriteUint(smbaseAddress + SMB_OFF_AUXS, (tmp_value & 0xFFFF0000U));

            // at last clear any old statuses
            hif.HTwriteUint(smbaseAddress, SMB_HSTS_CLEARALL);

        }

        /// <summary>
        /// this method returns current SMbus controller status
        /// </summary>
        /// <returns></returns>
        public byte GetSmbusStatus()
        {
            // Polls the low nibble of HSTS up to 50 times. It returns 0 on success and 8 on a bus
            // error, and throws on a device error, on an unrecognized nibble, or once the busy
            // count reaches 49.
            UInt32 status_hang_sw = 0;
            UInt32 status = 0;


            for (var i = 0; i < 50; i++)
            {
                status = hif.HTreadUint( smbaseAddress);
                // Only the low four bits are kept, so status bits 4-7 do not affect the decision.
                this.latestStatus = (byte)(status & 0xF);
                switch (status & 0xF)
                {
                    // Busy: wait about 1 ms and poll again. That is roughly 49 ms in total before
                    // the controller is declared hung.
                    case 0x01:
                        {
                            Thread.Sleep(1);
                            status_hang_sw++;

                            if (status_hang_sw == (50 - 1))
                            {

                                this.statusDescription = "Controller is hanged!";

                                throw new Exception("Controller is hanged! status: " + status.ToString("X"));
                            }

                        }
                        break;
                    case 0x02:
                        {

                            // Writing 0x1E clears bits 1-4 of the status register before
                            // returning.
                            hif.HTwriteUint(smbaseAddress, 0x1E);
                            this.statusDescription = "Command succeed!";
                            return 0;

                        }
                    case 0x4:
                        {
                            hif.HTwriteUint(smbaseAddress, 0x1E);
                            this.statusDescription = "Device error!";

                            throw new Exception( string.Format("Device error! status:{0:x2} , device address:{1:x2} ", status, deviceAddress));
                        }
                    case 0x08:
                        {
                            hif.HTwriteUint(smbaseAddress, 0x1E);
                            this.statusDescription = "Bus error!";

                            // Returned rather than thrown, so the calling loop can retry the whole
                            // transfer.
                            return ERR_BUS_ERROR;
                        }
                    // Also taken for a zero nibble and for combined bits such as 0x03 or 0x06.
                    // Only the exact values 1, 2, 4 and 8 are handled above.
                    default:
                        {
                            this.statusDescription = "Unknown error!";
                            throw new Exception("Unknown error! status: " + status.ToString("X"));
                        }
                }
            }

            return 0;

        }

        /// <summary>
        /// Maps a status to the same text GetSmbusStatus uses. Unlike GetSmbusStatus, it never
        /// throws.
        /// </summary>
        public string GetSmbusStatusDescription(byte status)
        {
            switch (status & 0xF)
            {

                case 0x01:
                    {
                        return "Controller is hanged!";
                    }
                case 0x02:
                    {
                        return "Command succeed!";
                    }
                case 0x4:
                    {
                        return "Device error!";
                    }
                case 0x08:
                    {
                        return "Bus error!";
                    }
                default:
                    {
                        return "Unknown error!";
                    }
            }


        }

        /// <summary>
        /// Holds the low nibble from the last status poll, not the full status byte.
        /// </summary>
        public byte GetLatestStatus()
        {

            return this.latestStatus;
        }

        public string GetLatestStatusDescription()
        {

            return this.statusDescription;
        }

        /// <summary>
        /// Quick command. It writes the address to TSA as given, without changing the read/write
        /// bit, and sets START with the QUICK command in HCTL.
        /// </summary>
        public void QuickWR(byte devAddr)
        {
            try
            {
                deviceAddress = devAddr;
                for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
                {

                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, devAddr);
                    // SMB_HCTL_START lands in bits 16-23 (HCTL). The QUICK value is 0, so OR-ing
                    // it into bits 0-7 adds nothing.
                    hif.HTwriteUint(smbaseAddress, (UInt32)((((UInt32)SMB_HCTL_START & 0xff) << 16) | (UInt32)SMB_HCTL_CMD_QUICK));


                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR)
                    {
                        break;
                    }
                }

                // attempt equals the limit only if every attempt returned a bus error, because any
                // other result breaks out early.
                if (attempt == BUS_ERROR_MAX_RETRY)
                {
                    throw new Exception(string.Format("Bus error time out!"));
                }

                // This clear only runs after a successful status. Exceptions leave the status
                // register as it was.
                hif.HTwriteUint(smbaseAddress, bClearSticky);


            }

            catch (Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// method performs single byte read from a client device
        /// </summary>
        /// <returns>SMBus transaction result</returns>
        public byte ByteR(byte devAddr)
        {


            UInt32 data_value = 0;


            try
            {

                deviceAddress = devAddr;
                for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
                {

                    // its a read operation, set LSB of slave address
                    devAddr = (byte)(devAddr | 0x1);

                    //program slave address
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, devAddr);


                    // initiate quick read and start data transfer

                    hif.HTwriteUint(smbaseAddress, (UInt32)(0x04 | SMB_HCTL_START) << 16);


                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR)
                    {
                        break;
                    }
                }
                if (attempt == BUS_ERROR_MAX_RETRY)
                {
                    throw new Exception(string.Format("Bus error time out!"));
                }

                //read back the result (dword is single byte read and '00' padded)
                data_value = hif.HTreadUint(smbaseAddress + SMB_OFF_TSA);

                // clear sticky bits of status and also clear interrupt bit
                hif.HTwriteUint(smbaseAddress, bClearSticky);

                // HD0 sits in bits 8-15. Example: a read of 0x0000A51E returns 0xA5.
                return (byte)((data_value & 0xFF00) >> 8);


            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// method performs single byte transfer to and from a client device
        ///
        /// if (WR), the single byte is written to a client device specified by the 7-bit address in deviceAddress. Include the WR bit in the "deviceAddress" value.
        ///
        /// </summary>
        /// <param name="devAddr">7-bit slave device address with WR bit</param>
        /// <param name="devOffset"> offset passed in COMMAND FIELD OF HCTL register</param>
        public void ByteW(byte devAddr, byte devOffset)
        {

            // 0x04 | 0x40 = 0x44.
            byte hctl = 0x04 | SMB_HCTL_START;

            try
            {
                deviceAddress = devAddr;
                for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
                {
                    //program slave address
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, devAddr);

                    // initiate quick read and start data transfer
                    hif.HTwriteUint(smbaseAddress, (UInt32)(hctl << 16 | (UInt32)devOffset << 24));

                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR)
                    {
                        break;
                    }
                }
                if (attempt == BUS_ERROR_MAX_RETRY)
                {
                    throw new Exception(string.Format("Bus error time out!"));
                }

                // clear sticky bits of status and also clear interrupt bit
                hif.HTwriteUint(smbaseAddress, bClearSticky);

            }
            catch (Exception ex)
            {

                throw ex;
            }

        }


        /// <summary>
        /// method performs single byte transfer to and from a client device
        ///
        /// if (WR), the single byte is written to a client device specified by the 7-bit address in deviceAddress. Include the WR bit in the "deviceAddress" value.
        ///
        /// </summary>
        /// <param name="devAddr">7-bit slave device address with write bit</param>
        /// <param name="devOffset"> offset written in COMMAND FIELD OF HCTL register</param>
        public void ByteDataW(byte devAddr, byte devOffset, byte data)
        {

            // 0x08 | 0x40 = 0x48.
            byte hctl = 0x08 | SMB_HCTL_START;

            try
            {
                deviceAddress = devAddr;
                for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
                {
                    //program slave address
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, (UInt32)((UInt32)(devAddr) | ((UInt32)data << 8)));

                    // initiate quick read and start data transfer
                    hif.HTwriteUint(smbaseAddress, (UInt32)(hctl << 16 | (UInt32)devOffset << 24));

                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR)
                    {
                        break;
                    }
                }
                if (attempt == BUS_ERROR_MAX_RETRY)
                {
                    throw new Exception(string.Format("Bus error time out!"));
                }

                // clear sticky bits of status and also clear interrupt bit
                hif.HTwriteUint(smbaseAddress, bClearSticky);

            }
            catch (Exception ex)
            {

                throw ex;
            }


        }

        /// <summary>
        /// method performs single byte transfer to and from a client device
        ///
        /// if (WR), the single byte is written to a client device specified by the 7-bit address in deviceAddress. Include the WR bit in the "deviceAddress" value.
        ///
        /// </summary>
        /// <param name="devAddr">7-bit slave device address with read bit</param>
        /// <param name="devOffset"> offset written in COMMAND FIELD OF HCTL register</param>
        public byte ByteDataR(byte devAddr, byte devOffset)
        {

            byte hctl = 0x08 | SMB_HCTL_START;
            UInt32 data_value = 0;

            try
            {
                deviceAddress = devAddr;
                for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
                {

                    // its a read operation, set LSB of slave address
                    devAddr = (byte)(devAddr | 0x1);

                    //program slave address
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, devAddr);

                    // set Start Bit of HCntl register
                    hif.HTwriteUint(smbaseAddress, (UInt32)(hctl << 16 | (UInt32)devOffset << 24));

                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR)
                    {
                        break;
                    }
                }

                if (attempt == BUS_ERROR_MAX_RETRY)
                {
                    throw new Exception(string.Format("Bus error time out!"));
                }


                //read back the result (dword is single byte read and '00' padded)
                data_value = hif.HTreadUint(smbaseAddress + SMB_OFF_TSA);



                // clear sticky bits of status and also clear interrupt bit
                hif.HTwriteUint(smbaseAddress, bClearSticky);

                // Takes HD0 from bits 8-15 of the offset-4 dword.
                return (byte)((data_value & 0xFF00) >> 8);


            }
            catch (Exception ex)
            {
                throw ex;
            }



        }


        /// <summary>
        /// method performs two bytes transfer to specified client device
        /// 
        /// </summary>
        /// <param name="devAddr">7-bit slave device address with write bit</param>
        /// <param name="devOffset"> offset written in COMMAND FIELD OF HCTL register</param>
        /// <param name="data0"> first data byte</param>
        /// <param name="data1"> second data byte</param>
        public void WordDataW(byte devAddr, byte devOffset, byte data0, byte data1)
        {

            // 0x0C | 0x40 = 0x4C.
            byte hctl = 0x0C | SMB_HCTL_START;

            try
            {
                deviceAddress = devAddr;
                for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
                {
                    //program slave address
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, (UInt32)(devAddr | ((UInt32)data0 << 0x8) | ((UInt32)data1 << 0x10)));

                    // initiate quick read and start data transfer
                    hif.HTwriteUint(smbaseAddress, (UInt32)(hctl << 16 | (UInt32)devOffset << 24));

                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR)
                    {
                        break;
                    }
                }
                if (attempt == BUS_ERROR_MAX_RETRY)
                {
                    throw new Exception(string.Format("Bus error time out!"));
                }

                // clear sticky bits of status and also clear interrupt bit
                hif.HTwriteUint(smbaseAddress, bClearSticky);

            }
            catch (Exception ex)
            {

                throw ex;
            }

        }

        /// <summary>
        /// 
        /// method performs two bytes read from client device
        /// 
        /// </summary>
        /// <param name="devAddr">7-bit slave device address with read bit</param>
        /// <param name="devOffset"> offset written in COMMAND FIELD OF HCTL register</param>
        public byte[] WordDataR(byte devAddr, byte devOffset)
        {

            byte hctl = 0x0C | SMB_HCTL_START;
            byte[] data = new byte[2];
            UInt32 data_value = 0;


            try
            {
                deviceAddress = devAddr;
                for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
                {
                    // its a read operation, set LSB of slave address
                    devAddr = (byte)(devAddr | 0x1);

                    //program slave address
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, devAddr);

                    // set Start Bit of HCntl register
                    hif.HTwriteUint(smbaseAddress, (UInt32)(hctl << 16 | (UInt32)devOffset << 24));

                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR)
                    {
                        break;
                    }
                }
                if (attempt == BUS_ERROR_MAX_RETRY)
                {
                    throw new Exception(string.Format("Bus error time out!"));
                }

                // this is not needed but this is sample code
                hif.HTreadByte( smbaseAddress + SMB_OFF_HD0);
                // These single-byte reads of HD0 and HD1 are not used. The result is taken from
                // the dword read below.
                hif.HTreadByte( smbaseAddress + SMB_OFF_HD1);

                //read back the result (dword is single byte read and '00' padded)
                data_value = hif.HTreadUint(smbaseAddress + SMB_OFF_TSA);

                // Example: a read of 0x0012340A yields data[0] = 0x34 and data[1] = 0x12.
                data[0] = (byte)((data_value & 0xFF00) >> 8);
                data[1] = (byte)((data_value & 0xFF0000) >> 16);

                // clear sticky bits of status and also clear interrupt bit
                hif.HTwriteUint(smbaseAddress, bClearSticky);

                return data;

            }
            catch (Exception ex)
            {
                throw ex;
            }


        }


        /// <summary>
        ///  Block Write/Block Process
        /// if (WR) and (CMD==BLK) then block write
        /// if (WR) and (CMD==BLKPROC) then block process
        ///
        /// Method performs multiple byte transfer to and from a client device.   
        /// Block command is sent, then a repeated start, command code, byte count,
        /// first data byte and subsequent data bytes
        /// </summary>
        /// <param name="devAddress">7-bit slave device address with write bit</param>
        /// <param name="offset"> value written in command field of hctrl register</param>
        /// <param name="data"> array of bytes to transfer other than offset and read/write bit </param>
        public void BlockWrite(byte devAddress, byte offset, params byte[] data)
        {

            UInt32 regValue = 0;
            uint command_value = 0;
            UInt32 data_value = 0;
            byte busErrStatus = 0;
            UInt32 attempt;
            deviceAddress = devAddress;

            for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
            {

                //set the client address register to this value  T-open, S&W can be configured via AUX register
                hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, (UInt32)((devAddress & 0xFE) | (UInt32)(data.Length<<8)));

                // set device offset and command code
                command_value = (((UInt32)offset) << 24) | ((UInt32)SMB_HCTL_CMD_BLOCK << 16);
                // Writes HCMD and the BLOCK command without START, so the transfer cannot begin
                // before the buffer is loaded.
                hif.HTwriteUint(smbaseAddress, command_value);

                regValue = hif.HTreadUint(smbaseAddress + SMB_OFF_AUXS);
                // Clears only the AUXC byte (bits 8-15) and keeps AUXS and the top two bytes. Then
                // E32B is OR-ed in.
                regValue = regValue & 0xFFFF00FF;
                hif.HTwriteUint(smbaseAddress + SMB_OFF_AUXS, ((UInt32)(regValue)) | ((UInt32)SMB_AUXC_E32B << 8));

                // Read back so that each data write keeps the TSA, HD0 and HD1 bytes just
                // programmed and only changes HBD.
                data_value = hif.HTreadUint(smbaseAddress + SMB_OFF_TSA);

                /* Clear stale status */
                hif.HTreadUint(smbaseAddress);

                for (var i = 0; i < data.Length; i++)
                {
                    // Replaces bits 24-31 with the next data byte. Example: 0x000302A0 with byte
                    // 0x7E becomes 0x7E0302A0.
                    data_value = ((data_value & 0x00FFFFFF) | ((UInt32)data[i]) << 24);
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, data_value);
                }

                // start transaction by setting SMBus_HCTL_START
                hif.HTwriteUint(smbaseAddress, (UInt32)(command_value | ((UInt32)SMB_HCTL_START << 16)));

                try
                {
                    busErrStatus = GetSmbusStatus();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (busErrStatus != ERR_BUS_ERROR)
                {
                    break;
                }
            }
            // No sticky-bit clear follows here, unlike the single-byte transfers.
            if (attempt == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }


        }


        /// <summary>
        ///  Block Read
        ///
        /// Method performs multiple byte transfer from a client device.   
        /// Block command is sent and the byte count and data bytes are read back
        /// </summary>
        /// <param name="devAddress">7-bit slave device address</param>
        /// <param name="offset"> value written in command field of hctrl register</param>
        /// <returns>array of bytes of transfer result if any. first byte shows number of bytes read from slave</returns>
        public byte[] BlockRead(byte devAddress, byte offset)
        {
            byte busErrStatus = 0;
            uint regValue;
            int attempt;

            deviceAddress = devAddress;
            for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
            {
                //set the client address register to this value  T-open, S&W can be configured via AUX register
                hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, (UInt32)((byte)(devAddress | 0x1)));

                // set device offset and command code
                hif.HTwriteUint(smbaseAddress, (((UInt32)offset) << 24) | ((UInt32)SMB_HCTL_CMD_BLOCK << 16));

                regValue = hif.HTreadUint(smbaseAddress + SMB_OFF_AUXS);
                regValue = regValue & 0xFFFF00FF;
                hif.HTwriteUint(smbaseAddress + SMB_OFF_AUXS, ((UInt32)(regValue)) | ((UInt32)SMB_AUXC_E32B << 8));

                // start transaction by setting SMBus_HCTL_START
                regValue = hif.HTreadUint(smbaseAddress);
                // Reads the dword back and ORs in START, so the HCTL and HCMD written just above
                // are kept.
                hif.HTwriteUint(smbaseAddress, (UInt32)(regValue | ((UInt32)SMB_HCTL_START << 16)));

                try
                {
                    busErrStatus = GetSmbusStatus();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (busErrStatus != ERR_BUS_ERROR)
                {
                    break;
                }
            }

            if (attempt == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }

            // HD0 holds the byte count the device returned, in the range 0-255. The array can
            // therefore hold up to 256 entries.
            var dataReceived = ((hif.HTreadUint(smbaseAddress + SMB_OFF_TSA) & 0xFF00) >> 8);

            // get the data from HST_D0 register
            regValue = hif.HTreadUint(smbaseAddress);

            byte[] data = new byte[dataReceived + 1];
            data[0] = (byte)dataReceived;

            // Each dword read at offset 4 takes the next block byte from bits 24-31 (HBD), so the
            // number of reads must equal the count.
            for (var i = 0; i < dataReceived; i++)
            {
                data[i + 1] = (byte)((hif.HTreadUint(smbaseAddress + SMB_OFF_TSA) & 0xFF000000) >> 24);
            }

            // clear sticky bits of status and also clear interrupt bit
            hif.HTwriteUint(smbaseAddress, bClearSticky);

            return data;
        }

        /// <summary>
        /// Block write followed by a block read in one transaction. The write side is loaded the
        /// same way as in BlockWrite. The result uses the same layout as BlockRead: the count
        /// first, then the bytes.
        /// </summary>
        public byte[] BlockProcess(byte devAddress, byte offset, params byte[] data)
        {
            byte status_value = 0;
            deviceAddress = devAddress;
            uint hctl;
            int attempt;


            for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
            {
                //set the client address register to this value  T-open, S&W can be configured via AUX register
                hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, (UInt32)((devAddress & 0xFE) | (UInt32)(data.Length << 8)));

                // Keeps the current HCTL bits, clears LAST_BYTE (0x20) and selects the 0x1C
                // block-process command. Example: a current HCTL of 0x60 becomes 0x5C.
                hctl = (hif.HTreadUint(smbaseAddress) & 0x00FF0000) >> 16; /* Read current value of SMBus_HCTL*/
                hctl &= (unchecked((uint)~SMB_HCTL_LAST_BYTE));
                hctl |= (SMB_HCTL_CMD_BLOCK_PROC);

                // HCTL is set together with HCMD here, but only a START-free copy is written.
                // START is OR-ed into the same value after the data is loaded.
                var command_value = (((UInt32)offset << 24) | (hctl << 16));
                hif.HTwriteUint(smbaseAddress, command_value);

                var regValue = hif.HTreadUint(smbaseAddress + SMB_OFF_AUXS);
                regValue = regValue & 0xFFFF00FF;
                hif.HTwriteUint(smbaseAddress + SMB_OFF_AUXS, (UInt32)((UInt32)(regValue) | ((UInt32)SMB_AUXC_E32B << 8)));


                /* Clear stale status */
                var data_value = hif.HTreadUint(smbaseAddress + SMB_OFF_TSA);
                hif.HTreadUint(smbaseAddress);


                for (var i = 0; i < data.Length; i++)
                {

                    data_value = ((data_value & 0x00FFFFFF) | (((UInt32)data[i]) << 24));
                    hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, data_value);
                }

                /* start transaction by setting SMBus_HCTL_START */
                hif.HTwriteUint(smbaseAddress, (UInt32)(command_value | ((UInt32)SMB_HCTL_START << 16)));
                try
                {
                    status_value = GetSmbusStatus();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (status_value != ERR_BUS_ERROR)
                {
                    break;
                }
            }

            if (attempt == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }


            // The count returned by the device is read from HD0 after the transaction, not the
            // number of bytes sent.
            var dataReceived = ((hif.HTreadUint(smbaseAddress + SMB_OFF_TSA) & 0xFF00) >> 8);

            byte[] readData = new byte[dataReceived + 1];
            readData[0] = (byte)dataReceived;

            // This status read happens between reading the count and draining HBD, in the same
            // place as in BlockRead.
            hif.HTreadUint(smbaseAddress);

            for (var i = 0; i < dataReceived; i++)
            {

                readData[i + 1] = (byte)((hif.HTreadUint(smbaseAddress + SMB_OFF_TSA) & 0xFF000000) >> 24);
            }


            // clear sticky bits of status and also clear interrupt bit
            hif.HTwriteUint(smbaseAddress, bClearSticky);

            return readData;

        }
        /// <summary>
        ///  Process(WR,CMD=BLK_PROC): Process is called and is a block write-block-read operation.  In this operation
        ///  command code, byte count,  write data bytes are transmitted and data from client is read
        ///  The first byte of read data is the number of bytes that follow
        /// 
        /// Method performs multiple byte transfer to and from a client device.  
        /// A combination of Block-read and Block-write
        /// </summary>
        /// <param name="devAddress">7-bit slave device address with write bit</param>
        /// <param name="cmd"> value written in command field of hctrl register</param>
        /// <param name="data0">data byte 0</param>
        ///<param name="data1">data byte 1</param>
        /// <returns>array of bytes of transfer result if any. first byte shows number of dword reads from slave</returns>
        public byte[] Process(byte devAddress, byte cmd, byte data0, byte data1)
        {

            UInt32 regValue = 0;
            byte status_value = 0;
            int attempt;

            deviceAddress = devAddress;
            for (attempt = 0; attempt < BUS_ERROR_MAX_RETRY; attempt++)
            {
                //set the client address register to this value  T-open, S&W can be configured via AUX register
                hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, (UInt32)(devAddress & 0xFE) | ((UInt32)data0 << 8) | ((UInt32)data1 << 16));

                // set device offset, set command code, set start bit and do block read write 
                hif.HTwriteUint(smbaseAddress, (UInt32)(((UInt32)cmd << 24) | ((UInt32)SMB_HCTL_CMD_PROCESS << 16) | ((UInt32)SMB_HCTL_START << 16)));

                try
                {
                    status_value = GetSmbusStatus();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (status_value != ERR_BUS_ERROR)
                {
                    break;
                }
            }

            if (attempt == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }

            // get the data from HST_D0 register
            regValue = hif.HTreadUint(smbaseAddress + SMB_OFF_TSA);


            byte[] data = new byte[2];
            // Example: a read of 0x00BEEF00 gives data[0] = 0xEF and data[1] = 0xBE.
            data[0] = (byte)((regValue & 0xFF00) >> 8);
            data[1] = (byte)((regValue & 0xFF0000) >> 16);


            // this operation is not needed, its just sample code
            hif.HTreadByte(smbaseAddress + SMB_OFF_HD1);

            // clear sticky bits of status and also clear interrupt bit
            hif.HTwriteUint(smbaseAddress, bClearSticky);

            return data;

        }

        /// <summary>
        /// Reads numberOfBytes bytes from an I2C device, starting at offset, one byte at a time
        /// from HBD. I2C is enabled in the controller's PCI config space for the read only.
        /// </summary>
        /// <param name="devAddr">7-bit slave device address</param>
        /// <param name="offset">device offset, sent in HD1</param>
        /// <param name="numberOfBytes">number of bytes to read</param>
        /// <returns>the bytes read</returns>
        public byte[] I2CRead(byte devAddr, byte offset, int numberOfBytes)
        {
            UInt32 regValue;
            UInt32 status;

            try
            {
                deviceAddress = devAddr;

                SetI2cEnable(true);

                // clear i2c read field
                hif.HTwriteUint(smbaseAddress, (UInt32)SMB_HCTL_CMD_I2C_READ << 16);

                // clear AUXC, so that HCTL reads leave the HBD index alone
                regValue = hif.HTreadUint(smbaseAddress + SMB_OFF_AUXS);
                hif.HTwriteUint(smbaseAddress + SMB_OFF_AUXS, regValue & 0xFFFF00FF);

                // lowest bit specify it's a reading command, offset goes to HD1
                devAddr |= 0x01;
                hif.HTwriteUint(smbaseAddress + SMB_OFF_TSA, devAddr | ((UInt32)offset << 16));

                // As in SmbusIO, 0x40 is also the start bit: this write starts the transfer and the
                // read-modify-write that follows starts it again.
                hif.HTwriteUint(smbaseAddress, (UInt32)(SMB_HCFG_OFF | SMB_HCTL_CMD_I2C_READ) << 16);

                regValue = hif.HTreadUint(smbaseAddress);
                hif.HTwriteUint(smbaseAddress, (regValue & 0xFFFFFF00) | ((UInt32)SMB_HCTL_START << 16));

                //host busy ?
                // As in SmbusIO, a byte-done bit still set after 20 polls 1 ms apart ends the read as a hang.
                int hangCount = 0;
                do
                {
                    status = hif.HTreadUint(smbaseAddress);
                    if ((status & 0x80) == 0x80)
                    {
                        if (++hangCount == BUS_ERROR_MAX_RETRY) throw new Exception("Controller is hanged! status: " + status.ToString("X"));
                        Thread.Sleep(1);
                    }
                }
                while ((status & 0x80) == 0x80);

                // A bus error ends the read, as a thrown status does.
                if (GetSmbusStatus() == ERR_BUS_ERROR) throw new Exception(string.Format("Bus error! device address:{0:x2} ", deviceAddress));

                byte[] readData = new byte[numberOfBytes];

                for (int i = 0; i < numberOfBytes; i++)
                {
                    // The last-byte flag is set before the final byte is waited for. The HSTS byte
                    // is written as zero so that no status is cleared.
                    if (i == (numberOfBytes - 1))
                    {
                        regValue = hif.HTreadUint(smbaseAddress);
                        hif.HTwriteUint(smbaseAddress, (regValue & 0xFFFFFF00) | ((UInt32)SMB_HCTL_LAST_BYTE << 16));
                    }

                    hangCount = 0;
                    do
                    {
                        status = hif.HTreadUint(smbaseAddress);
                        if ((status & 0x80) == 0x80)
                        {
                            if (++hangCount == BUS_ERROR_MAX_RETRY) throw new Exception("Controller is hanged! status: " + status.ToString("X"));
                            Thread.Sleep(1);
                        }
                    }
                    while ((status & 0x80) == 0x80);

                    // HBD is bits 24-31 of the offset-4 dword
                    readData[i] = (byte)((hif.HTreadUint(smbaseAddress + SMB_OFF_TSA) & 0xFF000000) >> 24);

                    // clears the byte-done status and keeps HCTL and HCMD
                    hif.HTwriteUint(smbaseAddress, (status & 0xFFFFFF00) | bClearSticky);
                }

                // clear the last-byte flag
                regValue = hif.HTreadUint(smbaseAddress);
                hif.HTwriteUint(smbaseAddress, regValue & 0xFFFFFF00 & ~((UInt32)SMB_HCTL_LAST_BYTE << 16));

                SetI2cEnable(false);

                hif.HTwriteUint(smbaseAddress, bClearSticky);

                return readData;
            }
            catch (Exception ex)
            {
                // I2C is turned off on a failed read too, so later SMBus transactions do not run in it.
                SetI2cEnable(false);
                throw ex;
            }
        }

        #endregion

    }

    #region register bits

    /// <summary>
    /// Bit ranges are inclusive from startBit to endBit. Example: SMB_RDATA spans bits 0-15, which
    /// is 16 bits, and a single-bit field has equal start and end.
    /// </summary>
    internal struct SMB_STAT_REG_BITS
    {
        public struct SMB_RDATA { public static int startBit = 0; public static int endBit = 15; };
        public struct TSOD_SA { public static int startBit = 24; public static int endBit = 26; };
        public struct SMB_BUSY { public static int startBit = 28; public static int endBit = 28; };
        public struct SMB_SBE { public static int startBit = 29; public static int endBit = 29; };
        public struct SMB_WOD { public static int startBit = 30; public static int endBit = 30; };
        public struct SMB_RDO { public static int startBit = 31; public static int endBit = 31; };
    }

    //SMB command registers
    internal struct SMB_CMD_BITS
    {
        public struct SMB_WDATA { public static int startBit = 0; public static int endBit = 15; };
        public struct SMB_BA { public static int startBit = 16; public static int endBit = 23; };
        public struct SMB_SA { public static int startBit = 24; public static int endBit = 26; };
        public struct SMB_WRT_CMD { public static int startBit = 27; public static int endBit = 27; };
        public struct SMB_WRT_PNTR { public static int startBit = 28; public static int endBit = 28; };
        public struct SMB_WORD_ACCESS { public static int startBit = 29; public static int endBit = 29; };
        public struct SMB_PNTR_SEL { public static int startBit = 30; public static int endBit = 30; };
        public struct SMB_CMD_TRIGGER { public static int startBit = 31; public static int endBit = 31; };
    }

    // SMB control registers
    internal struct SMB_CNTL_BITS
    {
        public struct TSOD_PRESENT { public static int startBit = 0; public static int endBit = 7; };
        public struct SMB_TSOD_POLL_EN { public static int startBit = 8; public static int endBit = 8; };
        public struct SMB_SOFT_RST { public static int startBit = 10; public static int endBit = 10; };
        public struct smb_sbe_err0_en { public static int startBit = 21; public static int endBit = 21; };
        public struct smb_sbe_smi_en { public static int startBit = 22; public static int endBit = 22; };
        public struct smb_sbe_en { public static int startBit = 23; public static int endBit = 23; };
        public struct SMB_DIS_WRT { public static int startBit = 26; public static int endBit = 26; };
        public struct SMB_CKOVRD { public static int startBit = 27; public static int endBit = 27; };
        public struct SMB_DTI { public static int startBit = 28; public static int endBit = 31; };
    }
    #endregion
}
