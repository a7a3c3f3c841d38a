using System;
using DravidorDevTools.Documents;

/// <summary>
/// A document of the IDE as its views and services see it: its path, whether it has unsaved
/// changes, its state flags, and the events of its saves, renames and unsaved state.
/// </summary>
public interface DocumentInfo2
{
	DocumentPath FullPath { get; }
	bool IsUnsaved { get; }
	DocumentStateFlags StateFlags { get; }
	event TypedEventHandler<DocumentInfo2, EventArgs> Saved;
	event TypedEventHandler<DocumentInfo2, DocumentRenamedEventArgs> Renamed;
	event ChangeEventHandler<IProjectDocument> IsUnsavedChanged;

	/// <summary>The text of the document as its editor has it (with unsaved edits); null when no text view is open.</summary>
	ITextAdapter GetTextEditor();
}
