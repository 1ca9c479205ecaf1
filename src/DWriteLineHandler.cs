/// <summary>
/// Signature of a handler that takes one line of text, which Form1's tracer methods match.
/// </summary>
public delegate void DWriteLineHandler( string str );
