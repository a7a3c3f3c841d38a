using System;

/// <summary>
/// An editor that an extension (a language plug-in, the AI session bar) can place bars in: a bar is
/// a control shown above or beside the text.
/// </summary>
public interface IEditorBarHost
{
	IEditorExtension Source { get; }

	/// <summary>Shows the control as a bar; disposing the result removes it.</summary>
	IDisposable AttachToElement(object element, bool placeFirst);

	void FocusEditor();
}

/// <summary>
/// The bars an extension placed in one editor; disposing it removes them.
/// </summary>
public interface IBarSubscription : IDisposable
{
}
