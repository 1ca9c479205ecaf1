/*
 * Checks CUcom return codes, where 0 means success and 1 means failure or refusal, both with and
 * without a Board stub. It also checks how device information is decoded and which revisions
 * CUpdateConfig accepts.
 */
using Xunit;

public class LinkTests {
  [Fact]
  public void LinkFailsWithoutBoard() {
    CUCom ucom = new CUCom();
    Assert.Equal( 1, ucom.UComConnect() );
    Assert.Equal( 1, ucom.UComDisconnect() );
    // With no link, a command returns 1 as well.
    Assert.Equal( 1, ucom.CmdMcuFlashEraseSector( 9 ) );
  }

  [Fact]
  public void ConnectedLinkRefusesSecondConnectAndPassesRefusals() {
    using( new Board() ) {
      CUCom ucom = Board.Connect();
      Assert.Equal( 1, ucom.UComConnect() );
      // The stub refuses to erase sector 0, and that refusal comes back as 1, while sector 9 is
      // erased.
      Assert.Equal( 1, ucom.CmdMcuFlashEraseSector( 0 ) );
      Assert.Equal( 0, ucom.CmdMcuFlashEraseSector( 9 ) );
      Assert.Equal( 0, ucom.UComDisconnect() );
      Assert.False( ucom.is_connected );
    }
  }

  [Fact]
  public unsafe void DeviceInfoDecodesVersions() {
    // Each byte of each value differs, so a wrong byte order or a swapped field would fail the
    // asserts below.
    using( new Board( "-b 0x12345678 -l 0x0A0B0C0D -v 0x01020304" ) ) {
      int pcb, ldr, sft;
      Assert.Equal( 0, Board.Connect().CmdGetDeviceInfo( &pcb, &ldr, &sft ) );
      Assert.Equal( 0x12345678, pcb );
      Assert.Equal( 0x0A0B0C0D, ldr );
      Assert.Equal( 0x01020304, sft );
    }
  }

  [Fact]
  public void CompatibilityAcceptsOnlyListedRevisions() {
    CUpdateConfig config = new CUpdateConfig();
    // Only 0, 100, 128 and 110 pass, and their neighbours fail.
    foreach( int pcb in new[] { 0, 100, 128, 110 } ) {
      Assert.True( config.IsCompatiblePcb( pcb ) );
    }
    foreach( int other in new[] { 1, 101, 127, 200, -1 } ) {
      Assert.False( config.IsCompatiblePcb( other ) );
    }
    Assert.True( config.IsCompatibleLdr( 0 ) );
    Assert.True( config.IsCompatibleLdr( 100 ) );
    // Revision 128 is accepted for the board but not for the loader.
    Assert.False( config.IsCompatibleLdr( 128 ) );
    Assert.False( config.IsCompatibleLdr( 101 ) );
  }

  [Fact]
  public unsafe void PldConfigurationAndExitAreAnswered() {
    using( new Board() ) {
      CUCom ucom = Board.Connect();
      // Status starts at 9, so reading 0 shows that the call wrote it.
      byte status = 9;
      Assert.Equal( 0, ucom.CmdPldCfgStart() );
      Assert.Equal( 0, ucom.CmdPldCfgStatus( &status ) );
      Assert.Equal( 0, status );
      Assert.Equal( 0, ucom.CmdPldCfgWriteBlock( new byte[256], 256 ) );
      Assert.Equal( 0, ucom.CmdPldCfgStatus( &status ) );
      // After one written block, the status reads 1.
      Assert.Equal( 1, status );
      Assert.Equal( 0, ucom.CmdUComExit() );
    }
  }
}
