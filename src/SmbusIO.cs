/*
 * Drives the SMBus host controller through I/O port registers at smbaseAddress, which is either
 * the I/O BAR found by SmbusBase or an address passed in. SmbusInit must run first to set the base
 * and confirm the controller is free. Each transaction method then loads the address, command and
 * data registers, starts the transfer, and calls GetSmbusStatus, which polls the status register
 * and either returns 0, returns a bus-error code, or throws. The SMBus methods retry up to 20
 * times on bus error only, then read results from the data registers or block port; all but
 * BlockWrite write bClearSticky to status afterwards. I2CRead instead switches the controller into
 * I2C mode through SetI2cEnable and reads byte by byte.
 */
using System;
using Intel.GALDETRO.Services.HostInterface;
using tutilities;
using System.Threading;

namespace Intel.GALDETRO.Services.Smbus
{
    public class SmbusIO : SmbusBase, ISmbusInterface
    {
        #region Constants

        /// <summary>
        /// ORed into the host control register to start a transaction; it is the same 0x40 bit as
        /// SMB_HCTL_START.
        /// </summary>
        private const byte SMB_HSTS_IUS = 0x40;
        private const byte SMB_OFF_HSTS = 0x0;
        /// <summary>
        /// Written to the status register by SmbusReset.
        /// </summary>
        private const byte SMB_HSTS_CLEARALL = 0xFF;

        // SMB Status Bits
        private const byte SMB_OFF_HCTL = 0x02;
        private const byte SMB_OFF_HCMD = 0x03;		// SMB Command Register 
        /// <summary>
        /// Transmit slave address register. Bit 0 of the value written is set by the read methods
        /// and cleared or left as passed by the write methods.
        /// </summary>
        private const byte SMB_OFF_TSA = 0x04;
        private const byte SMB_OFF_HD0 = 0x05;		// Host Data Low Register
        private const byte SMB_OFF_HD1 = 0x06;		// Host Data High Register
        /// <summary>
        /// PEC, RSA, SD_L and AUXS are written only in SmbusReset, which zeroes them.
        /// </summary>
        private const byte SMB_OFF_PEC = 0x08;
        private const byte SMB_OFF_RSA = 0x09;		// Receive SMBus Address Register
        private const byte SMB_OFF_SD_L = 0x0a;		// Slave Data Low Register
        private const byte SMB_OFF_AUXS = 0x0c;
        private const byte SMB_OFF_AUXC = 0x0d;		// Auxiliary Control Register

        // SMBus Command Field
        private const byte SMB_HCTL_CMD_BLOCK = 0x14;
        private const byte SMB_HCTL_CMD_BYTE = 0x18;
        /// <summary>
        /// Process-call command field. Process writes it alone to host control, then ORs in the
        /// start bit.
        /// </summary>
        private const byte SMB_HCTL_CMD_PROCESS = 0x10;

        // SMBus AUXC Fields
        private const byte SMB_AUXC_E32B = 0x02;		// 32-byte Buffer Enabled

        private const byte SMB_HCTL_START = 0x40;		// Start Transfer

        /// <summary>
        /// Host block data port. The block methods and I2CRead move every payload byte through this
        /// one register, in array order.
        /// </summary>
        private const byte SMB_OFF_HBD = 0x7;

        /// <summary>
        /// Status bit tested by SMBfree, which treats a set bit as the controller being busy.
        /// </summary>
        private const byte SMB_HSTS_USE = 0x40;

        // SMBus Control Command ( Protocol field )
        private const byte SMB_HCTL_LAST_BYTE = 1 << 5;
        /// <summary>
        /// Zero command field. QuickWR writes it as the whole control value, then ORs in the start
        /// bit.
        /// </summary>
        private const byte SMB_HCTL_CMD_QUICK = 0 << 2;

        /// <summary>
        /// Written to the status register after transactions; every bit is set except 0x40, the bit
        /// SMBfree tests.
        /// </summary>
        private const byte bClearSticky = 0xbf;

        /// <summary>
        /// Block process command field. BlockProcess ORs it into the current control value, which
        /// sets bits 2 through 4.
        /// </summary>
        private const byte SMB_HCTL_CMD_BLOCK_PROC = 0x1C;

