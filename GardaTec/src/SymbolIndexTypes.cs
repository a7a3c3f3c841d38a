using System;
using DravidorDevTools.Documents;

/// <summary>
/// A set of symbols the symbol windows search: the index being built (IndexBuilder) or the
/// results of a search session (IndexSource). It reports its progress and can be stopped.
/// </summary>
public interface ISymbolSet
{
	/// <summary>Progress while building; null when done without warnings.</summary>
	StatusReport Status { get; }

	void RequestCancel();

	/// <summary>Cancels and waits up to the given time; false when it is still running after it.</summary>
	bool WaitForCompletion(int milliseconds);
}

/// <summary>
/// One use of a language's symbol index by an IndexBuilder: OpenSession opens the session the index is
/// read and updated through, NotifyCancelled wakes anything waiting on it when the build is cancelled.
/// Disposing it releases the index for the next operation.
/// </summary>
public interface IndexOperation : IDisposable
{
	IndexSession OpenSession();
	void NotifyCancelled();
}

/// <summary>
/// Updates an index: GetKnownDocuments lists the documents the index knows (null: walk the projects), IsCurrent tells
/// whether a document's entry is current, BeginDocument starts the entries of a document (replacing its old
/// ones) and RecordSettings records the settings the index was built with.
/// </summary>
public interface IndexWriter : IDisposable
{
	DocumentPath[] GetKnownDocuments();
	bool IsCurrent(DocumentRecord record);
	FileIndex BeginDocument(DocumentRecord document);
	void RecordSettings(DravidorDevTools.Parsing.SemanticOutline.ParserSettings settings);
}

/// <summary>The entries of one document being written: AddSymbol adds a symbol, Commit commits them.</summary>
public interface FileIndex : IDisposable
{
	void AddSymbol(IndexableName name, IndexEntryKind kind);
	void Commit();
}

/// <summary>What an index entry records about a symbol at its place.</summary>
public enum IndexEntryKind
{
	Definition,
	Declaration,
	Reference,
}

/// <summary>Flags of an outline node that tell how editors and the index treat it.</summary>
[Flags]
public enum EditorExtensionFlags
{
	None = 0,
	/// <summary>The node stands for a construct whose inside was not parsed (a stub); its children are not indexed.</summary>
	StubOutline = 1,
	/// <summary>The node can be folded in the editor.</summary>
	Collapsible = 2,
}
