/*
 * Holds the settings of one update package: the accepted board and loader version lists, the
 * target software version, the reset-request switches and the names of the embedded firmware and
 * configuration images. The two Init methods copy one embedded resource into a byte array and
 * record its size. The caller then passes that array and size to a flash writer. Each load
 * replaces the earlier buffer of its kind, so one instance holds at most one program image and one
 * configuration image at a time.
 */
using System;

public class CUpdateConfig {
  public byte debug_level;

  int[] pcb_versions;
  int[] ldr_versions;
  public int    new_sft_version;
  public bool   request_reset_adv_user_settings;
  public bool   request_reset_user_settings;
  public bool   enduser_updater;
  public string mcu_prog_file_name;
  public string pld_cfg1_file_name;
  public string pld_cfg2_file_name;
  public string pld_cfg3_file_name;
  public byte[] mcu_prog_data;
  public int mcu_prog_data_size;
  public byte[] pld_cfg_data;
  public int pld_cfg_data_size;

  public CUpdateConfig() {
    debug_level = 1;
    // Version checks are exact matches against these lists, so IsCompatiblePcb(128) is true while
    // 129 is false.
    pcb_versions = new int[] { 0, 100, 128, 110 };
    ldr_versions = new int[] { 0, 100 };
    new_sft_version = 205;
    request_reset_adv_user_settings = false;
    request_reset_user_settings = false;
    enduser_updater = true;
    mcu_prog_file_name = "ate_menu.bin";
    mcu_prog_data = null;
    mcu_prog_data_size = 0;
    pld_cfg1_file_name = "ap_e1_1112.rbf";
    pld_cfg2_file_name = "ap_e1_1430.rbf";
    pld_cfg3_file_name = "ap_e1_5230.rbf";
    pld_cfg_data = null;
    pld_cfg_data_size = 0;
  }

  public bool IsCompatiblePcb( int _val ) {
    foreach( int val in pcb_versions ) {
      if( _val == val ) {
        return true;
      }
    }
    return false; 
  }
  public bool IsCompatibleLdr( int _val ) {
    foreach( int val in ldr_versions ) {
      if( _val == val ) {
        return true;
      }
    }
    return false; 
  }


  /// <summary>
  /// Returns 0 when the resource was read and 1 on any exception. A missing resource makes
  /// GetManifestResourceStream return null, so reading Length throws and the method returns 1.
  /// </summary>
  public byte UpdateMcuProgInit() {
    System.IO.Stream reader = null;
    String filename = mcu_prog_file_name;
    try {
      System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
      reader = assembly.GetManifestResourceStream( filename );
      mcu_prog_data_size = (int)reader.Length;
      mcu_prog_data = new byte[mcu_prog_data_size];
      System.Diagnostics.Debug.WriteLine( "File opened, total bytes count = " + mcu_prog_data_size );
      for( int i = 0; i != mcu_prog_data_size; i++ ) {
        mcu_prog_data[i] = (byte)reader.ReadByte();
      }
      reader.Close();
      return 0;
    } catch( Exception err ) {
      System.Diagnostics.Debug.WriteLine( "Error accessing resource, " + err.Message );
      return 1;
    }
  }

  public byte UpdatePldCfgInit( byte _cfg_n ) {
    System.IO.Stream reader = null;
    String filename = null;
    // A number other than 1, 2 or 3 leaves filename null, which makes the lookup below throw and
    // the method return 1.
    switch( _cfg_n ) {
    case 1:
      filename = pld_cfg1_file_name;
    break;
    case 2:
      filename = pld_cfg2_file_name;
    break;
    case 3:
      filename = pld_cfg3_file_name;
    break;
    }
    try {
      System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
      reader = assembly.GetManifestResourceStream( filename );
      pld_cfg_data_size = (int)reader.Length;
      pld_cfg_data = new byte[pld_cfg_data_size];
      System.Diagnostics.Debug.WriteLine( "File opened, total bytes count = " + pld_cfg_data_size );
      for( int i = 0; i != pld_cfg_data_size; i++ ) {
        pld_cfg_data[i] = (byte)reader.ReadByte();
      }
      reader.Close();
      return 0;
    } catch( Exception err ) {
      System.Diagnostics.Debug.WriteLine( "Error accessing resource, " + err.Message );
      return 1;
    }
  }

}