        /// <summary>
        /// The only non-zero value GetSmbusStatus returns; the callers retry when they see it.
        /// </summary>
        private const byte ERR_BUS_ERROR = 0x08;

        /// <summary>
        /// Retry limit for bus errors, and also the poll limit for the I2C byte-done wait in
        /// I2CRead.
        /// </summary>
        private const int BUS_ERROR_MAX_RETRY = 20;

        /// <summary>
        /// ORed with SMB_HCTL_CMD_I2C_READ into host control by I2CRead, giving 0x58.
        /// </summary>
        private const byte SMB_HCFG_OFF = 0x40;

        /// <summary>
        /// // 0001 1000
        /// </summary>
        private const byte SMB_HCTL_CMD_I2C_READ = 0x18;
        #endregion
        /// <summary>
        /// Port base of the controller registers, to which each register offset is added. SmbusInit
        /// sets it and keeps only the low 32 bits of the BAR value.
        /// </summary>
        private uint smbaseAddress;
        /// <summary>
        /// Retry counter shared by the byte and word methods; each of them resets it before its
        /// loop.
        /// </summary>
        uint attempt = 0;

        /// <summary>
        /// SmbusInit's result. It is false only when the controller stayed busy through a reset.
        /// </summary>
        private bool initDone = false;
        /// <summary>
        /// Low nibble of the last status read in GetSmbusStatus, returned by GetLatestStatus.
        /// </summary>
        private byte latestStatus = 0;
        /// <summary>
        /// Last value returned by GetSmbusStatus in the methods that assign this field. BlockRead,
        /// BlockProcess and Process use locals of the same name, so they leave it unchanged.
        /// </summary>
        private byte busErrorStatus = 0;
        /// <summary>
        /// Text for the last status seen in GetSmbusStatus; null until the first poll.
        /// </summary>
        private string statusDescription = null;

        /// <summary>
        /// used to report smbus error
        /// </summary>
        private byte deviceAddress = 0;
        /// <summary>
        /// Leaves hif unset; the members here call through it.
        /// </summary>
        public SmbusIO() { }
        /// <summary>
        /// initDone starts true here; SmbusInit sets it again from each check of the controller.
        /// </summary>
        public SmbusIO(IHostInterface hif): base(hif)
        {
            initDone = true;
        }
        /// <summary>
        /// initialize smbus hardware
        /// </summary>
        public bool SmbusInit()
        {
            // Always takes the I/O BAR here, and the cast keeps the low 32 bits of the BAR value.
            smbaseAddress = (uint)FindSmbusAddress(true);
            return SmbusInit(smbaseAddress);
        }

        /// <summary>
        /// Records the base and reports whether the controller is free, resetting it once if
        /// SMBfree reports it busy. Returns false only when it is still busy after the reset. A
        /// status read of 0xff throws from SMBfree instead of returning false.
        /// </summary>
        public bool SmbusInit(ulong controllerBaseAddress)
        {
            smbaseAddress = (uint)controllerBaseAddress;
            initDone = true;
            uint ret = SMBfree();
            if (ret != 0)
            {
                SmbusReset();

                // double check
                ret = SMBfree();
                if (ret != 0)
                {
                    initDone = false;
                }
            }

            return initDone;
        }

        /// <summary>
        /// Resets the controller registers but leaves smbaseAddress and initDone as they are.
        /// SmbusInterfaceFactory.CloseInterface calls it.
        /// </summary>
        public void SmbusUnInit()
        {
            SmbusReset();
        }

        /// <summary>
        /// check whether the controller is free
        /// </summary>
        /// <returns></returns>
        private uint SMBfree()
        {
            // Returns 0 when status bit 0x40 is clear, after writing 0x1e to the status register.
            // Returns 1 when the bit is set, writing nothing. A status byte of 0xff throws rather
            // than being reported as busy.
            uint ret_val = 0;
            uint ret = this.hif.HTIOreadByte(smbaseAddress);			
			if ((ret & 0xff) == 0xff) 
			{
                throw new Exception("Status register read from SMBUS controller canot be 0xff");				
			}

            // Only bit 0x40 decides the result.
            ret = ret & SMB_HSTS_USE;
			if (ret == 0)
            {
                // 0x1e has bits 1 through 4 set. GetSmbusStatus writes the same value after a
                // completed, failed or bus-error transfer.
                hif.HTIOwriteByte(smbaseAddress, 0x1e);
            }
            else
            {
                ret_val = 1;
            }
            return ret_val;
        }

