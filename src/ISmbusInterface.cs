namespace Intel.GALDETRO.Services.Smbus
{
    /// <summary>
    /// SMBUS I/O modes.
    /// </summary>
    public enum SMBUS_INTERFACE_TYPE : int
    {
        /// <summary>
        /// Chooses between the two SmbusInit overloads: memory-mapped uses a base address,
        /// IO-mapped takes none.
        /// </summary>
        IO_MAPPED = 0x00,
        MEMORY_MAPPED = 0x01
    }


    /// <summary>
    /// SMBUS operation commands.
    /// </summary>
    public enum SMBUSmode : int
    {
        /// <summary>
        /// Each value follows the method of the same name in ISmbusInterface, numbered 0 through
        /// 0x0B.
        /// </summary>
        QuickWR = 0x00,
        ByteW = 0x01,
        ByteR = 0x02,
        ByteDataW = 0x03,
        ByteDataR = 0x04,
        WordDataW = 0x05,
        WordDataR = 0x06,
        BlockW = 0x07,
        BlockR = 0x08,
        BlockProcess = 0x09,
        Process = 0x0A,
        I2CRead = 0x0B
    }



    /// <summary>
    /// Specifies SMBUS functions to be supported by any SMBUS specializations.
    /// </summary>
    public interface ISmbusInterface
    {

        /// <summary>
        /// Initialize the IO interface.The IO interface will be Memory-Mapped.
        /// </summary>
        /// <param name="controllerBaseAddress">SMBUS controller base address.</param>
        /// <returns>True:successful or False:failed.</returns>
        bool SmbusInit(ulong controllerBaseAddress);


        /// <summary>
        /// Initialize the IO interface.The IO interface will be IO-Mapped.
        /// </summary>
        /// <returns>True:successful or False:failed.</returns>
        bool SmbusInit();


        /// <summary>
        /// UnInitialize the IO interface.
        /// </summary>
        void SmbusUnInit();


        /// <summary>
        /// Quick write command - only WRITE A slave add in [7:1]of the data to lowest 7 bits of the SMBUS Transmit Slave Address register.<p/>
        /// SMBUS cycle sends the 7-bit address of the slave to be addressed and the desired command. The controller then sets the L_BYTE in the SMBUS Transmit Slave Address register to  indicate a write transaction. This command does not use the SMBUS Host Data or the SMBUS Command registers.
        /// </summary>
        /// <param name="devAddr">Address of the SMBUS device.</param>
        void QuickWR(byte devAddr);


        /// <summary>
        /// SMBUS cycle sends a 7-bit address in the upper seven bits of the SMBUS Transmit Slave Address register. It is the SMBUS controller job to drive the read / write bit, depending on the command and the current state. The SMBUS controller must set the read/write bit to zero on slave write transactions and must set the read/write bit to one on slave read transactions. The SMBUS controller sets the direction bit (bit 0) in the SMBUS Host Transmit Slave Address register to one to indicate a read transaction.The data received from the ISA bus is written to the host SMBUS host command register. The command register will contain the SMBUS command received from the ISA bus. The received data is an actuall one-byte write cmd from SMBUS ibterface.<p/>
        /// For a byte read, take the host data register bits 7-0 to obtain the received byte.
        /// </summary>
        /// <param name="devAddr">Address of the SMBUS device.</param>
        /// <returns>The received byte.</returns>
        byte ByteR(byte devAddr);


        /// <summary>
        /// SMBUS cycle sends a 7-bit address in the upper seven bits of the SMBUS Transmit Slave Address register. It is the SMBUS controller job to drive the read / write bit, depending on the command and the current state. The SMBUS controller must set the read/write bit to zero (always zero) on slave write transactions and must set the read/write bit to one on slave read transactions. The SMBUS controller sets the direction bit (bit 0) in the SMBUS Host Transmit Slave Address register to zero to indicate a write transaction. The host will drive the transmit character field of the SMBUS Host Data register from the source that requested the operation. No SMBUS Host Data register reads will take place. The SMBUS controller continues to write data from the transmit character field as long as the DO_SMB_CMD bit is held active by the host internal write or until indicated by the SMBUS Read Data register that the last character has been written.
        /// </summary>
        /// <param name="devAddr">Address of the SMBUS device.</param>
        /// <param name="devOffset">Command.</param>
        void ByteW(byte devAddr, byte devOffset);

        /// <summary>
        /// Sends one data byte to the given offset on the device.
        /// </summary>
        void ByteDataW(byte devAddr, byte devOffset, byte data);

        /// <summary>
        /// Reads one byte from the given offset on the device.
        /// </summary>
        byte ByteDataR(byte devAddr, byte devOffset);

        // I2C doesn't support this
        void WordDataW(byte devAddr, byte devOffset, byte data0, byte data1);

        // I2C doesn't support this
        byte[] WordDataR(byte devAddr, byte devOffset);

        /// <summary>
        /// The params array lets the caller pass the block bytes one by one or as a single array.
        /// </summary>
        void BlockWrite(byte devAddress, byte offset, params byte[] data);

        byte[] BlockRead(byte devAddress, byte offset);

        /// <summary>
        /// Sends the data block and returns the block the device gives back.
        /// </summary>
        byte[] BlockProcess(byte devAddress, byte offset, params byte[] data);

        /// <summary>
        /// Sends a command with two data bytes and returns the device's reply.
        /// </summary>
        byte[] Process(byte devAddress, byte cmd, byte data0, byte data1);

        /// <summary>
        /// Asks for numberOfBytes bytes starting at the offset.
        /// </summary>
        byte[] I2CRead(byte devAddr, byte offset, int numberOfBytes);

        /// <summary>
        /// Returns the status kept from the most recent operation; GetSmbusStatus reads the current
        /// one.
        /// </summary>
        byte GetLatestStatus();

        string GetLatestStatusDescription();

        void SmbusReset();

        byte GetSmbusStatus();

        /// <summary>
        /// Converts a status byte, such as one from GetSmbusStatus, into readable text.
        /// </summary>
        string GetSmbusStatusDescription(byte status);
    }

}
