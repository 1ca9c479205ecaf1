/*
 * Drives the flash writers through Start, then Step until steps_remains reaches zero, then Finish.
 * Board reads the flash back afterwards to check where the data landed. Start returns 1 on bad
 * input or when no link is set. The last test checks that CUpdateConfig loads each embedded image
 * by its number.
 */
using System.IO;
using System.Linq;
using Xunit;

public class WriterTests {
  [Fact]
  public void McuFlashStartRefusesShortImageAndMissingLink() {
    // UCom is never set here, so Start returns 1 even for a long image.
    Assert.Equal( 1, new CUpdateMcuFlash().Start( new byte[70000], 70000 ) );
    using( new Board() ) {
      CUpdateMcuFlash update = new CUpdateMcuFlash();
      update.UCom = Board.Connect();
      // An image of exactly 65536 bytes has nothing past that offset, and it is refused even with
      // a link.
      Assert.Equal( 1, update.Start( new byte[65536], 65536 ) );
    }
  }

  [Fact]
  public void McuFlashRunErasesWritesVerifiesAndMarks() {
    // The image is 98304 + 300 bytes long, so it reaches 300 bytes past 98304, the address written
    // as sector 10 below. The value i*7%251 repeats every 251 bytes, not every 256, so a block
    // written at the wrong offset shows up as a mismatch.
    byte[] image = Enumerable.Range( 0, 98304 + 300 ).Select( i => (byte)( i * 7 % 251 ) ).ToArray();
    using( new Board( "-v 204" ) ) {
      CUCom ucom = Board.Connect();
      // Old contents at the start of sectors 9 and 10: each must be erased when the run reaches it.
      Assert.Equal( 0, ucom.CmdMcuFlashWrite( 9, 65536, new byte[256], 0, 256 ) );
      Assert.Equal( 0, ucom.CmdMcuFlashWrite( 10, 98304, new byte[256], 0, 256 ) );
      CUpdateMcuFlash update = new CUpdateMcuFlash();
      update.UCom = ucom;
      Assert.Equal( 0, update.Start( image, image.Length ) );
      // The version reads 0 after Start and still 0 after every Step; only Finish stores 205.
      Assert.Equal( 0, Board.SoftwareVersion( ucom ) );
      while( update.steps_remains > 0 ) {
        Assert.Equal( 0, update.Step() );
      }
      Assert.Equal( 0, Board.SoftwareVersion( ucom ) );
      Assert.Equal( 0, update.Finish( 205 ) );
      Assert.Equal( 205, Board.SoftwareVersion( ucom ) );
      Assert.Equal( image.Skip( 65536 ), Board.ReadMcuFlash( ucom, 65536, image.Length - 65536 ) );
    }
  }

  [Fact]
  public void DataFlashStartRefusesEmptyImageAndUnknownBlock() {
    using( new Board() ) {
      CUpdateDataFlash update = new CUpdateDataFlash();
      update.UCom = Board.Connect();
      // A size of 0 is refused, and so is block 4.
      Assert.Equal( 1, update.Start( new byte[600], 0, 2 ) );
      Assert.Equal( 1, update.Start( new byte[600], 600, 4 ) );
    }
  }

  [Fact]
  public void DataFlashRunMarksSizeAndFlagsLandAt512And513() {
    byte[] image = Enumerable.Range( 0, 600 ).Select( i => (byte)i ).ToArray();
    using( new Board() ) {
      CUCom ucom = Board.Connect();
      CUpdateDataFlash update = new CUpdateDataFlash();
      update.UCom = ucom;
      Assert.Equal( 0, update.Start( image, image.Length, 2 ) );
      while( update.steps_remains > 0 ) {
        Assert.Equal( 0, update.Step() );
      }
      // The size is passed to Finish as uint.
      Assert.Equal( 0, update.Finish( (uint)image.Length, 2 ) );
      Assert.Equal( image, Board.ReadDataFlash( ucom, 274432, image.Length ) );
      // 600 is 0x258, so the size stored 1024 bytes before the image reads 58 02 00 00, low byte
      // first.
      Assert.Equal( new byte[] { 0x58, 0x02, 0, 0 }, Board.ReadDataFlash( ucom, 274432 - 1024, 4 ) );
      Assert.Equal( 0, update.SetFlag1( CUpdateDataFlash.CFlagType.FLAG_RESET_REQUEST ) );
      Assert.Equal( 0, update.SetFlag2( CUpdateDataFlash.CFlagType.FLAG_RESET ) );
      // Flag 1 lands at byte 512 as 1, for FLAG_RESET_REQUEST, and flag 2 at byte 513 as 2, for
      // FLAG_RESET.
      Assert.Equal( new byte[] { 1, 2 }, Board.ReadDataFlash( ucom, 512, 2 ) );
    }
  }

  [Fact]
  public void SettingsLoadTheEmbeddedImagesByNumber() {
    CUpdateConfig config = new CUpdateConfig();
    Assert.Equal( 0, config.UpdateMcuProgInit() );
    Assert.True( config.mcu_prog_data_size > 65536 );
    Assert.Equal( config.mcu_prog_data_size, config.mcu_prog_data.Length );
    string[] names = { config.pld_cfg1_file_name, config.pld_cfg2_file_name, config.pld_cfg3_file_name };
    for( byte n = 1; n <= 3; n++ ) {
      Assert.Equal( 0, config.UpdatePldCfgInit( n ) );
      MemoryStream resource = new MemoryStream();
      // names[n - 1] maps configuration n to the resource named in its field, and the whole
      // resource must match pld_cfg_data.
      typeof( CUpdateConfig ).Assembly.GetManifestResourceStream( names[n - 1] ).CopyTo( resource );
      Assert.NotEmpty( config.pld_cfg_data );
      Assert.Equal( resource.ToArray(), config.pld_cfg_data );
    }
    // Only numbers 1 to 3 load; 0 and 4 return 1.
    Assert.Equal( 1, config.UpdatePldCfgInit( 0 ) );
    Assert.Equal( 1, config.UpdatePldCfgInit( 4 ) );
  }
}
