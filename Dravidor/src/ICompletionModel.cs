using System;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The model of a completion popup shown over an editor: the editor passes it the caret moves,
/// typed characters and navigation keys while the popup is open, and closes the popup when it asks
/// to.
/// </summary>
public interface ICompletionModel : IDisposable
{
	/// <summary>The popup's view.</summary>
	object Control { get; }

	event Action CloseRequested;

	void OnCaretMoved(SourceCoordinates caret);

	InterceptResult OnCharacterIntercepted(char ch);

	/// <summary>True when the popup used the key (moving the selection, committing).</summary>
	bool OnCompletionKeyIntercepted(CompletionKey key);

	void CommitSelection();

	void RefilterCollection();
}

/// <summary>
/// Asks an editor to show a completion popup at a position of its text.
/// </summary>
public class CompletionPopupRequest
{
	public CompletionPopupRequest(ICompletionModel model, SourceCoordinates anchor)
	{
		Model = model;
		Anchor = anchor;
	}

	public ICompletionModel Model { get; }

	/// <summary>Where the completed text starts; the popup opens below it.</summary>
	public SourceCoordinates Anchor { get; }
}

/// <summary>The navigation keys that a completion popup takes from the editor while it is open.</summary>
public enum CompletionKey
{
	Up,
	Down,
	PageUp,
	PageDown,
	Home,
	End,

	MoveUp = Up,
	MoveDown = Down,
}

/// <summary>
/// What a completion popup did with a character or key it intercepted: whether the key was
/// handled (the editor does not type it), whether the event is cancelled altogether, and whether
/// the key is consumed by the commit (a Tab that commits is not inserted).
/// </summary>
public struct InterceptResult
{
	public bool MarkHandled;
	public bool ShouldCancelEvent;
	public bool ConsumeKey;

	public bool Handled => MarkHandled || ShouldCancelEvent || ConsumeKey;
}