        /// <summary>
        /// error handler
        /// </summary>
        public void SmbusReset()
        {
            // Writes 0xFF to status, then zeroes every host and slave register this class uses,
            // ending with AUXC, so the 32-byte buffer setting is off afterwards. It runs from
            // SmbusInit when the controller is busy, and from SmbusUnInit.
            this.hif.HTIOwriteByte(smbaseAddress, SMB_HSTS_CLEARALL);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, 0);

            //must be read and write twice
            hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, 0);            
            
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD0, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD1, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD0, 0);

            this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
            this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);

            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_PEC, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_RSA, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_SD_L, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_AUXS, 0);
            this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_AUXC, 0);

        }
                


        /// <summary>
        /// Polls the low status nibble up to 21 times and returns 0 on completion or ERR_BUS_ERROR
        /// on a bus error; every other outcome throws. Each busy read (0x1) sleeps 1 ms and adds to
        /// a count, and the method throws when that count reaches 20, so a controller busy for 20
        /// reads in a row fails after about 20 ms. Completion, device error and bus error each
        /// write 0x1e to status first. A nibble of 0, or one with several bits set other than 0xF,
        /// hits the default and throws at once.
        /// </summary>
        public byte GetSmbusStatus()
        {
            uint count = 0;   // count is used to prevent from remaining in the while-loop forever
            {
                byte temp;
                // The count limit of 20 is one below these 21 reads. The throw after the loop is
                // therefore reached only when at least two of the reads returned 0xF.
                int loopNum = 21;  //wait for status changing para (status != 0x1) 
                for (int i = 0; i < loopNum; i++)
                {
                    temp = (byte)(this.hif.HTIOreadByte(smbaseAddress) & 0x0F);
                    latestStatus = temp;
                    switch (temp)
                    {
                        case (0x1):    // host control hanging
                            Thread.Sleep(1);
                            count++;
                            // count tallies only busy reads and is never reset, so busy reads need
                            // not be consecutive. For example, 19 busy reads, one 0xF, then one
                            // more busy read still throws.
                            if (count == loopNum-1)
                            {
                                statusDescription = "Controller is hanged!";
                                throw new Exception("Controller is hanged! status: " + temp.ToString("X"));
                            }
                            break;

                        case (0x2):    // succeed
                            this.hif.HTIOwriteByte(smbaseAddress, 0x1e);
                            statusDescription = "Command succeed!";
                            return 0x0;

                        case (0x4):    // device terminates with an error, return failed command
                            this.hif.HTIOwriteByte(smbaseAddress, 0x1e);
                            statusDescription = "Device error!";
                            // The address in the message is deviceAddress, set by the calling
                            // method before any bit 0 change.
                            throw new Exception(string.Format( "Device error! status:{0:x2} , device address:{1:x2} ", temp,deviceAddress));

                        case (0x8):    // bus error
                            this.hif.HTIOwriteByte(smbaseAddress, 0x1e);
                            statusDescription = "Bus error!";
                            // Returned instead of thrown, so the transaction methods can resend.
                            return ERR_BUS_ERROR;

                        // An all-ones status keeps polling without sleeping. If it persists the
                        // loop ends and it is reported as an unknown error.
                        case (0x0f):      // unknown situation, all bit are set
                            statusDescription = "Unknown error!";
                            break;

                        default:
                            statusDescription = "Unknown error!";
                            throw new Exception("Unknown error! status: " + temp.ToString("X"));
                    }
                }
            }
            // Reached only after 21 reads with no return or throw. latestStatus then holds the
            // nibble of the 21st read, 0x1 or 0xF.
            throw new Exception("Unknown error! status: " + latestStatus.ToString("X"));
        }
        /// <summary>
        /// Maps a status byte to the same texts GetSmbusStatus stores, using only its low nibble.
        /// 0xF and any mixed value give the unknown-error text.
        /// </summary>
        public string GetSmbusStatusDescription(byte status)
        {
            switch ((byte)(status & 0x0F))
            {
                case (0x1):    // host control hanging
                    return "Controller is hanged!";
                case (0x2):    // succeed
                    return "Command succeed!";
                case (0x4):    // device terminates with an error, return failed command
                    return "Device error!";
                case (0x8):    // bus error
                    return "Bus error!";
                default:
                    return "Unknown error!";
            }
        }
        /// <summary>
        /// Low nibble of the last polled status. GetSmbusStatus sets it on every read, before
        /// deciding to return or throw, so it is still valid after an exception.
        /// </summary>
        public byte GetLatestStatus()
        {
            return latestStatus;
        }
        /// <summary>
        /// Null until GetSmbusStatus has run; after that, the text for its last outcome.
        /// </summary>
        public string GetLatestStatusDescription()
        {
            return statusDescription;
        }

        /// <summary>
        /// write command only, no data transferred
        /// </summary>
        /// <param name="devAddr"></param>
        public void QuickWR(byte devAddr)
        {
            // Sends only the address. The control register gets the zero quick command, is read
            // back, and is rewritten with the start bit. A bus error repeats the whole sequence,
            // up to 20 attempts, while a device error or hang thrown by GetSmbusStatus ends the
            // call at once. Bit 0 of devAddr goes out as passed, so the caller chooses the
            // direction.
            try
            {
                deviceAddress = devAddr;
                // set address 
                attempt = 0;
                while (attempt < BUS_ERROR_MAX_RETRY)
                {
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);//write the device address to the transmit slave address register
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, SMB_HCTL_CMD_QUICK);// Set operation as Write

                    byte control = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                    // execute the transaction
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(control | SMB_HSTS_IUS));
                    //
                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {

                        throw ex;
                    }
                    //
                    if (busErrorStatus != ERR_BUS_ERROR) break;
                    // After the 20th bus error, attempt equals the limit and the check below
                    // throws; any attempt without a bus error leaves it lower.
                    attempt++;
                }
                //
                if (attempt == BUS_ERROR_MAX_RETRY) throw new Exception(string.Format("Bus error time out!"));
                // Clear STATUS register
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// read one byte from a slave address
        /// note that no data offset presented at most case
        /// </summary>
        /// <param name="devAddr"></param>
        /// <returns></returns>
        public byte ByteR(byte devAddr)
        {
            // 0x44 is the start bit 0x40 plus command field 0x04, so the transfer begins with this
            // single control write. QuickWR, by contrast, starts with a separate
            // read-modify-write.
            byte smbByteWR = 0x44;     /* F0100  0100 */

            try
            {
                deviceAddress = devAddr;
                // set address 
                attempt = 0;
                while (attempt < BUS_ERROR_MAX_RETRY)
                {
                    // Setting bit 0 marks a read, and repeating the OR on later passes leaves the
                    // value unchanged.
                    devAddr |= 0x01;

                     hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);               
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, smbByteWR);
                    //
                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {

                        throw ex;
                    }
                    //
                    if (busErrorStatus != ERR_BUS_ERROR) break;

                    attempt++;
                }
                //
                if (attempt == BUS_ERROR_MAX_RETRY) throw new Exception(string.Format("Bus error time out!"));
                // HD0 is read only after a pass without bus error, and before the status write
                // that follows.
                byte data = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD0);
                //
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);

                //read the data
                return data;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// write byte data to a slave address
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="devOffset"></param>
        public void ByteW(byte devAddr, byte devOffset)
        {
            //
            byte smbByteWR = 0x44;     /* F0100  0100 */
            // Sends devOffset as the command byte, using the same 0x44 control value as ByteR. No
            // data register is loaded, so that one byte is the whole payload. Bit 0 of devAddr is
            // sent as passed.
            try
            {
                deviceAddress = devAddr;
                // set address 
                attempt = 0;
                while (attempt < BUS_ERROR_MAX_RETRY)
                {
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, devOffset);
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, smbByteWR);

                    //check bus error
                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {
                        
                        throw ex;
                    }
                    //
                    if (busErrorStatus != ERR_BUS_ERROR) break;

                    attempt++;
                }
                //
                if (attempt == BUS_ERROR_MAX_RETRY) throw new Exception(string.Format("Bus error time out!"));
                //read status to clear status bits
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);       
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// write byte data to a slave address
        /// various data transferred
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="devOffset"></param>
        /// <param name="data"></param>
        public void ByteDataW(byte devAddr, byte devOffset, byte data)
        {
            //
            byte smbByteDataWR = 0x48;    /* F0100 1000 */
            // 0x48 is the start bit plus command field 0x08. The command register carries
            // devOffset and HD0 carries the data byte, and both are loaded before the control
            // write that starts the transfer.
            try
            {

                deviceAddress = devAddr;
                // set address 
                attempt = 0;
                while (attempt < BUS_ERROR_MAX_RETRY)
                {
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);//write the device address to the transmit slave address register
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, devOffset);
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD0, data);
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, smbByteDataWR);

                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {

                        throw ex;
                    }

                    //check bus error
                    if (busErrorStatus != ERR_BUS_ERROR) break;

                    attempt++;
                }    
                if (attempt == BUS_ERROR_MAX_RETRY) throw new Exception(string.Format("Bus error time out!"));

                //read status to clear status bits
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// read byte data from a slave address
        /// various data transferred
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="devOffset"></param>
        /// <returns></returns>
        public byte ByteDataR(byte devAddr, byte devOffset)
        {
            byte readData;
            //
            byte smbByteDataWR = 0x48;    /* F0100 1000 */
            // Uses the same control value and registers as ByteDataW, but sets bit 0 of the
            // address and reads the answer back from HD0 once the transfer returns without a bus
            // error.
            try
            {
                deviceAddress = devAddr;
                // set address 
                attempt = 0;
                while (attempt < BUS_ERROR_MAX_RETRY)
                {
                    devAddr |= 0x01;
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);//write the device address to the transmit slave address register
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, devOffset);
                    this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, smbByteDataWR);
                    //
                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {

                        throw ex;
                    }

                    //check bus error    
                    if (busErrorStatus != ERR_BUS_ERROR) break;
                    attempt++;
                }
                if (attempt == BUS_ERROR_MAX_RETRY) throw new Exception(string.Format("Bus error time out!"));
                ////      
                //// reg: SMB Host Data 0
                readData = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD0);
                //
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);

                return readData;
            }
            catch (Exception ex)
            {
                throw ex;
            }
           
        }

        /// <summary>
        /// write 2 bytes data to a slave address
        /// various data transferred
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="devOffset"></param> 
        /// <param name="data0"></param>
        /// <param name="data1"></param>
        public void WordDataW(byte devAddr, byte devOffset, byte data0, byte data1)
        {
            // 0x0C carries no start bit, so the transfer starts only when the control value is
            // read back and rewritten with 0x40 ORed in; if the read-back matches the value
            // written, that write is 0x4C. HD0 holds data0 and HD1 holds data1.
            byte control;
            //
            byte smbWordDataWR = 0x0C;    /* F0000 1100 */
            //
            try
            {
                deviceAddress = devAddr;
                // set address 
                attempt = 0;
                while (attempt < BUS_ERROR_MAX_RETRY)
                {
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, devOffset);
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD0, data0);
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD1, data1);
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, smbWordDataWR);

                    //read control reg
                    control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);

                    // The read-modify-write keeps the command field just written and adds the
                    // start bit.
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(control | SMB_HSTS_IUS));

                    ////check bus error
                    try
                    {
                        busErrorStatus = GetSmbusStatus();
                    }
                    catch (Exception ex)
                    {

                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR) break;

                    attempt++;
                }
                //
                if (attempt == BUS_ERROR_MAX_RETRY) throw new Exception(string.Format("Bus error time out!"));
                //
                //read status to clear status bits
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// read 2 bytes data from a slave address
        /// various data transferred
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="devOffset"></param>
        /// <returns></returns>
        public byte[] WordDataR(byte devAddr, byte devOffset)
        {
            // Reads a word the same way WordDataW writes one, but with bit 0 of the address set.
            // HD0 is returned as element 0 and HD1 as element 1.
            byte control;
            //
            byte smbWordDataWR = 0x0C;    /* F0000 1100 */
            //
            byte[] readData = new byte[2];
            try
            {
                deviceAddress = devAddr;
                // set address 
                uint count = 0;
                // The loop variable doubles as the attempt count. A break leaves it below 20,
                // while 20 bus errors leave it equal to 20, which the check after the loop turns
                // into a timeout.
                for (; count < BUS_ERROR_MAX_RETRY; count++)
                {
                    //
                    devAddr |= 0x01;
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);
                    //

                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, devOffset);

                    // Set operation as Read and execute the transaction
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, smbWordDataWR);

                    control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);

                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(control | SMB_HSTS_IUS));

                    //check bus error
                    try
                    {
                        busErrorStatus = GetSmbusStatus();

                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (busErrorStatus != ERR_BUS_ERROR) break;                   
                }
                //
                if (count == BUS_ERROR_MAX_RETRY) throw new Exception(string.Format("Bus error time out!"));
                //
                //// reg: SMB Host Data 0
                readData[0] = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD0);
                //
                readData[1] = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD1);
                //
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);
                return readData;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Block write to SMBUS device, smb block write
        /// </summary>
        /// <param name="devAddress"></param>
        /// <param name="offset"></param>
        /// <param name="data"></param>
        public void BlockWrite(byte devAddress, byte offset, params byte[] data)
        {
            // Loads the block command, enables the 32-byte buffer (AUXC 0x02), pushes each payload
            // byte through HBD, writes bClearSticky to status, then starts the transfer by ORing
            // the start bit into control. The count sent in HD0 is data.Length cast to byte, so
            // 300 bytes would be sent as a count of 44. Bit 0 of the address is cleared for a
            // write. Unlike the other methods, nothing is written to status after success.
            byte control;
            //
            deviceAddress = devAddress;
            //
            uint count = 0;
            for (; count < BUS_ERROR_MAX_RETRY; count++) {
                
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, (byte)((devAddress) & 0xFE));
                
               hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, offset);
                
               hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD0, (byte)data.Length);
                
               // 0x14 is the block command field and carries no start bit; the transfer starts
               // only at the later write that ORs in 0x40.
               hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, SMB_HCTL_CMD_BLOCK);
                //
               hif.HTIOwriteByte(smbaseAddress + SMB_OFF_AUXC, SMB_AUXC_E32B);
                //
               control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
               //
                for (uint i = 0; i < data.Length; i++)
                {
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HBD, data[i]);
                }

                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);
                //

               control  = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                //

               hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(control|SMB_HSTS_IUS));       

                //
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
            //
            if (count == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }
        }

               
        /// <summary>
        /// Block Read from SMBus device, MAX block length is 32
        /// </summary>
        /// <param name="devAddress">device address</param>
        /// <param name="offset">target offset</param>
        /// <returns></returns>
        public byte[] BlockRead(byte devAddress, byte offset)
        {
            // This local hides the field, so the field busErrorStatus keeps whatever the last
            // method that assigns it stored.
            byte busErrorStatus = 0;
            byte control;
            deviceAddress = devAddress;

            uint count = 0;

            for (; count < BUS_ERROR_MAX_RETRY; count++)
            {
                //
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, (byte)(devAddress | 0x01));
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, offset);
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, SMB_HCTL_CMD_BLOCK);
                
                // The 32-byte buffer is enabled before the start, as in BlockWrite, and the
                // received bytes are then read from HBD.
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_AUXC, SMB_AUXC_E32B);
                //write control register
                control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(control|SMB_HSTS_IUS));       

                //
                try
                {
                    busErrorStatus = GetSmbusStatus();

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                //
                if (busErrorStatus != ERR_BUS_ERROR)
                {
                    break;
                }

            }
            //
            if (count == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }
            //
            byte length = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD0);
            
            
            control = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
            // The array is sized from whatever count HD0 holds, with the count itself at index 0.
            // A count of 3 yields [3, b0, b1, b2], and 0 yields a one-element array holding 0.
            byte[] readBuffer = new byte[(length + 1)];
            readBuffer[0] = length;

            for (count = 0; count < length; count++)
            {
                readBuffer[count + 1] = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HBD);
            }

            this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);
            
            return readBuffer;
        }


        /// <summary>
        /// Block Process to SMBus device
        /// </summary>
        /// <param name="devAddress"></param>
        /// <param name="offset"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] BlockProcess(byte devAddress, byte offset, params byte[] data)
        {
            // Writes a block and reads a block back in one transfer. HD0 carries the outgoing
            // count; HCTL has bit 5 cleared (0xdf) and the block process field 0x1C ORed in; the
            // payload goes through HBD; and the start bit is then ORed in. After success, HD0 is
            // read again for the reply count, and the result is laid out as in BlockRead, count
            // first.
            byte busErrorStatus = 0,
                  control,
                  length;
                        
            deviceAddress = devAddress;
            int count = 0;
            for (; count < BUS_ERROR_MAX_RETRY; count++)
            {
                //
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, (byte)(devAddress & 0xFE));
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, offset);
               //
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD0, (byte)data.Length);
                //

                control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                //
                control &= 0xdf;
                // For example, a previous value of 0x14 becomes 0x1C, and 0x34 also becomes 0x1C
                // once the 0xdf mask has removed bit 5.
                control |= SMB_HCTL_CMD_BLOCK_PROC;
                //write control register to start command
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, control);         
                //
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_AUXC, SMB_AUXC_E32B);
                //
                control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                 //
                for (int i = 0; i < data.Length; i++)  // only write block length. do not include transmitted block length
                {
                    hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HBD, data[i]);
                }

                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);
                
                control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                //
                hif.HTIOwriteByte(smbaseAddress  + SMB_OFF_HCTL , (byte)(control | SMB_HSTS_IUS)); 

                //check bus error
                
                try
                {
                    busErrorStatus = GetSmbusStatus();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (busErrorStatus != ERR_BUS_ERROR) break;

                
            }
            //
            if (count == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }


            // The count is read back from HD0 after the transfer, and it sizes the reply.
            length = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD0);

            byte[] readData = new byte[(length+1)];
            readData[0] = length;

            control = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);

            // Index 0 already holds the count, so the received bytes fill indexes 1 through
            // length.
            for (int i = 1; i < (length + 1); i++)
            {
             
                readData[i] =this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HBD);
            }

            this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);

            return readData;
        }

        /// <summary>
        /// SMB Process Call to target SMBUS device, return 2 bytes of data
        /// </summary>
        /// <param name="devAddress"></param>
        /// <param name="cmd"></param>
        /// <param name="data0"></param>
        /// <param name="data1"></param>
        /// <returns></returns>
        public byte[] Process(byte devAddress, byte cmd, byte data0, byte data1)
        {
            // Sends cmd, with data0 in HD0 and data1 in HD1, using the process-call field, and
            // starts the transfer by ORing the start bit into control. After success it reads the
            // reply from the same two registers, HD0 into element 0. Bit 0 of the address is
            // cleared.
            byte busErrorStatus = 0;
            //
            byte control;
            //
            byte[] readBuffer = new byte[2];
            //
            deviceAddress = devAddress;
            //
            int count = 0;
            for (; count < BUS_ERROR_MAX_RETRY; count++)
            {
                //
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, (byte)(devAddress & 0xFE));
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCMD, cmd);
              //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD0, data0);
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD1, data1);
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, SMB_HCTL_CMD_PROCESS);
                
                // read control register
                control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                //write back, start the command
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL , (byte)(control | SMB_HSTS_IUS)); 
                
                try
                {
                    busErrorStatus = GetSmbusStatus();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (busErrorStatus != ERR_BUS_ERROR) break;

               
            }
            //
            if (count == BUS_ERROR_MAX_RETRY)
            {
                throw new Exception(string.Format("Bus error time out!"));
            }
            /////
            readBuffer[0] = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD0);

            readBuffer[1] = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HD1);

            this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);

            return readBuffer;
        }


        /// <summary>
        /// read I2C device
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="offset"></param>
        /// <param name="numberOfBytes"></param>
        /// <returns></returns>
        public byte[] I2CRead(byte devAddr, byte offset, int numberOfBytes)
        {
            // Enables I2C mode first, which may swap hif. It then loads a read of offset (sent in
            // HD1) from devAddr with bit 0 set and the 32-byte buffer off, and starts it. It waits
            // for status bit 0x80 to clear and checks GetSmbusStatus, then takes numberOfBytes
            // bytes one at a time from HBD, setting bit 5 in control before the final one. I2C is
            // disabled again on both the normal and the thrown exit.
            try
            {

                deviceAddress = devAddr;
                //
                SetI2cEnable(true);

                // clear i2c read field, set offset
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, SMB_HCTL_CMD_I2C_READ);  //SMB_HCTL_CMD_I2C_READ
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_AUXC, 0); 
                //
                devAddr |= 0x01;//lowest bit specify it's a reading command
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_TSA, devAddr);
                //
                this.hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HD1, offset);

                // 0x58 is the I2C read field with 0x40 added; the read-modify-write that follows
                // ORs 0x40 in again.
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(SMB_HCFG_OFF | SMB_HCTL_CMD_I2C_READ));

                byte control = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                //
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(control | SMB_HSTS_IUS));
                ////

                //host busy ?
                byte status = 0;
                // A byte-done bit still set after 20 polls 1 ms apart ends the read as a hang.
                int hangCount = 0;

                do
                {
                    status = this.hif.HTIOreadByte(smbaseAddress);

                    status &= 0x80;
                    if (status == 0x80)
                    {
                        if (++hangCount == BUS_ERROR_MAX_RETRY) throw new Exception("Controller is hanged! status: " + status.ToString("X"));
                        Thread.Sleep(1);
                    }
                }
                while (status == 0x80);



                // A bus error ends the read, as a thrown status does.
                if (GetSmbusStatus() == ERR_BUS_ERROR) throw new Exception(string.Format("Bus error! device address:{0:x2} ", deviceAddress));

                byte tmp;
                //
                byte[] readData = new byte[numberOfBytes];
                //
                for (int i = 0; i < numberOfBytes; i++)
                {

                    // Bit 5 is set just before the final byte: at i == 2 when numberOfBytes is 3,
                    // and before the only byte when numberOfBytes is 1.
                    if (i == (numberOfBytes - 1))
                    {
                        tmp = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);
                        hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(tmp | SMB_HCTL_LAST_BYTE));
                    }

                    // Each byte gets its own 20 polls.
                    hangCount = 0;
                    do
                    {
                        status = this.hif.HTIOreadByte(smbaseAddress);
                        //
                        status &= 0x80;
                        if (status == 0x80)
                        {
                            if (++hangCount == BUS_ERROR_MAX_RETRY) throw new Exception("Controller is hanged! status: " + status.ToString("X"));
                            Thread.Sleep(1);
                        }
                    }
                    while (status == 0x80);

                    //Collect data
                    readData[i] = this.hif.HTIOreadByte(smbaseAddress + SMB_OFF_HBD);

                    // bClearSticky includes bit 0x80, the bit polled above, and is written after
                    // every byte.
                    hif.HTIOwriteByte(smbaseAddress, bClearSticky);
                }
                //
                tmp = hif.HTIOreadByte(smbaseAddress + SMB_OFF_HCTL);

                // Bit 5 is cleared again after the loop, even when numberOfBytes is 0 and it was
                // never set. That case returns an empty array after the start, the wait and the
                // status check have run.
                hif.HTIOwriteByte(smbaseAddress + SMB_OFF_HCTL, (byte)(tmp & ~SMB_HCTL_LAST_BYTE));

                SetI2cEnable(false);
                
                this.hif.HTIOwriteByte(smbaseAddress, bClearSticky);

                return readData;
            }
            catch (Exception ex)
            {
                // I2C is turned off on a failed read too, so later SMBus transactions do not run in it.
                SetI2cEnable(false);
                throw ex;
            }
        }
    }
}
