using System;
using System.Linq;
using Dravidor.Core.Text;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The edits an AI step made to one document, under review (ChangeReviewModel's review session):
/// the diff they made, and ending the review by keeping (Finish) or reverting them. Finished is
/// raised when the review ends either way.
/// </summary>
public interface Changeset
{
	ChangeSet Diff { get; }

	event ChangesetListener Finished;

	/// <summary>Keeps the edits of the scope and ends the review.</summary>
	void Finish(ChangeScope scope);

	/// <summary>Reverts the edits of the scope and ends the review.</summary>
	void Revert(ChangeScope scope);

	/// <summary>Shows the start of the changes in the editor.</summary>
	void GoToStart();
}

/// <summary>Which changes a finished review covers, and what the editing session does next.</summary>
public abstract class ChangeScope
{
}

/// <summary>
/// All the changes of the review. With RunEditBlockValidation, the session checks the edit blocks
/// before it goes on; without, it opens the next file that has changes to review.
/// </summary>
public class ChangeSetConstants : ChangeScope
{
	public ChangeSetConstants(bool runEditBlockValidation)
	{
		RunEditBlockValidation = runEditBlockValidation;
	}

	public bool RunEditBlockValidation { get; }

	/// <summary>Every change of the review, the session moving on to the next file.</summary>
	public static readonly ChangeSetConstants AllChanges = new ChangeSetConstants(false);
}

/// <summary>What decides whether the user may edit a document now (e.g. not while an AI session is computing edits for it).</summary>
public interface IReviewableFile
{
	bool CanEditFile(ChangeSource source, params TextEdit[] edits);
}

/// <summary>
/// The owner of a structural edit of a document (SingleFileEditor, one file of an AI editing
/// session): it filters the user's edits, provides the session bars above the editor, and answers
/// whether an undo of its edits may go on.
/// </summary>
public interface IEditorOwner : IReviewableFile
{
	/// <summary>Raised when the session bars change.</summary>
	event EventHandler StateChanged;

	SessionBarViews GetViews();

	/// <summary>Asked before the user undoes the edits: true to undo, false to keep them, null if the question was not answered.</summary>
	bool? ConfirmUndo(MessageBoxService messageBoxes);

	/// <summary>Asked before the document's tab closes: the session's pending edits are confirmed first; true lets the tab close.</summary>
	bool ConfirmPendingSessionEdits();

	/// <summary>The document's editor goes away: the session is reset, unless the session itself is closing the editor.</summary>
	void RequestClose();
}

/// <summary>What colours the name of a file in a file tree (e.g. "+3 -1" for a file an AI session changed), and tells when that changes.</summary>
public interface HighlightSource
{
	ColoredTextBlockCollection GetBlocks();

	void AddChangedHandler(EventHandler handler);
}

/// <summary>
/// The summary of a change set as coloured blocks after a file's name: " +N" lines inserted, " -N"
/// lines removed and " ~N" lines changed in place (zero counts are left out). The blocks' types are
/// DiffTextKind values. A change set does not change once made, so neither do its blocks.
/// </summary>
public class DiffBlockBuilder
{
	readonly ChangeSet _Changes;
	event EventHandler DiffBlocksChanged;

	public DiffBlockBuilder(ChangeSet changes)
	{
		_Changes = changes;
	}

	public ColoredTextBlockCollection BuildDiffBlocks()
	{
		int inserted = 0, removed = 0, modified = 0;
		foreach (var change in _Changes?.Changes ?? Array.Empty<ChangeSet.DiffChange>())
		{
			if (change is ChangeSet.RangeChange range)
			{
				inserted += range.Range.NewLength;
				removed += range.Range.OldLength;
			}
			else if (change is ChangeSet.InsertedBlockChange)
				modified++;
		}
		var blocks = new[]
		{
			(Count: inserted, Text: " +", Kind: DiffTextKind.Inserted),
			(Count: removed, Text: " -", Kind: DiffTextKind.Deleted),
			(Count: modified, Text: " ~", Kind: DiffTextKind.Modified),
		}.Where(b => b.Count > 0).Select(b => new ColoredTextBlock(b.Text + b.Count, (int)b.Kind, 0)).ToArray();
		return new ColoredTextBlockCollection(typeof(DiffTextKind), null, blocks);
	}

	/// <summary>The handler is told when the blocks change (never for the blocks of a finished change set).</summary>
	public void SubscribeDiffBlocksChanged(EventHandler handler) => DiffBlocksChanged += handler;
}

/// <summary>
/// Something changed in the language service that documents under edit depend on: General for
/// a change of settings (the documents are parsed again), DocumentsReplaced when the documents themselves were
/// replaced (an AI session built on them must be reloaded).
/// </summary>
public abstract class SettingsChangedEventArgs : EventArgs
{
	public sealed class General : SettingsChangedEventArgs
	{
	}

	public sealed class DocumentsReplaced : SettingsChangedEventArgs
	{
	}
}
