/// <summary>
/// Passes trace lines to the subscribed handlers. Callers compare mode, the debug level, with 1-3
/// before writing a line.
/// </summary>
public class CMessenger {
  public byte mode;

  public event DWriteLineHandler WriteLineHandler;

  public void WriteLine( string str ) {
    if( WriteLineHandler != null ) {
      WriteLineHandler( str );
    }
  }
}
