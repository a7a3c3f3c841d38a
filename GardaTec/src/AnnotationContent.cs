using System;

/// <summary>
/// A short note shown beside a line or a frame: the stopping reason, the frame's position in
/// the stack, who controls the debugger.
/// </summary>
public interface AnnotationContent
{
	/// <summary>The icon shown before the text, or null.</summary>
	Enum Icon { get; }
	string Summary { get; }
	/// <summary>A note without text is not drawn.</summary>
	bool IsVisible() => !string.IsNullOrEmpty(Summary);
}

/// <summary>
/// The state of the debugged program as a status line shows it.
/// </summary>
public interface IControlStatus
{
	Enum Icon { get; }
	string Summary { get; }
}

/// <summary>
/// An entry that a debugger tool window lists with an icon and a text.
/// </summary>
public interface IToolWindowItem
{
	Enum Icon { get; }
	string Summary { get; }
}
