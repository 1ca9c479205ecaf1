using System;
using System.IO.Ports;
using System.Text;

/// <summary>
/// Serial link to the board. Frames are device_id, the six serial-number bytes, the payload, then
/// one checksum byte, so a frame is always payload size plus 8 bytes. Every method returns 0 on
/// success and nonzero on failure.
/// </summary>
public class CUCom
{
    // Object for console messages
    public CMessenger messenger = new CMessenger();

    /// <summary>
    /// Object for COM port access
    /// </summary>
    public SerialPort serialPort1 = new SerialPort();

    /// <summary>
    /// UniCom device address
    /// </summary>
    public byte device_id = 0x14;

    /// <summary>
    /// UniCom device serial number
    /// </summary>
    private byte[] device_info_sn = new byte[6];
    /// <summary>
    /// Parsed from the six ASCII digits of the ID reply. It stays 0 when they do not parse.
    /// </summary>
    public int device_sn = 0;

    /// <summary>
    /// UniCom connection status
    /// </summary>
    public bool is_connected = false;

    /// <summary>
    /// Internal UniCom buffer
    /// </summary>
    private byte[] ucom_buf = new byte[4096];
    /// <summary>
    /// Code of the command execution
    /// </summary>
    private byte cmd_code;

    /// <summary>
    /// Constructor of class CUCom
    /// </summary>
    public CUCom()
    {
        /// Initialization of COM port basic parameters
        serialPort1.BaudRate = 115200;
        serialPort1.DataBits = 8;
        serialPort1.StopBits = StopBits.One;
        serialPort1.Handshake = Handshake.None; // Without hardware data flow control
        serialPort1.ReadBufferSize = 2048;
        // Each single-byte Read throws TimeoutException after 2 s of silence, so a missing reply
        // fails the frame instead of blocking forever.
        serialPort1.ReadTimeout = 2000;// Set read timeout to 2 sec
        serialPort1.WriteTimeout = 2000;// Set write timeout to 2 sec
    }

    /// <summary>
    /// Sum 8 least significtant bits of the whole array.
    /// </summary>
    /// <returns>Calculated value</returns>
    /// <param name="_buf">Function parameter _buf.</param>
    /// <param name="_nbytes">Function parameter _nbytes.</param>
    private byte UComCalcChecksum(byte[] _buf, int _nbytes)
    {
        // The sum wraps modulo 256 because byte addition is unchecked by default. Example: bytes
        // 0xF0 and 0x20 sum to 0x10.
        int i;
        byte sum;
        sum = 0;
        // The loop uses != rather than <, so _nbytes must lie between 0 and _buf.Length. A larger
        // count throws IndexOutOfRangeException.
        for (i = 0; i != _nbytes; i++)
        {
            sum += _buf[i];
        }
        return (sum);
    }

    /// <summary>
    /// Send synchronization command and wait for ID
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    private byte UComIdTx()
    {
        // Sends the bare one-byte device address as the probe. This byte has no frame or checksum.
        byte ret_val;

        if (messenger.mode >= 2) { messenger.WriteLine("Execute function UComIdTx"); }
        ucom_buf[0] = this.device_id;
        ret_val = 0;
        try
        {
            serialPort1.Write(ucom_buf, 0, 1);
        }
        catch (Exception ex)
        {
            if (messenger.mode >= 1) { messenger.WriteLine("Error:" + ex.Message); }
            ret_val = 0x01;
        }
        return (ret_val);
    }

