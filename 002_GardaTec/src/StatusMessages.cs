using System;

/// <summary>How a message of the status bar or a message box behaves.</summary>
public enum MessageSeverity
{
	None = 0,
	Warning,
	/// <summary>The message stays only while it is the current one: the next message replaces it instead of queueing behind it.</summary>
	CurrentOnly,
}

/// <summary>
/// How a message is shown: the kind of report (its icon), its severity, and an optional action the
/// message offers as a link (Text, run by Action).
/// </summary>
public class ActionPrompt
{
	/// <summary>The icon of the message.</summary>
	public StatusReportType qvr1 { get; set; }

	public MessageSeverity ngn2 { get; set; }

	public string Text { get; set; }

	public Action Action { get; set; }
}

/// <summary>An author of edits that groups them into one undo step (a replace-all, an edit of a text view, an undone prompt).</summary>
public interface IEditTransaction
{
}

/// <summary>Marks the author of the edits of one transaction of a text view.</summary>
public interface ITransactionTag
{
}
