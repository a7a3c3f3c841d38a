using System;
using Dravidor.ObjectSystem;

/// <summary>
/// Reports status and errors on behalf of an object of the command tree (a document, a tool window,
/// a service) to the shell of that tree, and creates the nodes that such objects live in.
/// </summary>
public static class ErrorReporter
{
	/// <summary>
	/// The node of a source: the source itself when it is a node, else the node it lives in.
	/// </summary>
	static ISystematicNode NodeOf(object source) => source as ISystematicNode ?? (source as IFocusAware)?.SystematicNode;

	static IHostShell ShellOf(ISystematicNode node) => node?.GetRunner()?.Shell;

	/// <summary>
	/// Raises a status report of the source, tagged with a category, in the log of its shell.
	/// A source outside any command tree has nowhere to report to.
	/// </summary>
	public static void ReportStatus<T>(object source, T category, string message, LogFlags flags) where T : Enum
	{
		var node = NodeOf(source);
		ShellOf(node)?.Log(node, category, message, flags);
	}

	/// <summary>
	/// Logs an exception that the source recovered from, with what it was doing.
	/// </summary>
	public static void ReportException(object source, Exception exception, string message)
	{
		var node = NodeOf(source);
		ShellOf(node)?.LogError(node, message, exception, ErrorCategory.General);
	}

	public static SystematicScope CreateChild(SystematicScope parent, string name) => parent.AddChild(name);
}
