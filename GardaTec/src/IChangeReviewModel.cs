using System;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The review of the changes an AI edit made to a document, as the editor's changeset bar uses it.
/// </summary>
public interface IChangeReviewModel
{
	string DocumentPath { get; }
	int PendingCount { get; }
	bool IsSupported { get; }
	bool ShowSplitView { get; set; }
	event EventHandler SplitViewChanged;
	event EventHandler ChangesChanged;
	void NavigateTo(bool previous, SourceCoordinates? position = null);
	void CompleteSelected(bool reject);
	void Finish(ChangeScope scope);
	void FinishAndRevert(ChangeScope scope);
}

/// <summary>
/// A review whose changes in a range of the document can be accepted or rejected together.
/// </summary>
public interface ReviewModelBase
{
	void ResolveRange(SourceRange range, bool reject);
}

/// <summary>
/// A changeset that can be written to a file to be looked at later.
/// </summary>
public interface IExportableChangeset
{
	void Export(string path);
}

/// <summary>Called when a changeset is finished (its changes confirmed or reverted).</summary>
public delegate void ChangesetListener(Changeset changeset, ChangeScope scope);
