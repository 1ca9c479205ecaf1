/// <summary>
/// Sector struct 
/// </summary>
public class Tsector_info
{
    /// <summary>
    /// Sizes and addresses are in bytes; McuFlashAddrToSector counts an address as inside when
    /// start_addr &lt;= addr &lt; start_addr + size, and returns sector_number rather than the
    /// array index.
    /// </summary>
    public int sector_number, start_addr, size;

    /// <summary>
    /// Sector info constructor
    /// </summary>
    /// <param name="_sector_number">_sector_number.</param>
    /// <param name="_start_addr">_start_addr.</param>
    /// <param name="_size">_size.</param>
    public Tsector_info(int _sector_number, int _start_addr, int _size)
    {
        sector_number = _sector_number;
        start_addr = _start_addr;
        size = _size;
    }
}

/// <summary>
/// LPC2368 flash sector table
/// </summary>
public class CLpc2368SectorInfo
{
    public Tsector_info[] data;
    public CLpc2368SectorInfo()
    {
        // Entries run contiguously in address order, so each start_addr equals the previous start
        // plus its size, e.g. 458752 + 32768 = 491520 for entry 13.
        data = new Tsector_info[19];
        // Address 65536 is where Step begins writing, so the first step maps to sector 9 and
        // erases it.
        data[0] = new Tsector_info(9, 65536, 32768);
        data[1] = new Tsector_info(10, 98304, 32768);
        data[2] = new Tsector_info(11, 131072, 32768);
        data[3] = new Tsector_info(12, 163840, 32768);
        data[4] = new Tsector_info(13, 196608, 32768);
        data[5] = new Tsector_info(14, 229376, 32768);
        data[6] = new Tsector_info(15, 262144, 32768);
        data[7] = new Tsector_info(16, 294912, 32768);
        data[8] = new Tsector_info(17, 327680, 32768);
        data[9] = new Tsector_info(18, 360448, 32768);
        data[10] = new Tsector_info(19, 393216, 32768);
        data[11] = new Tsector_info(20, 425984, 32768);
        data[12] = new Tsector_info(21, 458752, 32768);
        // From here the sectors shrink to 4096 bytes.
        data[13] = new Tsector_info(22, 491520, 4096);
        data[14] = new Tsector_info(23, 495616, 4096);
        data[15] = new Tsector_info(24, 499712, 4096);
        data[16] = new Tsector_info(25, 503808, 4096);
        data[17] = new Tsector_info(26, 507904, 4096);
        // Sector 27 starts at 512000, the address MakeSpecialMark erases and then writes its
        // 4-byte mark to.
        data[18] = new Tsector_info(27, 512000, 4096);
    }
}
