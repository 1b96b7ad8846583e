namespace CyreBex.WsdlUtil.Gui;

/// <summary>
/// What kind of message a log line is, which decides its colour.
/// </summary>
public enum LogKind {
  Info,
  Error,
  Success
}
