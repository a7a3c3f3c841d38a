/// <summary>
/// The content of a document window that is not a text file: it has a title, may hold unsaved
/// changes and saves them.
/// </summary>
public interface IDocument
{
	string Title { get; }
	bool IsUnsaved { get; }
	event ChangeEventHandler<IDocument> IsUnsavedChanged;
	void Save();
	/// <summary>The view that shows the document in its tab.</summary>
	object EmbeddedPresenter { get; }
	/// <summary>Tells the document that its tab was shown, focused, hidden or closed.</summary>
	void OnFocusStateChanged(FocusState state);
}
