using System;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Interfaces;

/// <summary>
/// A document opened for structured editing by the AI assistant: the file and the place the edit
/// started at, the configuration it is parsed with, and the operations that change it.
/// </summary>
public interface StructuredEditingContext
{
	DocumentPath Path { get; }
	string Title { get; }
	/// <summary>The document is a temporary file, not a file of the workspace.</summary>
	bool IsTemporary { get; }
	/// <summary>Where the edit started.</summary>
	EditCursor Anchor { get; }
	ConfigurationState Options { get; }
	void ApplyEdit(IOverlayContent edit);
	/// <summary>Opens a file of the context as a text view that a structural edit changes.</summary>
	EditPatchResult BeginStructuralEdit(DocumentPath path, IEditorOwner owner, EditorMode mode);
	/// <summary>The path of a file named <paramref name="name"/> relative to <paramref name="basePath"/>; a new temporary file when no name is given.</summary>
	DocumentPath ResolvePath(string name = null, DocumentPath basePath = default);
	EditingParameters GetEditingParameters(DocumentPath path);
	/// <summary>Raised by the language service when settings or documents of the context change.</summary>
	event EventHandler<SettingsChangedEventArgs> DocumentsUpdated;
	/// <summary>The language of the document (the AI session's guidelines are filtered by it).</summary>
	string GetSessionID();
}
