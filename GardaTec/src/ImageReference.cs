using System.Threading;

/// <summary>
/// An image that an icon setting names, as a path or URI to load it from; a default reference
/// names none.
/// </summary>
public readonly struct ImageReference
{
	public readonly string Source;

	public ImageReference(string source)
	{
		Source = source;
	}
}

/// <summary>
/// Turns the image names of the icon settings into the images to load.
/// </summary>
public interface IImageResolver
{
	ImageReference ResolveImageSource(string name);
}

/// <summary>
/// A wait that a dialog shows until it is done (it polls IsDone): its title and text, and what
/// runs when the user cancels it. DoStart begins the awaited work.
/// </summary>
public abstract class SimpleWaitContext
{
	public ThreadStart CancelHandler { get; protected set; }
	public string Title { get; protected set; }
	public string Text { get; protected set; }
	public abstract bool IsDone { get; }
	protected abstract void DoStart();

	/// <summary>Begins the awaited work (the wait dialog calls it before it polls IsDone).</summary>
	public void Start() => DoStart();
}

/// <summary>
/// The parts of an open document that a debug session annotates, and the session's text on it.
/// </summary>
public interface IOpenedDocumentSegments
{
	SessionSegment GetSegment(int index);
	void RefreshSessionText();
}

/// <summary>
/// Decides whether a change to a document may be made.
/// </summary>
public interface IChangePolicy
{
	bool IsAllowed { get; }
}

/// <summary>
/// An object that adjusts the commands of its context menu before the menu is shown.
/// </summary>
public interface IContextMenuCustomizer
{
	void CustomizeContextMenu(ref IMenuElement[] items);
}
