using System;

public class CUpdateMcuFlash
{
    // Defaults:

    static int default_data_buf_offset = 64 * 1024;

    /// <summary>
    /// Flash writes start at the start address of sector 9.
    /// </summary>
    static int default_mcu_flash_offset = 64 * 1024;

    /// <summary>
    /// Matches the 256-byte data field of CmdMcuFlashWrite and CmdMcuFlashRead. A larger block
    /// would overrun their buffers.
    /// </summary>
    static int default_block_size = 256;

    /// <summary>
    /// The start of sector 27, the last entry in the table. The version stamp lives there.
    /// </summary>
    static int default_mcu_flash_special_block_offset = 512000;

    // Object for console messages
    public CMessenger messenger = new CMessenger();

    /// <summary>
    /// LPC23xx flash sector info
    /// </summary>
    public CLpc2368SectorInfo SectorInfo;

    /// <summary>
    /// UCCom object
    /// </summary>
    public CUCom UCom = null;

    /// <summary>
    /// Pointer to update data
    /// </summary>
    private byte[] data = null;

    /// <summary>
    /// Update steps total count.
    /// </summary>
    public int steps_total;
    /// <summary>
    /// Update steps remain count.
    /// </summary>
    public int steps_remains;
    /// <summary>
    /// Update bytes remain count.
    /// </summary>
    private int bytes_remains;
    /// <summary>
    /// Update buffer offset for routines.
    /// </summary>
    private int buf_addr;
    /// <summary>
    /// LPC23xx flash address.
    /// </summary>
    private int flash_addr;

    /// <summary>
    /// CUpdateMcuFlash Constructor
    /// </summary>
    public CUpdateMcuFlash()
    {
        SectorInfo = new CLpc2368SectorInfo();
    }

    /// <summary>
    /// Convert LPC23xx flash address to index of sector.
    /// </summary>
    /// <returns>Sector index.</returns>
    /// <param name="_addr">LPC23xx flash address.</param>
    private int McuFlashAddrToSector(int _addr)
    {
        int sector;
        Tsector_info info;

        for (sector = 0; sector < SectorInfo.data.Length; sector++)
        {
            info = SectorInfo.data[sector];
            if ((_addr >= info.start_addr) && (_addr < (info.start_addr + info.size)))
            {
                return (info.sector_number);
            }
        }
        // An address outside the table maps to sector 0. Erasing there would hit a sector below
        // the update area.
        return (0);
    }

    /// <summary>
    /// Check if addres is start of the sector.
    /// </summary>
    /// <returns>1 - its start of the new sector. 0 - its wasn't new sector.</returns>
    /// <param name="_addr">LPC23xx flash address.</param>
    private byte McuFlashIsNewSector(int _addr)
    {
        int sector;
        for (sector = 0; sector != this.SectorInfo.data.Length; sector++)
        {
            if (_addr == this.SectorInfo.data[sector].start_addr)
            {
                return (1);
            }
        }
        return (0);
    }

