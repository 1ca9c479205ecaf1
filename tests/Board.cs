using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// Windows Forms under Mono is not thread-safe, and every test shares the one serial line.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

/// <summary>
/// Runs stubs/device, the board's stand-in, for one test; Dispose stops it.
/// </summary>
sealed class Board : IDisposable {
  [DllImport( "libc" )]
  static extern int kill( int pid, int sig );

  readonly Process process;

  public Board( string args = "" ) {
    string dir = AppDomain.CurrentDomain.BaseDirectory;
    while( !File.Exists( Path.Combine( dir, "stubs", "device" ) ) ) {
      dir = Path.GetDirectoryName( dir );
    }
    ProcessStartInfo info = new ProcessStartInfo( Path.Combine( dir, "stubs", "device" ), args );
    info.UseShellExecute = false;
    info.RedirectStandardOutput = true;
    process = Process.Start( info );
    // The first line comes once the port is linked; the rest is drained so the device never blocks.
    process.StandardOutput.ReadLine();
    process.StandardOutput.ReadToEndAsync();
  }

  /// <summary>
  /// A new link to the board, connected.
  /// </summary>
  public static CUCom Connect() {
    CUCom ucom = new CUCom();
    Assert.Equal( 0, ucom.UComConnect() );
    return ucom;
  }

  public static byte[] ReadMcuFlash( CUCom ucom, int addr, int size ) {
    byte[] data = new byte[size];
    byte[] block = new byte[256];
    for( int done = 0; done < size; done += 256 ) {
      Assert.Equal( 0, ucom.CmdMcuFlashReadInit( addr + done ) );
      Assert.Equal( 0, ucom.CmdMcuFlashRead( block, 256 ) );
      Array.Copy( block, 0, data, done, Math.Min( 256, size - done ) );
    }
    return data;
  }

  public static byte[] ReadDataFlash( CUCom ucom, int addr, int size ) {
    byte[] data = new byte[size];
    byte[] block = new byte[256];
    for( int done = 0; done < size; done += 256 ) {
      Assert.Equal( 0, ucom.CmdDFlashReadInit( addr + done, Math.Min( 256, size - done ) ) );
      Assert.Equal( 0, ucom.CmdDFlashRead( block, 256 ) );
      Array.Copy( block, 0, data, done, Math.Min( 256, size - done ) );
    }
    return data;
  }

  public static unsafe int SoftwareVersion( CUCom ucom ) {
    int pcb, ldr, sft;
    Assert.Equal( 0, ucom.CmdGetDeviceInfo( &pcb, &ldr, &sft ) );
    return sft;
  }

  public void Dispose() {
    kill( process.Id, 15 );
    process.WaitForExit();
  }
}
