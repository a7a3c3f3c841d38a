/*
 * Tracks one document's part in an AI editing session. It opens a structural editor for the path
 * and holds the changeset the session proposes for that file. It also turns session and changeset
 * events into property-change notifications for the bound bars. SetChangeset installs a changeset
 * and subscribes to its Finished event, and RangeChanged later clears it and moves the state on.
 * OnSessionChanged maps capability flags onto the properties to refresh. Once a close method sets
 * _closing, ConfirmPendingSessionEdits returns early and RequestClose skips its reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.Core.Text;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using ObroVex.Interfaces;
using ObroVex.Session;
using ObroVex.GUI;

public class SingleFileEditor : NotifyPropertyChangedImpl, IEditorOwner, IReviewableFile, HighlightSource
{
	public readonly DocumentPath Document;
	readonly AiEditSession2 sess;
	public AiEditSession Navigator => sess.ChatPanel;

	EditPatchResult _editor;
	public EditPatchResult Editor
	{
		get { return _editor; }
		private set { _editor = value; }
	}

	AIEditingSessionBar _sessionBar;
	AIEditingSessionBarHeader _sessionBarHeader;

	internal SingleFileEditor(AiEditSession2 session, DocumentPath path, StructuredEditingContext context, int temporaryIndex)
	{
		_showBar = true;
		Document = path;
		sess = session;
		_context = context;
		TemporaryIndex = temporaryIndex;
		// A non-negative temporaryIndex opens the document in Create mode and starts at NewFile. A
		// negative index uses OpenOrCreate and leaves the state at the enum default, Unconfirmed,
		// without raising a notification.
		if (temporaryIndex >= 0)
			Editor = _context.BeginStructuralEdit(Document, this, EditorMode.Create);
		else
			Editor = _context.BeginStructuralEdit(Document, this, EditorMode.OpenOrCreate);

		if (TemporaryIndex >= 0)
			State = SingleFileChangesState.NewFile;
	}

	public StatusReport StatusMessage => sess.StatusMessage;
	public bool CanGoBack => sess.ChatPanel.CanGoBack;
	public bool CanGoForward => sess.ChatPanel.CanGoForward;
	public AISessionState SessionState => sess.State;

	public ColoredTextBlockCollection DiffBlocks => _diffData?.BuildDiffBlocks();
	string _otherFilesHint;
	public string OtherFilesHint
	{
		get { return _otherFilesHint; }
		// Only EffectiveOtherFilesHint is notified, since that is the value that depends on this
		// field together with the session state.
		private set
		{
			_otherFilesHint = value;
			OnPropertyChanged(nameof(EffectiveOtherFilesHint));
		}
	}
	/// <summary>
	/// Outside the Reviewing state the hint is hidden as null, whatever OtherFilesHint holds.
	/// </summary>
	public string EffectiveOtherFilesHint => SessionState == AISessionState.Reviewing ? OtherFilesHint : null;

	public SessionBarViews GetViews()
	{
		if (_showBar)
		{
			// The WPF bars are made when the document's view first asks for them.
			if (_sessionBar == null)
			{
				_sessionBar = new AIEditingSessionBar(this);
				_sessionBarHeader = new AIEditingSessionBarHeader(this);
			}
			return new SessionBarViews(_sessionBarHeader, _sessionBar);
		}
		else return default(SessionBarViews);
	}


	private bool ShowBar
	{
		get { return _showBar; }
		set
		{
			// Listeners hear nothing when the value is unchanged, so repeated Execute
			// notifications with the same outcome stay silent.
			if (_showBar != value)
			{
				_showBar = value;
				OnPropertyChanged(nameof(ShowBar));
				StateChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler StateChanged;
	public event EventHandler DiffBlocksChanged;

	public string SuggestedEditSummary
	{
		get
		{
			// An error status returns null before the changeset is checked, so an error hides even
			// a pending proposal.
			if ((sess.ChatPanel.StatusMessage?.GetReportType() ?? StatusReportType.Undefined) == StatusReportType.Error)
				return null;

			if (ActiveChangeset == null)
				return "No new changes proposed to this file";

			// The count falls back to 0 when there is no diff or no edit array. With 3 edits the
			// text becomes the model name, then "is suggesting", then Pluralize(3, "edit",
			// Compact).
			var ch = ActiveChangeset.Diff?.GetEdits()?.Length ?? 0;
			var mod = sess.ChatPanel.LastRunSummary;
			if (_isNewFile)
				return mod.ModelName + " is suggesting to add this file";
			else
				return mod.ModelName + " is suggesting " + Pluralizer.Pluralize(ch, "edit", Pluralizer.CountFormat.Compact);
		}
	}

	SingleFileChangesState _state;
	public SingleFileChangesState State
	{
		get { return _state; }
		private set
		{
			_state = value;
			OnPropertyChanged(nameof(State));
			OnPropertyChanged(nameof(IsUnconfirmed));
		}
	}

	/// <summary>
	/// A proposed new file counts as unconfirmed as well, so it needs the same confirmation as
	/// edits.
	/// </summary>
	public bool IsUnconfirmed => State == SingleFileChangesState.Unconfirmed || State == SingleFileChangesState.NewFile;
	/// <summary>
	/// This is false until SetChangeset supplies a new-state reference. CanDiscard refuses while it
	/// is true.
	/// </summary>
	public bool HasUndoEdits => _newState?.HasEditsSince ?? false;

	public string ShortName => Document.FileName;
	public override string ToString() => ShortName;

	private Changeset ActiveChangeset;
	private DiffBlockBuilder _diffData;
	private IUndoStateReference _oldState, _newState;
	private bool _showBar;
	private bool _isNewFile;

	public bool CanEditFile(ChangeSource source, params TextEdit[] edits)
	{
		// While the session is busy, every edit is refused and a status-bar prompt links back to
		// the session.
		if (sess.IsIdle())
			return true;

		ShowPromptAboutOtherChanges("Cannot edit " + Document.FileName + " while computing AI-suggested edits.");
		return false;
	}

	private bool _closing;

	public bool ConfirmPendingSessionEdits()
	{
		// This always returns true. When the session is active it only raises the accept-or-revert
		// prompt, for example "Found 2 files ...".
		if (SessionState == AISessionState.Inactive || _closing)
			return true;

		var unconfirmed = sess.ModifiedFiles;

		var msg = "Found " + Pluralizer.Pluralize(unconfirmed.Length, "file", Pluralizer.CountFormat.Default) + " with unconfirmed AI edits. Would you like to confirm them and proceed with a new session?";

		sess.ConfirmAcceptOrRevert(msg);
		return true;
	}

	void ShowPromptAboutOtherChanges(string message)
	{
		// The workspace's status bar shows the message, with a link that views the session's changes.
		(sess.Model.IdeHost.Settings as StatusBarModel)?.ShowMessage(message, () => Navigator.EnsureSessionActive());
	}

	public bool? ConfirmUndo(MessageBoxService messageBoxService)
	{
		var mod = sess.ChatPanel.LastRunSummary.ModelName ?? "the AI";
		var result = messageBoxService.Ask("Do you want to undo all the changes proposed by " + mod + " and go back to editing the prompt?");
		// Only an explicit false skips the revert; true or null schedules RevertLastStep
		// asynchronously. Every path returns false.
		if (result == false)
			return false;

		sess.Model.Services.Async(() => sess.RevertLastStep(), DispatchPriority.Normal);
		return false;
	}

	public void OnSessionChanged(Capabilities args)
	{
		if (args.HasFlag(Capabilities.Write))
			OnPropertyChanged(nameof(SuggestedEditSummary));

		if (args.HasFlag(Capabilities.Read))
		{
			OnPropertyChanged(nameof(StatusMessage));
			OnPropertyChanged(nameof(CanGoBack));
			OnPropertyChanged(nameof(CanGoForward));
			OnPropertyChanged(nameof(SessionState));
			OnPropertyChanged(nameof(SuggestedEditSummary));
			OnPropertyChanged(nameof(EffectiveOtherFilesHint));
		}

		if (args.HasFlag(Capabilities.Delete))
		{
			// With two other modified files the hint becomes "+" followed by Pluralize(2, "other
			// file", Default). With none it is cleared.
			var otherFiles = OtherEditors.Count();
			if (otherFiles == 0)
				OtherFilesHint = null;
			else
				OtherFilesHint = "+" + Pluralizer.Pluralize(otherFiles, "other file", Pluralizer.CountFormat.Default);
		}

		if (args.HasFlag(Capabilities.Execute))
			ShowBar = (sess.State != AISessionState.Inactive) || sess.HasRolledBackSteps;
	}

	/// <summary>
	/// This is evaluated anew on each access against the session's current modified files.
	/// </summary>
	IEnumerable<SingleFileEditor> OtherEditors => sess.ModifiedFiles.Where(a => a != this);
	public void RevertChangeset(ChangeScope scope = null)
	{
		ActiveChangeset?.Revert(scope);
	}
	private void RangeChanged(Changeset changeset, ChangeScope scope)
	{
		// This handler runs on Finished. It clears the changeset and unsubscribes first, so one
		// changeset triggers it at most once.
		ActiveChangeset = null;
		changeset.Finished -= RangeChanged;
		if (scope is ChangeSetConstants n)
		{
			// With no other modified file, the default path fails IsValid and the session is
			// marked inactive. Otherwise the next file opens, unless validation was requested.
			var firstIncorrect = OtherEditors.FirstOrDefault()?.Document ?? default(DocumentPath);
			if (firstIncorrect.IsValid)
			{
				if (!n.RunEditBlockValidation)
					sess.OpenFile(firstIncorrect);
			}
			else sess.MarkInactive();
		}

		// Only Unconfirmed moves to Confirmed; NewFile, Rejected and Unchanged stay as they are.
		if (State == SingleFileChangesState.Unconfirmed)
			State = SingleFileChangesState.Confirmed;
	}

	public bool CanDiscard(StructuredEditingContext context)
	{
		if (HasUndoEdits)
			return false;

		return true;
	}

	public void SetChangeset(int ix, Changeset cs, IUndoStateReference old, IUndoStateReference onChangeset, bool isNewFile)
	{
		// The previous changeset is detached so its late Finished cannot clear the new one.
		if (ActiveChangeset != null)
			ActiveChangeset.Finished -= RangeChanged;

		ActiveChangeset = cs;
		if (ActiveChangeset != null)
		{
			ActiveChangeset.Finished += RangeChanged;
			_diffData = new DiffBlockBuilder(ActiveChangeset.Diff);
			_diffData.SubscribeDiffBlocksChanged(new EventHandler(OnDiffBlocksChanged));
		}
		_oldState = old;
		_newState = onChangeset;
		_isNewFile = isNewFile;
		sess.ChatPanel.Finish();

		// isNewFile takes precedence, so a new file is NewFile even when cs is null.
		if (isNewFile)
		{
			State = SingleFileChangesState.NewFile;
			return;
		}

		if (cs != null)
			State = SingleFileChangesState.Unconfirmed;
		else
			State = SingleFileChangesState.Unchanged;
	}


	public void RequestClose()
	{
		if (!_closing)
			sess.Reset();
	}

	internal void ActivateFile()
	{
		// Editor is null after either close method, so a closed editor cannot be activated again.
		if (Editor == null)
			throw new NotImplementedException("Deferred files are not supported yet");
		sess.ChatPanel.OpenDocument(Document);
	}

	public void CloseTemporaryEditor(int expectedIndex)
	{
		// This passes only for a temporary editor whose expectedIndex lies between 0 and
		// TemporaryIndex. With TemporaryIndex 2, an expectedIndex of 1 passes and 3 throws.
		if (TemporaryIndex < 0 || TemporaryIndex < expectedIndex || expectedIndex < 0)
			throw new InvalidOperationException("Cannot close a non-temporary reviewing editor");
		_closing = true;

		Editor?.Close();
		((IDisposable)Editor)?.Dispose();
		Editor = null;
	}

	public void CloseEditor()
	{
		// _closing is set before the revert, so session callbacks during teardown skip their
		// prompts and resets.
		_closing = true;
		RevertChangeset(null);
		((IDisposable)Editor)?.Dispose();
		Editor = null;
	}

	public void RejectChanges()
	{
		// The changeset is reverted with its flag false, and then the document returns to the undo
		// state captured before the proposal.
		RevertChangeset(new ChangeSetConstants(false));
		_oldState.RevertToState();
		State = SingleFileChangesState.Rejected;
	}

	public void ConfirmChanges()
	{
		// This does nothing without an active changeset. The state moves on only through
		// RangeChanged if Finished is raised.
		ActiveChangeset?.Finish(ChangeSetConstants.AllChanges);
	}

	public ChangedFileEntry CreateTreeNode()
	{
		return new ChangedFileEntry(Document, this);
	}

	public ColoredTextBlockCollection GetBlocks()
	{
		return DiffBlocks;
	}

	public void AddChangedHandler(EventHandler handler) => DiffBlocksChanged += handler;

	public void ExportChanges(string path)
	{
		(ActiveChangeset as IExportableChangeset ?? throw new Exception("Changeset is not exportable")).Export(path);
	}

	void OnDiffBlocksChanged(object sender, EventArgs e)
	{
		// Builders from earlier changesets are never unsubscribed, so this check relays only the
		// current builder's changes.
		if (sender == _diffData)
		{
			OnPropertyChanged(nameof(DiffBlocks));
			DiffBlocksChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public readonly int TemporaryIndex;
	readonly StructuredEditingContext _context;

	/// <summary>
	/// Unconfirmed is first and so is the default value; a document opened with a negative
	/// temporary index starts in this state.
	/// </summary>
	public enum SingleFileChangesState
	{
		///<summary>Unconfirmed file</summary>
		Unconfirmed,
		///<summary>Proposed edits (confirmed)</summary>
		Confirmed,
		///<summary>Proposed new file</summary>
		NewFile,
		///<summary>Edits or file are rejected</summary>
		Rejected,
		///<summary>No changes proposed to the file</summary>
		Unchanged
	}
}