    /// <summary>
    /// Receive the ID acknowledge with the device serial number
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    private byte UComIdAckRx()
    {
        int i;
        int cnt, cret;
        string sn_str = null;

        if (messenger.mode >= 2) { messenger.WriteLine("Execute function UComIdAckRx"); }
        // The ID reply is 9 bytes: the address, six ASCII serial-number digits and a checksum over
        // the first 8 bytes.
        cnt = 9;// COM port data
        try
        {
            cret = 0;
            while (cret < cnt)
            {
                // Read may return fewer bytes than requested, so the count accumulates until the
                // whole reply has arrived. A timeout exception ends the loop.
                cret = cret + serialPort1.Read(ucom_buf, cret, 1); // Reading the rest of the packet
            }
        }
        catch (Exception ex)
        {
            if (messenger.mode >= 1) { messenger.WriteLine("Error: " + ex.Message); }
            return (0x01);
        }
        if (messenger.mode >= 3)
        {
            for (i = 0; i != cnt; i++)
            {
                messenger.WriteLine("     " + "buf[" + i + "]=" + ucom_buf[i]);
            }
        }
        if (ucom_buf[0] != device_id) // The device ID does not match
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error: Device ID does not match"); }
            return (0x01);
        }
        if (ucom_buf[(cnt - 1)] != UComCalcChecksum(ucom_buf, (cnt - 1))) // CRC check error
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error: Checksum mismatch"); }
            return (0x01);
        }
        // The serial number is kept in its raw form because every later frame must carry these
        // same six bytes. UComFrameRx compares them byte for byte.
        for (i = 0; i != device_info_sn.Length; i++)// Copy recieved serial number
        {
            device_info_sn[i] = ucom_buf[(i + 1)];
        }
        sn_str = Encoding.ASCII.GetString(device_info_sn);
        try
        {
            // Any non-numeric byte makes this throw FormatException, so an ASCII reply that does
            // not parse rejects the port even when its checksum is correct.
            device_sn = Convert.ToInt32(sn_str);
        }
        catch (Exception)
        {
            device_sn = 0;
            if (messenger.mode >= 2) { messenger.WriteLine("Error: Invalid device S/N"); }
            return (0x01);
        }
        return (0);
    }

    /// <summary>
    /// Recieve UCom packet
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_data_size">Size of user data.</param>
    private byte UComFrameRx(byte[] _data, int _data_size)
    {
        int i;
        int cnt, cret;

        if (messenger.mode >= 3) { messenger.WriteLine("Execute function UComFrameRx"); }
        // The count is payload plus 8. Example: a 1-byte status reply is 9 bytes on the wire.
        cnt = _data_size + 8;// COM port data
        try
        {
            cret = 0;
            while (cret < cnt)
            {
                // Reads straight into the shared ucom_buf, so cnt must not exceed 4096, which
                // means _data_size must be at most 4088.
                cret = cret + serialPort1.Read(ucom_buf, cret, 1); // Reading the rest of the packet
            }
        }
        catch (Exception ex)
        {
            if (messenger.mode >= 1) { messenger.WriteLine("Error: " + ex.Message); }
            return (0x01);
        }
        if (this.messenger.mode >= 3)
        {
            for (i = 0; i != cnt; i++)
            {
                messenger.WriteLine("     " + "buf[" + i + "]=0x" + ucom_buf[i].ToString("X2"));
            }
        }
        if (ucom_buf[0] != device_id) // The device ID does not match
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error: ID does not match"); }
            return (0x01);
        }
        for (i = 0; i != device_info_sn.Length; i++)
        {
            if (ucom_buf[(i + 1)] != this.device_info_sn[i]) // The device serial number does not match
            {
                if (messenger.mode >= 2) { messenger.WriteLine("Error: S/N does not match"); }
                return (0x01);
            }
        }
        if (ucom_buf[(cnt - 1)] != UComCalcChecksum(ucom_buf, (cnt - 1))) // CRC check error
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error: Checksum mismatch"); }
            return (0x01);
        }
        // The payload starts at offset 7, after the address and the six serial-number bytes.
        Array.Copy(ucom_buf, 7, _data, 0, _data_size);
        return (0);
    }

    /// <summary>
    /// Transmit UCom packet
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_data_size">Size of data.</param>
    private byte UComFrameTx(byte[] _data, int _data_size)
    {
        int i, cnt;

        if (messenger.mode >= 3) { messenger.WriteLine("Execute function UComFrameTx"); }
        // Stale input is dropped before each send so that the next UComFrameRx starts on the reply
        // to this frame.
        serialPort1.DiscardInBuffer();
        // The frame is payload plus header plus checksum. Example: a 264-byte dflash write becomes
        // a 272-byte frame.
        cnt = _data_size + 8;// COM port data
        ucom_buf[0] = device_id;
        for (i = 0; i != device_info_sn.Length; i++)// Copy device serial number
        {
            ucom_buf[(i + 1)] = device_info_sn[i];
        }
        Array.Copy(_data, 0, ucom_buf, 7, _data_size);
        // The checksum covers every byte before it, header included.
        ucom_buf[(cnt - 1)] = UComCalcChecksum(ucom_buf, (cnt - 1));
        try
        {
            serialPort1.Write(ucom_buf, 0, cnt);
        }
        catch (Exception ex)
        {
            if (messenger.mode >= 1) { messenger.WriteLine("Error: " + ex.Message); }
            return (0x01);
        }
        if (messenger.mode >= 3)
        {
            for (i = 0; i != cnt; i++)
            {
                messenger.WriteLine("     " + "buf[" + i + "]=0x" + ucom_buf[i].ToString("X2"));
            }
        }
        return (0);
    }

    /// <summary>
    /// Sends syncronization marker.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    private byte UComSyncTx()
    {
        byte ret_val;
        int data_size;
        byte err_code;
        byte[] data = null;

        // The 100-byte array only supplies a buffer. A size of 0 makes the sync frame header plus
        // checksum only, 8 bytes.
        data_size = 100;
        data = new byte[data_size];
        if (messenger.mode >= 2) { messenger.WriteLine("Execute function UComSyncTx"); }
        err_code = UComFrameTx(data, 0);
        if (err_code != 0x00)
        {
            ret_val = 1;
        }
        else
        {
            ret_val = 0;
        }
        return (ret_val);
    }

    /// <summary>
    /// Recieve syncronization responce.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    private byte UComSyncAckRx()
    {
        int i;
        int data_size;
        byte err_code;
        byte[] data = null;

        data_size = 100;
        data = new byte[data_size];
        if (messenger.mode >= 2) { messenger.WriteLine("Execute function UComSyncAckRx"); }
        // The sync reply carries 6 payload bytes.
        err_code = UComFrameRx(data, 6);
        if (err_code != 0x00)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error: SYNC ACK recieve failed"); }
            return (1);
        }
        for (i = 0; i != device_info_sn.Length; i++)
        {
            // The board proves sync by returning the bitwise complement of each serial-number
            // byte.
            if (data[i] != (byte)(~device_info_sn[i]))
            {
                if (messenger.mode >= 2) { messenger.WriteLine("Error: SYNC ACK invalid"); }
                return (1);
            }
        }
        return (0);
    }

    /// <summary>
    /// Try to establish connection with UniCom on the particular serial port.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    /// <param name="_port">Serial port name (i.e. COM1).</param>
    private byte UComTryPort(String _port)
    {
        byte err_code;
        bool opened = true;

        // PortName may only be set while the port is closed. A failed try closes the port before
        // the next name is set.
        serialPort1.PortName = _port;// Set port name
        // Open serial port
        try
        {
            serialPort1.Open();
        }
        catch (Exception ex)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error:" + ex.Message); }
            opened = false;
        }
        if (opened)
        {
            // Connect sequence
            err_code = UComIdTx();
            if (err_code != 0x00)
            {
                if (messenger.mode >= 2) { messenger.WriteLine("Error: ID transmit failed"); }
            }
            else
            {
                err_code = UComIdAckRx();
                if (err_code != 0x00)
                {
                    if (messenger.mode >= 2) { messenger.WriteLine("Error: ID ACK recieve failed"); }
                }
                else
                {
                    // Returns with the port left open. UComConnect goes on to sync over this open
                    // port.
                    return (0);
                }
            }
        }
        // Close serial port in case of failure
        try
        {
            serialPort1.Close();
        }
        catch (Exception ex)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error:" + ex.Message); }
        }
        return (1);
    }

    /// <summary>
    /// Establish connection with UniCom for all serial ports.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    public byte UComConnect()
    {
        byte err_code;
        string[] ports = null;
        byte[] data = null;

        err_code = 0;
        data = new byte[100];
        if (messenger.mode >= 2) { messenger.WriteLine("Execute function UComConnect"); }
        // A second connect while linked returns failure instead of reprobing, because reprobing
        // would reopen the port.
        if (this.is_connected == true)
        {
            return (1);
        }
        // Get a list of serial port names
        ports = SerialPort.GetPortNames();
        if (ports.Length == 0)
        {
            if (this.messenger.mode >= 1) { messenger.WriteLine("COM ports not found"); }
            return (1);
        }
        if (this.messenger.mode >= 2)
        {
            messenger.WriteLine("Ports were found:");
            foreach (String port in ports)
            {
                messenger.WriteLine(port);
            }
        }
        // Looking for UniCom device
        foreach (String port in ports)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Try port: " + port); }
            // Ports are probed in GetPortNames order, and the first one that answers the ID probe
            // is used.
            err_code = UComTryPort(port);
            if (err_code == 0x00)
            {
                break; // A device is found
            }
        }
        if (err_code != 0x00)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Device not found"); }
            return (1);
        }
        if (messenger.mode >= 2) { messenger.WriteLine("Found device with S/N = " + this.device_sn); }
        // Let's try to synchronize
        err_code = UComSyncTx();
        if (err_code != 0)
        {
            try
            {
                // Close errors are ignored here, so the sync failure is what gets reported.
                serialPort1.Close();
            }
            catch (Exception)
            {
            }
            return (1);
        }
        err_code = UComSyncAckRx();
        if (err_code != 0)
        {
            try
            {
                serialPort1.Close();
            }
            catch (Exception)
            {
            }
            if (messenger.mode >= 2) { messenger.WriteLine("Cannot establish syncronization"); }
            return (1);
        }
        this.is_connected = true;
        if (messenger.mode >= 1) { messenger.WriteLine("Successfull connect"); }
        return (0);
    }

    /// <summary>
    /// Handle a disconnection link with UniCom device.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    public byte UComDisconnect()
    {
        byte err_code;

        if (messenger.mode >= 2) { messenger.WriteLine("Execute function UComDisconnect"); }
        if (this.is_connected == false)// Check if link is not connected by now
        {
            return (1);
        }
        // Send disconnect command
        err_code = CmdUComDisconnect();
        // Close port
        try
        {
            serialPort1.Close();
        }
        catch (Exception ex)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Error:" + ex.Message); }
            // If Close throws, is_connected stays true.
            return (1);
        }
        if (err_code > 0)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("Disconnect command failed"); }
        }
        this.is_connected = false;
        return (0);
    }

    /// <summary>
    /// UniCom Command Types
    /// </summary>
    public enum CUComCmdType
    {
        DATA_TX = 0x01,
        DATA_RX = 0x02
    }

    /// <summary>
    /// UniCom command execution
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    /// <param name="_type">_type.</param>
    /// <param name="_code">_code.</param>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_size">Data size for transmission or recieving.</param>
    public byte ExecCmd(CUComCmdType _type, byte _code, byte[] _data, int _size)
    {
        byte err_code;
        byte[] data = null;

        data = new byte[100];
        if (messenger.mode >= 2) { messenger.WriteLine("Execute function UComCmdExec"); }
        if (this.is_connected == false)
        {
            return (1);
        }
        // The code is kept so the handshake helpers can check that the board echoed its
        // complement.
        cmd_code = _code;
        data[0] = _code;
        // Step one of every command sends a 1-byte frame holding the command code. The data phase
        // selected by _type follows it.
        err_code = UComFrameTx(data, 0x01);
        if (err_code != 0x00)
        {
            return (1);
        }
        switch (_type)
        {
            case CUComCmdType.DATA_TX:
                {
                    // The error byte from the board passes up as 1, not as its own value.
                    err_code = UComCmdWithDataTx(_data, _size);
                    if (err_code != 0x00)
                    {
                        return (1);
                    }
                }
                break;
            case CUComCmdType.DATA_RX:
                {
                    err_code = UComCmdWithDataRx(_data, _size);
                    if (err_code != 0x00)
                    {
                        return (1);
                    }
                }
                break;
        }
        if (messenger.mode >= 2) { messenger.WriteLine("Successful command complete"); }
        return (0);
    }

    private byte UComCmdWithDataTx(byte[] _data, int _data_size)
    {
        byte err_code;
        byte[] data = null;

        data = new byte[10];
        if (messenger.mode >= 3) { messenger.WriteLine("Execute function UComCmdWithDataTx"); }
        err_code = UComFrameRx(data, 0x01);
        if (err_code != 0x00)
        {
            return (1);
        }
        // The board acknowledges a command by returning ~code. Example: code 0x20 is acknowledged
        // with 0xDF.
        if (data[0] != (byte)(~cmd_code))
        {
            return (1);
        }
        err_code = UComFrameTx(_data, _data_size);
        if (err_code != 0x00)
        {
            return (1);
        }
        err_code = UComFrameRx(data, 0x01);
        if (err_code != 0x00)
        {
            return (1);
        }
        if (messenger.mode >= 3) { messenger.WriteLine("Remote status = " + data[0]); }
        if (data[0] != 0x00)
        {
            // This is the status byte from the board after it handled the data. Any nonzero value
            // is the board's own error code.
            return (data[0]);
        }
        return (0);
    }

    private byte UComCmdWithDataRx(byte[] _data, int _data_size)
    {
        byte err_code;
        byte[] data = null;

        data = new byte[10];
        if (messenger.mode >= 3) { messenger.WriteLine("Execute function UComCmdWithDataRx"); }
        err_code = UComFrameRx(data, 0x01);
        if (err_code != 0x00)
        {
            return (1);
        }
        if (data[0] != (byte)(~cmd_code))
        {
            return (1);
        }
        err_code = UComFrameRx(_data, _data_size);
        if (err_code != 0x00)
        {
            return (1);
        }
        // err_code is always 0 here, so the host always acknowledges a received data frame with
        // status 0.
        data[0] = err_code;
        err_code = UComFrameTx(data, 0x01);
        if (err_code != 0x00)
        {
            return (1);
        }
        return (0);
    }

    /// <summary>
    /// Erase LPC23xx flash sector
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_sector">_sector.</param>
    public byte CmdMcuFlashEraseSector(byte _sector)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x20;
        buf_size = 1;
        buf = new byte[buf_size];
        buf[0] = _sector;
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// Write data to LPC23xx flash
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_sector">_sector.</param>
    /// <param name="_addr">_addr.</param>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_data_offset">Offset in buffer.</param>
    /// <param name="_data_size">Data size for transmission or recieving.</param>
    public byte CmdMcuFlashWrite(byte _sector, int _addr, byte[] _data, int _data_offset, int _data_size)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x21;
        // A fixed 261-byte payload: the sector, a 4-byte little-endian address and 256 data bytes.
        // When _data_size is below 256 the tail stays zero-filled and is still sent.
        buf_size = 0x100 + 5;
        buf = new byte[buf_size];
        buf[0] = _sector;
        // The address is little-endian. Example: 0x00010100 becomes 00 01 01 00.
        buf[1] = (byte)(_addr & 0x000000FF);
        buf[2] = (byte)((_addr & 0x0000FF00) >> 8);
        buf[3] = (byte)((_addr & 0x00FF0000) >> 16);
        buf[4] = (byte)((_addr & 0xFF000000) >> 24);
        // _data_size must be at most 256, or the copy overruns buf and throws.
        Array.Copy(_data, _data_offset, buf, 5, _data_size);
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// Read data from LPC23xx flash - initialize
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_addr">_addr.</param>
    public byte CmdMcuFlashReadInit(int _addr)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x22;
        buf_size = 4;
        buf = new byte[buf_size];
        buf[0] = (byte)(_addr & 0x000000FF);
        buf[1] = (byte)((_addr & 0x0000FF00) >> 8);
        buf[2] = (byte)((_addr & 0x00FF0000) >> 16);
        buf[3] = (byte)((_addr & 0xFF000000) >> 24);
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// Read data from LPC23xx flash
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_data_size">Data size for transmission or recieving.</param>
    public byte CmdMcuFlashRead(byte[] _data, int _data_size)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x23;
        // The board always sends 256 bytes. The caller gets the first _data_size of them, so
        // _data_size must be at most 256.
        buf_size = 0x100;
        buf = new byte[buf_size];
        err_code = ExecCmd(CUComCmdType.DATA_RX, command_code, buf, buf_size);
        Array.Copy(buf, 0, _data, 0, _data_size);
        return (err_code);
    }

    /// <summary>
    /// Write data to LPC23xx dflash
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_addr">_addr.</param>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_data_offset">Offset in buffer.</param>
    /// <param name="_data_size">Data size for transmission or recieving.</param>
    public byte CmdDFlashWrite(int _addr, byte[] _data, int _data_offset, int _data_size)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x2A;
        // Header of a 4-byte address and a 4-byte length, followed by up to 256 data bytes in a
        // fixed 264-byte payload.
        buf_size = 0x100 + 8;
        buf = new byte[buf_size];
        buf[0] = (byte)(_addr & 0x000000FF);
        buf[1] = (byte)((_addr & 0x0000FF00) >> 8);
        buf[2] = (byte)((_addr & 0x00FF0000) >> 16);
        buf[3] = (byte)((_addr & 0xFF000000) >> 24);
        buf[4] = (byte)(_data_size & 0x000000FF);
        buf[5] = (byte)((_data_size & 0x0000FF00) >> 8);
        buf[6] = (byte)((_data_size & 0x00FF0000) >> 16);
        buf[7] = (byte)((_data_size & 0xFF000000) >> 24);
        Array.Copy(_data, _data_offset, buf, 8, _data_size);
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// Read data from LPC23xx dflash - initialize
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_addr">_addr.</param>
    /// <param name="_data_size">Data size for transmission or recieving.</param>
    public byte CmdDFlashReadInit(int _addr, int _data_size)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x2B;
        buf_size = 8;
        buf = new byte[buf_size];
        buf[0] = (byte)(_addr & 0x000000FF);
        buf[1] = (byte)((_addr & 0x0000FF00) >> 8);
        buf[2] = (byte)((_addr & 0x00FF0000) >> 16);
        buf[3] = (byte)((_addr & 0xFF000000) >> 24);
        buf[4] = (byte)(_data_size & 0x000000FF);
        buf[5] = (byte)((_data_size & 0x0000FF00) >> 8);
        buf[6] = (byte)((_data_size & 0x00FF0000) >> 16);
        buf[7] = (byte)((_data_size & 0xFF000000) >> 24);
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// Read data from LPC23xx dflash
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_data_size">Data size for transmission or recieving.</param>
    public byte CmdDFlashRead(byte[] _data, int _data_size)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x2C;
        buf_size = 0x100;
        buf = new byte[buf_size];
        err_code = ExecCmd(CUComCmdType.DATA_RX, command_code, buf, buf_size);
        Array.Copy(buf, 0, _data, 0, _data_size);
        return (err_code);
    }

    /// <summary>
    /// Start payload configuration.
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    public byte CmdPldCfgStart()
    {
        int buf_size;
        byte[] buf = null;
        byte err_code;
        byte command_code;

        command_code = 0x30;
        buf_size = 0x1;
        buf = new byte[buf_size];
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// Write a block of payload configuration data.
    /// </summary>
    /// <returns>Error code where 0 is success</returns>
    /// <param name="_data">Pointer to data.</param>
    /// <param name="_data_size">Data size for transmission or recieving.</param>
    public byte CmdPldCfgWriteBlock(byte[] _data, int _data_size)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x31;
        // A 4-byte length prefix, then up to 256 bytes, in a fixed 260-byte payload.
        buf_size = 0x100 + 4;
        buf = new byte[buf_size];
        buf[0] = (byte)(_data_size & 0x000000FF);
        buf[1] = (byte)((_data_size & 0x0000FF00) >> 8);
        buf[2] = (byte)((_data_size & 0x00FF0000) >> 16);
        buf[3] = (byte)((_data_size & 0xFF000000) >> 24);
        Array.Copy(_data, 0, buf, 4, _data_size);
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// Get payload configuration status.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    /// <param name="_config_status">Pointer to status data.</param>
    public unsafe byte CmdPldCfgStatus(byte* _config_status)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x32;
        buf_size = 1;
        buf = new byte[buf_size];
        err_code = ExecCmd(CUComCmdType.DATA_RX, command_code, buf, buf_size);
        *_config_status = buf[0];
        return (err_code);
    }

    /// <summary>
    /// Get device info.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    /// <param name="_pcb_ver">Pointer to PCB version storing variable.</param>
    /// <param name="_ldr_ver">Pointer to Loader version storing variable.</param>
    /// <param name="_sft_ver">Pointer to Soft version storing variable.</param>
    public unsafe byte CmdGetDeviceInfo(int* _pcb_ver, int* _ldr_ver, int* _sft_ver)
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0x02;
        buf_size = 0xc;
        buf = new byte[buf_size];
        // The reply is three little-endian 32-bit words at offsets 0, 4 and 8. Each is assembled
        // high byte first by shifting.
        err_code = ExecCmd(CUComCmdType.DATA_RX, command_code, buf, buf_size);
        *_pcb_ver = buf[3];
        *_pcb_ver = *_pcb_ver << 8;
        *_pcb_ver += buf[2];
        *_pcb_ver = *_pcb_ver << 8;
        *_pcb_ver += buf[1];
        *_pcb_ver = *_pcb_ver << 8;
        *_pcb_ver += buf[0];

        *_ldr_ver = buf[7];
        *_ldr_ver = *_ldr_ver << 8;
        *_ldr_ver += buf[6];
        *_ldr_ver = *_ldr_ver << 8;
        *_ldr_ver += buf[5];
        *_ldr_ver = *_ldr_ver << 8;
        *_ldr_ver += buf[4];

        *_sft_ver = buf[11];
        *_sft_ver = *_sft_ver << 8;
        *_sft_ver += buf[10];
        *_sft_ver = *_sft_ver << 8;
        *_sft_ver += buf[9];
        *_sft_ver = *_sft_ver << 8;
        *_sft_ver += buf[8];
        return (err_code);
    }

    /// <summary>
    /// UniCom command 'disconnect'.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    public byte CmdUComDisconnect()
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0xf0;
        buf_size = 1;
        buf = new byte[buf_size];
        buf[0] = 0x00;
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }

    /// <summary>
    /// UniCom command 'exit'.
    /// </summary>
    /// <returns>Error code where 0 is success.</returns>
    public byte CmdUComExit()
    {
        byte[] buf = null;
        int buf_size;
        byte err_code;
        byte command_code;

        command_code = 0xf1;
        buf_size = 1;
        buf = new byte[buf_size];
        buf[0] = 0x00;
        err_code = ExecCmd(CUComCmdType.DATA_TX, command_code, buf, buf_size);
        return (err_code);
    }
}
