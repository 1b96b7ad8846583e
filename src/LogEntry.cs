namespace CyreBex.WsdlUtil.Gui;

/// <summary>
/// One line of the progress log.
/// </summary>
/// <param name="Text">The message text.</param>
/// <param name="Kind">What kind of message it is, so it can be coloured.</param>
public sealed record LogEntry(string Text, LogKind Kind)
{
	/// <summary>
	/// Both flags are derived from Kind, so they can never disagree with it.
	/// </summary>
	public bool IsError => Kind == LogKind.Error;

	public bool IsSuccess => Kind == LogKind.Success;
}