    /// <summary>
    /// Write special mark to MCU flash.
    /// </summary>
    /// <returns>Function result.</returns>
    /// <param name="_val">Mark value.</param>
    private byte MakeSpecialMark(int _val)
    {
        byte[] buffer = null;
        byte err_code;

        buffer = new byte[4];
        buffer[0] = (byte)(_val & 0x000000FF);
        buffer[1] = (byte)((_val & 0x0000FF00) >> 8);
        buffer[2] = (byte)((_val & 0x00FF0000) >> 16);
        buffer[3] = (byte)((_val & 0xFF000000) >> 24);
        // The whole sector 27 is erased and then only the first 4 bytes are written back.
        err_code = UCom.CmdMcuFlashEraseSector((byte)McuFlashAddrToSector(default_mcu_flash_special_block_offset));
        if (err_code != 0x00)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("CmdMcuFlashEraseSector in MakeSpecialMark call is FAILED"); }
            return (1);
        }
        err_code = UCom.CmdMcuFlashWrite((byte)McuFlashAddrToSector(default_mcu_flash_special_block_offset), default_mcu_flash_special_block_offset, buffer, 0, 4);
        if (err_code != 0x00)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("CmdMcuFlashWrite in MakeSpecialMark call is FAILED"); }
            return (1);
        }
        return (0);
    }

    /// <summary>
    /// Start runtime mcu flash update.
    /// </summary>
    /// <returns>Function result.</returns>
    /// <param name="_data">Pointer to data buffer.</param>
    /// <param name="_size">Size of data buffer.</param>
    public byte Start(byte[] _data, int _size)
    {
        if (messenger.mode >= 2) { messenger.WriteLine("Execute function CUpdateMcuFlash::Start"); }
        if (UCom == null)
        {
            return (1);
        }
        // The image must be longer than 64 KiB, because its first 64 KiB are skipped. Buffer
        // offset and flash offset are equal, so each image byte lands at its own address.
        if (_size <= default_data_buf_offset)
        {
            return (1);
        }
        data = _data;
        // The +1 adds a step even when the payload divides evenly. Example: 512 bytes gives 3
        // steps, and the last one writes a 0-byte block.
        steps_total = ((_size - default_data_buf_offset) / default_block_size) + 1;
        steps_remains = steps_total;
        bytes_remains = (_size - default_data_buf_offset);
        buf_addr = default_data_buf_offset;
        flash_addr = default_mcu_flash_offset;
        if (messenger.mode >= 2) { messenger.WriteLine("Total steps count = " + steps_total); }
        // The stamp is cleared to 0 before any sector is erased, so an interrupted update leaves
        // no version mark.
        if (MakeSpecialMark(0) != 0)
        {
            return (1);
        }
        return (0);
    }

    /// <summary>
    /// Step for runtime mcu flash update.
    /// </summary>
    /// <returns>Function result.</returns>
    public byte Step()
    {
        int block_size_cur;
        byte err_code;
        int i;
        byte[] data_inflash = null;

        if (messenger.mode >= 2) { messenger.WriteLine("Execute function CUpdateMcuFlash::Step"); }
        if (UCom == null)
        {
            return (1);
        }
        if (steps_remains == 0)
        {
            return (1);
        }
        if (bytes_remains < default_block_size)
        {
            block_size_cur = bytes_remains;
        }
        else
        {
            block_size_cur = default_block_size;
        }
        // A sector is erased only when a write reaches its first byte. This relies on flash_addr
        // moving in 256-byte steps from a sector start, which every table start allows.
        if (1 == McuFlashIsNewSector(flash_addr))
        {
            err_code = UCom.CmdMcuFlashEraseSector((byte)McuFlashAddrToSector(flash_addr));
            if (err_code != 0x00)
            {
                if (messenger.mode >= 2) { messenger.WriteLine("CmdMcuFlashEraseSector call is FAILED"); }
                return (1);
            }
        }
        if (data == null)
        {
            return (1);
        }
        if (messenger.mode >= 2)
        {
            messenger.WriteLine("flash_addr = 0x" + flash_addr.ToString("X8"));
            messenger.WriteLine("buf_addr = 0x" + buf_addr.ToString("X8"));
            messenger.WriteLine("block_size = " + block_size_cur);
        }
        err_code = UCom.CmdMcuFlashWrite((byte)McuFlashAddrToSector(flash_addr), flash_addr, data, buf_addr, block_size_cur);
        if (err_code != 0x00)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("CmdMcuFlashWrite call is FAILED"); }
            return (1);
        }
        err_code = UCom.CmdMcuFlashReadInit(flash_addr);
        if (err_code != 0x00)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("CmdMcuFlashReadInit call is FAILED"); }
            return (1);
        }
        data_inflash = new byte[block_size_cur];
        err_code = UCom.CmdMcuFlashRead(data_inflash, block_size_cur);
        if (err_code != 0x00)
        {
            if (messenger.mode >= 2) { messenger.WriteLine("CmdMcuFlashRead call is FAILED"); }
            return (1);
        }
        // Each block is read back and compared with the source. The first difference fails the
        // step without advancing, so calling again retries the same block.
        for (i = 0; i != block_size_cur; i++)
        {
            if (data_inflash[i] != data[buf_addr + i])
            {
                return (1);
            }
        }
        // The counters advance only after verification, so a failed Step can be repeated.
        steps_remains--;
        bytes_remains = bytes_remains - block_size_cur;
        flash_addr = flash_addr + block_size_cur;
        buf_addr = buf_addr + block_size_cur;
        if (messenger.mode >= 2) { messenger.WriteLine("bytes_remains = " + bytes_remains); }
        return (0);
    }

    /// <summary>
    /// Finish runtime mcu flash update.
    /// </summary>
    /// <returns>Function result</returns>
    /// <param name="_sft_ver">_sft_ver.</param>
    public byte Finish(int _sft_ver)
    {
        if (messenger.mode >= 2) { messenger.WriteLine("UpdateMcuFlash finish:"); }
        // The stamp is written last, so a version mark appears only after the caller has finished
        // the steps.
        if (MakeSpecialMark(_sft_ver) != 0)
        {
            return (1);
        }
        return (0);
    }
}
