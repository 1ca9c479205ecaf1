/// <summary>
/// Writes one image into a data flash region over the UCom link in fixed-size chunks and checks
/// each chunk by reading it back. A caller sets UCom, calls Start, calls Step until steps_remains
/// reaches zero or a step fails, and then calls Finish. For blocks 1 to 3, Start and Finish both
/// write a four-byte mark 1024 bytes below the region: Start writes zero and Finish writes the
/// caller's value. Each method other than the constructor returns 0 on success and 1 on failure.
/// </summary>
public class CUpdateDataFlash {
  public enum CFlagType {
    FLAG_OK = 0,
    FLAG_RESET_REQUEST = 1,
    FLAG_RESET = 2
  };

  public CMessenger messenger;
  // Current UCom communication interface
  public CUCom UCom;
  static int default_block_size = 256; // Suppose transmit over USB

  private byte[] data;
  public int steps_total; // Required count of steps to complete updating
  public int steps_remains; // Steps remains
  /// <summary>
  /// bytes_remains, buf_addr and flash_addr describe the next chunk: how much of the image is left,
  /// where the chunk starts in data and where it goes in flash.
  /// </summary>
  private int bytes_remains;
  private int buf_addr;
  private int flash_addr;

  public CUpdateDataFlash() {
    messenger = new CMessenger();
    UCom = null;
    data = null;
  }
  public byte MakeSpecialMark( uint _val, byte _block ) {
    byte[] data = null;
    data = new byte[4];
    // Stores the value little-endian, so 0x12345678 becomes the bytes 78 56 34 12.
    data[0] = (byte)((_val & 0x000000FF) >> 0);
    data[1] = (byte)((_val & 0x0000FF00) >> 8);
    data[2] = (byte)((_val & 0x00FF0000) >> 16);
    data[3] = (byte)((_val & 0xFF000000) >> 24);
    int flash_addr = 0;
    switch( _block ) {
    case 1:
      // The mark sits 1024 bytes below the address Start uses for the same block, so block 1 gives
      // 10240.
      flash_addr = 11264 - 1024;
    break;
    case 2:
      flash_addr = 274432 - 1024;
    break;
    case 3:
      flash_addr = 537600 - 1024;
    break;
    }
    if( UCom.CmdDFlashWrite( flash_addr, data, 0, 4 ) != 0 ) {
      return 1;
    }
    return 0;
  }

  public byte Start( byte[] _data, int _size, byte _block ) {
    if( messenger.mode >= 2 ) {
      messenger.WriteLine( "Execute function Start" );
    }
    if( UCom == null ) {
      return 1;
    } else if( _size == 0 ) {
      return 1; // Nothing to update
    } else if( _block > 3 ) {
      return 1; // Illegal block
    }
    data = _data;
    // The quotient plus one covers a partial last chunk: 600 bytes give 600 / 256 + 1 = 3 steps of
    // 256, 256 and 88 bytes.
    steps_total = _size / default_block_size + 1;
    steps_remains = steps_total;
    bytes_remains = _size;
    buf_addr = 0;
    switch( _block ) {
    case 1:
      flash_addr = 11264;
    break;
    case 2:
      flash_addr = 274432;
    break;
    case 3:
      flash_addr = 537600;
    break;
    }
    if( messenger.mode >= 2 ) {
      messenger.WriteLine( "Total steps count = " + steps_total );
    }
    if( MakeSpecialMark( 0x0000, _block ) != 0 ) {
      return 1;
    }
    return 0;
  }
  public byte Step() {
    if( messenger.mode >= 2 ) {
      messenger.WriteLine( "Execute function Step" );
    }
    int step_size;
    if( UCom == null ) {
      return 1;
    } else if( steps_remains == 0 ) {
      return 1;
    }
    if( bytes_remains < default_block_size ) {
      step_size = bytes_remains;
    } else {
      step_size = default_block_size;
    }
    if( data == null ) {
      return 1;
    }
    if( messenger.mode >= 2 ) {
      messenger.WriteLine( "Write " + step_size + " bytes, " + "addr=" + "0x" + flash_addr.ToString( "X8" ) );
    }
    if( UCom.CmdDFlashWrite( flash_addr, data, buf_addr, step_size ) != 0 ) {
      return 1;
    }
    // The chunk just written is read back and compared byte for byte, and any mismatch fails the
    // step.
    byte[] data_rd = null;
    if( UCom.CmdDFlashReadInit( flash_addr, step_size ) != 0 ) {
      if( messenger.mode >= 2 ) {
        messenger.WriteLine( "Prepare for read failed" );
      }
      return 1;
    }
    data_rd = new byte[step_size];
    if( UCom.CmdDFlashRead( data_rd, step_size ) != 0 ) {
      if( messenger.mode >= 2 ) {
        messenger.WriteLine( "Read failed" );
      }
      return 1;
    }
    for( int i = 0; i != step_size; i++ ) {
      if( data_rd[i] != data[buf_addr + i] ) {
        if( messenger.mode >= 2 ) {
          messenger.WriteLine( "Сheck error" );
        }
        return 1;
      }
    }
    // The counters advance only after a chunk is verified, so a failed Step leaves them pointing
    // at the same chunk.
    steps_remains--;
    bytes_remains -= step_size;
    flash_addr += step_size;
    buf_addr += step_size;
    return 0;
  }
  public byte Finish( uint _val, byte _block ) {
    if( messenger.mode >= 2 ) {
      messenger.WriteLine( "UpdateDFlash finish:" );
    }
    if( MakeSpecialMark( _val, _block ) != 0 ) {
      return 1;
    }
    return 0;
  }
  public byte SetFlag1( CFlagType _flag ) {
    byte[] data = null;
    if( messenger.mode >= 2 ) {
      messenger.WriteLine( "SetFlag1:" );
    }
    data = new byte[1];
    data[0] = (byte)_flag;
    if( UCom.CmdDFlashWrite( 512, data, 0, 1 ) != 0 ) {
      return 1;
    }
    return 0;
  }
  public byte SetFlag2( CFlagType _flag ) {
    byte[] data = null;
    if( messenger.mode >= 2 ) {
      messenger.WriteLine( "SetFlag2:" );
    }
    data = new byte[1];
    data[0] = (byte)_flag;
    if( UCom.CmdDFlashWrite( 513, data, 0, 1 ) != 0 ) {
      return 1;
    }
    return 0;
  }

}
