/*
 * Runs an AI editing session as an ordered list of steps. StartEditing merges the request's scopes
 * into code snippets, builds the chat messages and starts an AiRunTask in the background. The task
 * talks to the model, asks again for rejected edits, and turns the reply into suggested edits per
 * file or another result kind. On the main thread, OnStepCompleted appends the step and calls
 * ApplyStep, which applies the edits through the SingleFileEditor objects in _ChangedFiles and
 * sets State. RevertLastStep rolls files back to each step's saved checkpoints and pushes the step
 * onto _AskedForRollback, from which Reapply, ReplayStep and LoadSession apply steps again in
 * their original order.
 */
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ObroVex.Debugger;
using ObroVex.Engine;
using ObroVex.Interfaces;
using ObroVex.Session;
using ObroVex.Templates;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.FileFormats;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Parsing.SemanticOutline.Patcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static ObroVex.Session.SavedAISession;

#pragma warning disable
/// <summary>
/// Owns the step list, the per-file editors and the rollback stack of one session; the
/// AiEditSession panel created in the constructor gets a reference back to this object and drives
/// most calls.
/// </summary>
internal class AiEditSession2 : RequestViewModel
{
	const PathSemanticsFlags RelativePathFlags = PathSemanticsFlags.DefaultForPathArguments;
	const CommonMessageBoxImageType QuestionIcon = CommonMessageBoxImageType.Question;
	/// <summary>
	/// A step that put changesets into at least one file waits for review; a step with none falls
	/// back to plain chat, as chosen in the last branch of ApplyStep's state selection.
	/// </summary>
	const AISessionState EditsPendingState = AISessionState.Reviewing;
	const AISessionState NoEditsState = AISessionState.RawChat;

	/// <summary>
	/// Context the session was started from; ApplyStep uses its Path as the primary file, and it
	/// resolves paths for new files that have no valid path of their own.
	/// </summary>
	StructuredEditingContext _Context;
	public readonly string sessionId;
	readonly DocumentRegistry _Documents;
	readonly AiEditSession _ChatPanel;
	AISessionHistoryStore.SessionWriter _HistoryWriter;
	/// <summary>
	/// Set only in debugging sessions: created in StartEditing when missing, disposed before a
	/// first step and in Reset, and consulted by the task to turn replies into IDE-control
	/// summaries.
	/// </summary>
	IAISessionController _DebuggingSession;
	/// <summary>
	/// Request of the step that is running or has not yet completed; while it is set,
	/// RevertLastStep hands it back to the panel instead of removing a finished step.
	/// </summary>
	ScopedAIEditingRequest _PendingChatRequest;
	/// <summary>
	/// Taken from the panel only when the first step starts, so toggling the panel's option
	/// mid-session does not change how this session quotes files.
	/// </summary>
	bool _AlwaysQuoteFullFiles;

	public AiEditSession ChatPanel => _ChatPanel;

	/// <summary>
	/// Starts as Editing and becomes Debugging in the constructor when a debug session is active;
	/// it cannot change afterwards, so it decides for the whole session whether file edits are
	/// applied.
	/// </summary>
	public readonly SavedAISessionKind sessionKind = SavedAISessionKind.Editing;
	/// <summary>
	/// Applied steps in order; a step's position is the stepIndex given to ApplyStep and the
	/// editors, and Count is the index the next step will get.
	/// </summary>
	private readonly List<LinearAIEditingStep> _TmpApplicationSteps = new List<LinearAIEditingStep>();
	/// <summary>
	/// Passed to the debugger's control summary and emptied at the start of every RevertLastStep.
	/// </summary>
	readonly LockedIntSetCache _IntSetCache = new LockedIntSetCache();
	/// <summary>
	/// Keyed by the path the step reported; for a new file whose path was invalid, the key stays
	/// that invalid path while the editor works on the resolved snippet path.
	/// </summary>
	readonly Dictionary<DocumentPath, SingleFileEditor> _ChangedFiles = new Dictionary<DocumentPath, SingleFileEditor>();
	/// <summary>
	/// Stack of reverted steps, with the most recently reverted at the end; Reapply pops from the
	/// end, and StartEditing clears it, so a new request ends any chance to reapply.
	/// </summary>
	readonly List<ReplayableStep> _AskedForRollback = new List<ReplayableStep>();

	public AiEditSession2(AIEditingEngine engine, StructuredEditingContext context) : base(engine)
	{
		_Context = context;

		// Every link is null-conditional, so a missing host, cache or debug session, or one that
		// is not an IDebugSessionController, leaves the session in Editing mode.
		if ((Model.IdeHost?.Cache?.DebugSession as IDebugSessionController)?.IsActive ?? false)
			sessionKind = SavedAISessionKind.Debugging;

		_Documents = new DocumentRegistry(engine.Services);
		sessionId = context.GetSessionID();
		// The panel is given this session so it can call back into StartEditing, RevertLastStep
		// and the other step operations.
		_ChatPanel = new AiEditSession(engine, context, this);
		_HistoryWriter = engine.SessionHistory.CreateWriter(this);
	}

	/// <summary>
	/// Templates on the panel are rebuilt on every state change, so what the user can choose next
	/// follows the session's state.
	/// </summary>
	internal override void OnStateChanged()
	{
		base.OnStateChanged();
		ChatPanel.RebuildTemplates();
	}

	AiRunTask BackgroundTask { get; set; }

	public ModelRunSummary RunSummary { get; private set; }

	/// <summary>
	/// Only stops a running model call; applied edits are left in place.
	/// </summary>
	public override void Apply()
	{
		BackgroundTask?.Cancel();
	}

	/// <summary>
	/// Ends a multi-step run: it is called when a step fails and when a debugging step ends with a
	/// response for the user.
	/// </summary>
	void FinishMultiStepRun()
	{
		// The run's progress message leaves the status bar.
		(Model.IdeHost.Settings as StatusBarModel)?.ShowMessage(null, null);
		_DebuggingSession?.Finish();
		ChatPanel.MultiStepProgress = null;
	}

	/// <summary>
	/// Applies one finished step. Each edited file gets a full checkpoint stored in the step (what
	/// RollbackToStep and ExportTutorial read later), then its suggested edits as a changeset.
	/// Files without a changeset get a null one for this step, State is set from the result kind,
	/// and a changed file is opened when the primary file has no changes.
	/// </summary>
	void ApplyStep(int stepIndex, LinearAIEditingStep step)
	{
		var editedFiles = new List<SingleFileEditor>();
		// Starts with every open editor; editors that receive a changeset are removed, and the
		// rest are told below that this step left them alone.
		var untouchedFiles = new HashSet<SingleFileEditor>(_ChangedFiles.Values);
		ChatPanel.IncomingEditWarning = step.WarningMessage;
		var changesets = new List<Changeset>();
		SingleFileEditor primary;

		if (IsEditingSession)
		{
			// Debugging sessions skip this block entirely: no files are edited, but the panel,
			// State and file states are still updated.
			foreach (var file in step.EditedFiles.EnsureNotNull())
			{
				var editor = _ChangedFiles.GetOrDefault(file.FullPath);
				if (editor == null)
				{
					// Only a file the AI created may be missing an editor; an existing file
					// without one had its editor closed, and its edits can no longer be applied.
					if (!file.IsNewFile)
						throw new Exception($"{file.FullPath} is no longer being edited");

					// Most common non-empty base name among the open editors' documents; for
					// example, two editors on files sharing one base name and one on another give
					// the shared name. With no editors the result is null and the name stays
					// "Snippet".
					string suffix = _ChangedFiles.Values
						.Select(x => x.Document)
						.GroupBy(x => NameSanitizer.GetBaseName(x.FullPath))
						.Where(g => g.Key != "")
						.OrderByDescending(g => g.Count())
						.Select(g => g.Key)
						.FirstOrDefault();

					var path = file.FullPath;
					// A new file without a usable path gets a snippet path resolved by the
					// context.
					if (!path.IsValid)
						path = _Context.ResolvePath("Snippet" + suffix, default(DocumentPath));

					if (path.IsValid)
						_ChangedFiles[file.FullPath] = editor = new SingleFileEditor(this, path, _Context, stepIndex);
				}

				// The full checkpoint below replaces StartingState, so the outline recorded
				// earlier is kept aside and put back; the structural edit is applied against that
				// old outline.
				var oldOutline = file.StartingState.OldOutline;
				file.StartingState = editor.Editor?.CreateCheckpoint(CheckpointContents.Full) ?? default(StructurallyEditableDocumentCheckpoint);
				if (oldOutline != null)
					file.StartingState.OldOutline = oldOutline;

				if (!file.SuggestedEdits.IsNullOrEmpty())
				{
					// A null changeset means nothing was applied, and the file does not count as
					// edited by this step.
					var changeset = editor.Editor?.ApplyStructuralEdit(new TextEditCollection(file.SuggestedEdits), file.StartingState.OldOutline);
					if (changeset != null)
					{
						changesets.Add(changeset);
						// The undo states from before and after the changeset are stored with the
						// step index, so the editor knows which undo range belongs to this step.
						var undoState = editor.Editor?.CreateCheckpoint(CheckpointContents.UndoStateOnly).UndoState;
						editor.SetChangeset(stepIndex, changeset, file.StartingState.UndoState, undoState, file.IsNewFile);
						editedFiles.Add(editor);
						untouchedFiles.Remove(editor);
					}
				}
			}

			foreach (var editor in untouchedFiles)
				editor.SetChangeset(stepIndex, null, null, null, false);

			// Changesets are rewound only after every file has been processed.
			foreach (var changeset in changesets)
				changeset.GoToStart();
		}

		ChatPanel.OnStepFinished(stepIndex, step, editedFiles.ToArray());

		// Example: a raw reply with two tool calls does not match the first test and falls through
		// to the last branch, giving Reviewing if a file received a changeset and RawChat
		// otherwise.
		if (step.PostprocessingResult is PostprocessingResults.RawReply && step.ToolCallCount == 0)
			State = AISessionState.RawChat;
		else if (step.PostprocessingResult is PostprocessingResults.StructuredReport)
			State = AISessionState.RawChat;
		else if (step.PostprocessingResult is PostprocessingResults.NonEditingStepResults)
			State = AISessionState.Inactive;
		else
			State = editedFiles.Count > 0 ? EditsPendingState : NoEditsState;

		UpdateFileStates(Capabilities.Read | Capabilities.Write | Capabilities.Delete | Capabilities.Admin);

		// If the context's own file has no editor or no changes, the first edited file that still
		// has changes is opened instead. ConfirmChanges then goes to whichever editor the lookups
		// left in primary, which may be null.
		if (!_ChangedFiles.TryGetValue(_Context.Path, out primary) || primary.State == SingleFileEditor.SingleFileChangesState.Unchanged)
		{
			foreach (var editor in editedFiles)
			{
				if (_ChangedFiles.TryGetValue(editor.Document, out primary) && primary.State != SingleFileEditor.SingleFileChangesState.Unchanged)
				{
					Model.IdeHost.Open(editor.Document, -1, -1, null, false);
					break;
				}
			}
		}

		primary?.ConfirmChanges();
	}

	public StatusReport StatusMessage => BackgroundTask?.StatusMessage;

	public AISessionState State { get; private set; }

	public int StepCount => _TmpApplicationSteps.Count;

	public bool HasRolledBackSteps => _AskedForRollback.Count > 0;

	/// <summary>
	/// Editors whose changes the user has not yet confirmed.
	/// </summary>
	public SingleFileEditor[] ModifiedFiles => _ChangedFiles.Values.ArrayWhere(x => x.IsUnconfirmed);

	/// <summary>
	/// All chat messages of all steps, in step order.
	/// </summary>
	public ChatMessageBase[] ChatMessages => _TmpApplicationSteps.SelectMany(x => x.AddedMessages).ToArray();

	/// <summary>Where the session's edit started (the caret of the editor it was started from), or null.</summary>
	public EditCursor Anchor => _Context?.Anchor;

	public DocumentPath SourceDocument
	{
		get
		{
			var context = _Context;
			if (context == null)
				return default(DocumentPath);
			return context.Path;
		}
	}

	public PostprocessingResults LastPostprocessing => _TmpApplicationSteps.LastOrDefault()?.PostprocessingResult;

	public PulledScopeSummary LastPulledScopes => _TmpApplicationSteps.LastOrDefault()?.PulledScopes;

	/// <summary>
	/// False only while a background task is running.
	/// </summary>
	public bool IsIdle()
	{
		if (BackgroundTask?.IsRunning ?? false)
			return false;
		return true;
	}

	/// <summary>
	/// Sends the changed capability flags to every editor and then to the panel, so both redraw
	/// from the same session state.
	/// </summary>
	void UpdateFileStates(Capabilities changes)
	{
		foreach (var kv in _ChangedFiles)
			kv.Value.OnSessionChanged(changes);

		ChatPanel.ApplyStatusFlags(changes);
	}

	public AnnotationCollection ReportSink { get; private set; }

	bool IsEditingSession => sessionKind == SavedAISessionKind.Editing;

	/// <summary>
	/// Starts a step: checks that nothing is running, picks how much of each file to quote, merges
	/// the scopes into snippets, builds the messages, opens editors for the snippet files, and
	/// starts an AiRunTask whose completion appends the step.
	/// </summary>
	public void StartEditing(ScopedAIEditingRequest request)
	{
		// A second request while one is running is refused with an exception.
		if ((BackgroundTask?.IsRunning ?? false) || State == AISessionState.Running)
			throw new Exception("The editing session is already active");

		var model = Model.Annotations.FindLanguageModel(request.LanguageModel);
		if (model == null)
			throw new Exception("Unknown model: " + request.LanguageModel.ToString());

		_PendingChatRequest = request;
		State = AISessionState.Running;
		// The document registry is rebuilt from this request's scopes before targets are built
		// from it.
		_Documents?.ResetFromScopes(request.Scopes.AllScopes);

		// Maps each file to the 1-based number of the last step that changed it; a file changed in
		// steps 0 and 2 maps to 3. Files later edited by hand get Count, as if the latest step had
		// changed them.
		var lastEditSteps = new Dictionary<DocumentPath, int>();
		for (int i = 0; i < _TmpApplicationSteps.Count; i++)
		{
			foreach (var file in _TmpApplicationSteps[i].ActuallyChangedFiles)
				lastEditSteps[file.FullPath] = i + 1;
		}

		foreach (var kv in _ChangedFiles)
		{
			if (kv.Value.HasUndoEdits)
				lastEditSteps[kv.Key] = _TmpApplicationSteps.Count;
		}

		int stepIndex = _TmpApplicationSteps.Count;
		if (stepIndex == 0)
			_AlwaysQuoteFullFiles = ChatPanel.AlwaysQuoteFullFiles;
		// A debugger control session left over from an earlier run is disposed before a first
		// step.
		if (stepIndex == 0)
			DisposeHelper.Dispose(ref _DebuggingSession);

		var template = Model.GetPromptTemplate(request);
		// The quoting mode: Error when full files are always quoted, Info in debugging sessions or
		// context-discovery templates, otherwise None. It chooses the scope filter below and is
		// passed on to the prompt builder and the task.
		MessageSeverity2 severity;
		if (_AlwaysQuoteFullFiles)
			severity = MessageSeverity2.Error;
		else if (sessionKind == SavedAISessionKind.Debugging || template.Timeline == AISessionTimelineType.ContextDiscovery)
			severity = MessageSeverity2.Info;
		else
			severity = MessageSeverity2.None;

		IEnumerable<PersistentScope> scopes = request.Scopes.AllScopes;
		// Error collapses the scopes to one per file; Info after earlier steps keeps only scopes
		// touched by the latest step. Scopes discovered in step 2 get AddedAtStep 3, so with three
		// steps they are kept.
		if (severity == MessageSeverity2.Error)
			scopes = FilterScopes(scopes.ToArray());
		else if (severity == MessageSeverity2.Info && _TmpApplicationSteps.Count > 0)
		{
			int count = _TmpApplicationSteps.Count;
			scopes = scopes.ArrayWhere(x => x.EditedAtStep >= count || x.AddedAtStep >= count);
		}

		var targets = Model.BuildMergeTargets(scopes, request.MergingStrategy, new SingleItemCollection2<DocumentPath>(request.PrimaryFile), lastEditSteps, _Documents);
		CodeEdit[] snippets;
		// Errors raised while building outlines are swallowed by the empty handler; the merged
		// snippets become the text sent to the model.
		using (var outline = new SemanticOutlineSet(Model, targets, null, ex => { }, request.MergingStrategy))
			snippets = outline.MergeEdits(request.MergingStrategy, scopes.ToArray()).Edits;

		// Errors from the panel's selected error set are attached to the snippets; the task strips
		// their markers from the reply again.
		var errorAnnotator = new ErrorAnnotator(Model, template, ErrorSetFilter.Create(ChatPanel.PromptModel.SelectedErrorSet));
		errorAnnotator.AttachErrors(snippets);
		// A new step ends the chance to reapply reverted steps.
		_AskedForRollback.Clear();

		if (sessionKind == SavedAISessionKind.Debugging && _DebuggingSession == null)
			_DebuggingSession = Model.WorkspaceServices.BeginControllingIDE() ?? throw new Exception("Failed to start controlling the IDE");

		var toolRouter = Model.BuildControlRouter(template.AllowedToolSets, severity);

		// The report sink is created once, on the first debugging step, and the completed steps
		// write structured reports into it.
		if (sessionKind == SavedAISessionKind.Debugging && ReportSink == null)
			ReportSink = _DebuggingSession.Execute(_Documents, default(ResolveOptions));

		// Messages are built from the current step list before any changeset is reverted or any
		// editor is opened.
		var messages = BuildModelMessagesFrom(request, snippets, stepIndex, template, severity, out int debuggerGeneration, out int firstNewMessageIndex);
		RevertAllChangesets();

		// Every snippet must come from a file, and each such file gets an editor so the reply's
		// edits have somewhere to land.
		if (IsEditingSession)
		{
			foreach (var snippet in snippets)
			{
				var path = snippet.Source?.FilePath ?? default(DocumentPath);
				if (!path.IsValid)
					throw new Exception("Found an outgoing snippet without an underlying file");

				if (!_ChangedFiles.TryGetValue(path, out _))
					_ChangedFiles[path] = new SingleFileEditor(this, path, _Context, ComputeAppliedCheckpoint());
			}
		}

		// The last step gives the task its token baseline and tells it whether this step follows
		// an impact analysis.
		var task = new AiRunTask(this, request, messages, firstNewMessageIndex, snippets, model, template.Postprocessor, _TmpApplicationSteps.LastOrDefault(),
			stepIndex, errorAnnotator, template.AllowEditingAllSnippets, debuggerGeneration, toolRouter, template.Timeline, severity);
		// The panel shows the task's output sink until OnStepCompleted clears it.
		ChatPanel.ContextSelection = task.outputSink;
		BackgroundTask = task;
		UpdateFileStates(Capabilities.Execute);
		// The request is written to the session history before the model is called.
		_HistoryWriter?.SaveWithRequest(request, errorAnnotator?.References);
		task.Start();
	}

	/// <summary>
	/// Builds the message list for a step in one of three ways. If an earlier step on this timeline
	/// ended as a raw reply without tool calls, all earlier messages are replayed with the plain
	/// user prompt. With no earlier step on the timeline, a full initial prompt is built from the
	/// template. Otherwise the earlier messages on the timeline are followed by a short prompt with
	/// tool results, new text and changed snippets.
	/// </summary>
	private List<ChatMessageBase> BuildModelMessagesFrom(ScopedAIEditingRequest request, CodeEdit[] contexts, int firstStep, AdvancedPromptTemplate promptTemplate, MessageSeverity2 severity, out int kronosDebuggerGeneation, out int lastMessageIndex)
	{
		kronosDebuggerGeneation = 0;
		// Newest non-zero debugger generation among earlier steps, scanning from the end; 0 when
		// there is none.
		for (var i = _TmpApplicationSteps.Count - 1; i >= 0; i--)
		{
			if (_TmpApplicationSteps[i].DebuggerStateGeneration > 0)
			{
				kronosDebuggerGeneation = _TmpApplicationSteps[i].DebuggerStateGeneration;
				break;
			}
		}

		// Set only for the initial prompt, where the debugger state is appended even without
		// threads.
		bool id_used = false;
		lastMessageIndex = 0;
		string prompt;

		var msgs = new List<ChatMessageBase>();

		var matchingPreviousSteps = _TmpApplicationSteps
			.ArrayWhere(x => x.Timeline == promptTemplate.Timeline);

		// This branch replays messages from every step, not only those on this timeline;
		// lastMessageIndex marks where the task's new messages begin.
		if (matchingPreviousSteps.Any(x => x.PostprocessingResult is PostprocessingResults.RawReply && !x.HadToolCalls))
		{
			foreach (var old in _TmpApplicationSteps)
				msgs.AddRange(old.AddedMessages);

			lastMessageIndex = msgs.Count;
			prompt = request.OriginalUserPrompt;
		}
		else if (matchingPreviousSteps.Length == 0)
		{
			// The merging-strategy template text and the instructions of the last pulled-context
			// result are fed into the initial prompt.
			var mr = Model.MergingStrategyTemplates.Find(request.MergingStrategy?.GetMergingStrategyReference());
			var pulledScopes = _TmpApplicationSteps.Select(x => x.PostprocessingResult).OfType<PostprocessingResults.PulledContext>().ToArray();
			var extraInstructions = pulledScopes.LastOrDefault()?.ExpandedInstructionsText;
			var rp = new EditPromptContext(request, contexts, mr != null ? mr.GetValue() : null, Path.Combine(Model.PromptTemplatesFolder, "Chunks"), extraInstructions)
			{
				Placement = severity
			};

			prompt = promptTemplate.ComputeInitialPrompt(rp);
			id_used = true;
		}
		else
		{
			foreach (var old in matchingPreviousSteps)
				msgs.AddRange(old.AddedMessages);

			lastMessageIndex = msgs.Count;

			var rp = new PromptBuilder();
			var attempted = _TmpApplicationSteps.LastOrDefault()?.PostprocessingResult as PostprocessingResults.IDEControlSummary;
			if (attempted != null)
			{
				if (!string.IsNullOrEmpty(attempted.ExtraToolSummary))
					rp.AddLines(attempted.ExtraToolSummary);

				if (!attempted.BatchJobResults.IsNullOrEmpty())
				{
					rp.AddLine("Batch debug request results: ");
					foreach (var x in attempted.BatchJobResults)
						rp.AddLine($"{x.JobID}: {x.Summary}");
				}
			}

			// The parsed prompt text is used, or the original prompt when the parsed text is null.
			string newRequests = request.ParsedPrompt.Text ?? request.OriginalUserPrompt;

			if (!string.IsNullOrEmpty(newRequests))
				rp.AddLine(newRequests);

			// Only snippets whose source changed at or after this step are quoted again. In
			// Warning mode none are added here, because the task puts every snippet into a system
			// message.
			if (severity != MessageSeverity2.Warning)
			{
				foreach (var ctx in contexts.ArrayWhere(x => x.Source != null && x.Source.LastModifiedStep >= firstStep))
					rp.AppendSnippet(ctx, severity);
			}
			prompt = rp.ToText();
		}

		if (sessionKind == SavedAISessionKind.Debugging && _DebuggingSession != null)
		{
			var dbg = _DebuggingSession.GetStatus(_Documents, kronosDebuggerGeneation);
			// The debugger state is appended for the initial prompt or when the debugger reports
			// threads; the generation is raised to the debugger's current one so the task records
			// it.
			var hasVarsOrStack = id_used || !dbg.GetThreads().IsNullOrEmpty();

			if (dbg.GetGeneration() > kronosDebuggerGeneation)
				kronosDebuggerGeneation = dbg.GetGeneration();

			if (hasVarsOrStack)
				prompt += _Documents.BuildDebuggerStateNote(dbg);
		}

		// No user message is added when the prompt is empty and the list ends with a tool message;
		// in every other case one is added, even with empty text.
		if (!string.IsNullOrEmpty(prompt) || !(msgs.LastOrDefault() is ToolChatMessage))
			msgs.Add(new TextChatMessage() { Origin = ChatMessageOrigin.User, Text = prompt });

		return msgs;
	}

	/// <summary>
	/// Returns -1, the step index given to editors opened for snippet and scope files; editors for
	/// new files get the real index of the step that created them.
	/// </summary>
	private int ComputeAppliedCheckpoint()
	{
		return -1;
	}

	void RevertAllChangesets()
	{
		foreach (var editor in _ChangedFiles.Values)
			editor.RevertChangeset(null);
	}

	/// <summary>
	/// Undoes the newest step, or hands a running request back to the panel. The files are rolled
	/// back to the step's saved checkpoints, editors the step created are closed, the step before
	/// it is applied again, and the reverted step is pushed for Reapply. It throws when there are
	/// no steps, or with OperationCanceledException when the user declines losing hand edits.
	/// </summary>
	public ReplayableStep RevertLastStep()
	{
		_IntSetCache.Reset();
		// May throw before anything else changes; only the int-set cache has been emptied by then.
		ConfirmRevert();

		int lastSnippet = _TmpApplicationSteps.Count - 1;
		ReplayableStep result = null;
		// A request still pending goes back into the panel unchanged, and no finished step is
		// removed.
		if (_PendingChatRequest != null)
		{
			ChatPanel.InitializeRequest(AiEditSession.EditRequestKind.Standard, _PendingChatRequest, null, null, 0, default(StepWrapper));
			_PendingChatRequest = null;
			State = AISessionState.Inactive;
		}
		else if (lastSnippet >= 0)
		{
			var step = _TmpApplicationSteps[lastSnippet];
			RollbackToStep(step);

			// Editors whose recorded index is at or after the removed step are closed; the array
			// copy lets entries be removed while looping.
			foreach (var kv in _ChangedFiles.ToArray())
			{
				if (kv.Value.TemporaryIndex >= lastSnippet)
				{
					kv.Value.CloseTemporaryEditor(lastSnippet);
					_ChangedFiles.Remove(kv.Key);
				}
			}

			PostprocessingResults previousResult = null;
			PulledScopeSummary previousScopes = null;
			// With an earlier step, its files are rolled back to its own start and it is applied
			// again, so the editors show exactly that step's changes once more.
			if (lastSnippet > 0)
			{
				var previous = _TmpApplicationSteps[lastSnippet - 1];
				RollbackToStep(previous);
				ApplyStep(lastSnippet - 1, previous);
				previousResult = previous.PostprocessingResult;
				previousScopes = previous.PulledScopes;
				result = new ReplayableStep(step, previous);
			}
			else
			{
				// Reverting the first step leaves no step: the panel and every editor are reset to
				// step -1.
				State = AISessionState.Inactive;
				ChatPanel.OnStepFinished(-1, null, null);
				foreach (var editor in _ChangedFiles.Values)
					editor.SetChangeset(-1, null, null, null, false);
				result = new ReplayableStep(step, null);
			}

			step.ClearFileLevelCheckpoints();
			_AskedForRollback.Add(result);
			_TmpApplicationSteps.RemoveAt(lastSnippet);
			// The panel is refilled with the reverted step's request so the user can change it and
			// send it again.
			ChatPanel.InitializeRequest(AiEditSession.EditRequestKind.Standard, step.OriginalRequest, previousResult, previousScopes, step.ToolCallCount, default(StepWrapper));
		}
		else
		{
			throw new Exception("The active editing session does not have any steps");
		}

		ChatPanel.EnsureSessionActive();
		_PendingChatRequest = null;
		UpdateFileStates(Capabilities.Read | Capabilities.Write | Capabilities.Execute | Capabilities.Admin);
		return result;
	}

	/// <summary>
	/// Refuses while a step is computing and asks before hand edits are lost. On success it drops
	/// the task and reverts every editor's changeset; the caller then restores the step state.
	/// </summary>
	void ConfirmRevert()
	{
		if (BackgroundTask?.IsRunning ?? false)
			throw new Exception("Cannot revert AI edit that is still being computed");

		var manuallyEdited = _ChangedFiles.ArrayWhere(x => x.Value.HasUndoEdits);
		if (manuallyEdited.Length != 0)
		{
			// For three files the question starts with the first file's name followed by "and 2
			// other files have been manually edited...".
			string message = manuallyEdited[0].Key.FileName + " ";
			if (manuallyEdited.Length > 1)
				message += $"and {manuallyEdited.Length - 1} other files have ";
			else
				message += "has ";

			if (Model.IdeHost.Owner.Messages.Ask(message + "been manually edited after applying the AI changes. These changes will be lost if you revert the last AI edit. Proceed?", QuestionIcon) != true)
				throw new OperationCanceledException();
		}

		BackgroundTask = null;
		RevertAllChangesets();
	}

	/// <summary>
	/// Pops the most recently reverted step and replays it. The next request is the one of the step
	/// now on top of the stack: after reverting steps 2 and then 1, the first Reapply replays step
	/// 1 and offers step 2's request.
	/// </summary>
	public void Reapply(bool reopenFiles)
	{
		if (_AskedForRollback.Count == 0)
			throw new Exception("Cannot re-apply AI edits. No edits were rolled back.");

		ConfirmRevert();
		var prev = _AskedForRollback.Last();
		_AskedForRollback.RemoveAt(_AskedForRollback.Count - 1);

		// Reopens editors for the step's scope files, which LoadSession needs because no editors
		// exist yet.
		if (reopenFiles && IsEditingSession)
		{
			foreach (var scope in prev.Step.OriginalRequest.Scopes.AllScopes)
			{
				var path = scope.FilePath;
				if (path.IsValid && !_ChangedFiles.TryGetValue(path, out _))
					_ChangedFiles[path] = new SingleFileEditor(this, path, _Context, ComputeAppliedCheckpoint());
			}
		}

		ReplayStep(prev, _AskedForRollback.LastOrDefault()?.Step?.OriginalRequest);
	}

	/// <summary>
	/// Applies a reverted step again at the current end of the list. It must follow the step it
	/// came after, checked by reference, so steps can only come back in their original order.
	/// </summary>
	public void ReplayStep(ReplayableStep replayable, ScopedAIEditingRequest nextRequest = null)
	{
		if (!ReferenceEquals(replayable.PreviousStep, _TmpApplicationSteps.LastOrDefault()))
			throw new Exception("Cannot replay an out-of-order step");

		var step = replayable.Step;
		ApplyStep(_TmpApplicationSteps.Count, step);
		_TmpApplicationSteps.Add(step);
		_PendingChatRequest = null;

		// With a further reverted step waiting, its request fills the panel; otherwise the panel
		// offers a refinement of the step just replayed.
		if (nextRequest != null)
			ChatPanel.InitializeRequest(AiEditSession.EditRequestKind.Standard, nextRequest, step.PostprocessingResult, step.PulledScopes, step.ToolCallCount, default(StepWrapper));
		else
			ChatPanel.InitializeRequest(AiEditSession.EditRequestKind.Refinement, step.OriginalRequest, step.PostprocessingResult, step.PulledScopes, step.ToolCallCount, new StepWrapper(step));

		ChatPanel.EnsureSessionActive();
		UpdateFileStates(Capabilities.Read | Capabilities.Write | Capabilities.Execute | Capabilities.Admin);
	}

	/// <summary>
	/// Returns every file of the step to the undo state saved when the step was applied, then
	/// refreshes its editor. A file without a saved state is skipped when it had no edits, and
	/// throws when it had edits.
	/// </summary>
	private void RollbackToStep(LinearAIEditingStep step)
	{
		ChatPanel.IncomingEditWarning = null;

		foreach (var ed in step.EditedFiles)
		{
			var chgs = _ChangedFiles.GetOrDefault(ed.FullPath);

			if (ed.StartingState.UndoState == null)
			{
				if (chgs?.Editor != null)
				{
					if (ed.SuggestedEdits == null)
						continue;

					throw new Exception($"{ed.FullPath} does not have a saved checkpoint");
				}
			}

			ed.StartingState.UndoState?.RevertToState();
			chgs?.Editor?.Refresh();
		}
	}

	public void OpenFile(DocumentPath p)
	{
		Model.IdeHost.Open(p, -1, -1, null, false);
	}

	public void NotifyStatusChanged()
	{
		UpdateFileStates(Capabilities.Delete);
	}

	public void MarkInactive()
	{
		State = AISessionState.Inactive;
		UpdateFileStates(Capabilities.Execute | Capabilities.Delete);
	}

	/// <summary>
	/// Returns true only when steps exist, the context has a valid path with an open editor, that
	/// editor can discard the context, and the user agrees to continue.
	/// </summary>
	internal bool TryResumeSession(StructuredEditingContext context, bool disposeContextIfApplied)
	{
		if (_TmpApplicationSteps.Count == 0)
			return false;

		var fullPath = context.Path;
		if (!fullPath.IsValid)
			return false;

		if (!_ChangedFiles.TryGetValue(fullPath, out var editor))
			return false;

		if (!editor.CanDiscard(context))
			return false;

		if (Model.IdeHost.Owner.Messages.Ask("Would you like to continue the previous AI session?", QuestionIcon) != true)
			return false;

		return true;
	}

	public override void Reset()
	{
		// Computed before the editors are closed; it is also true when no editors exist.
		bool allRejected = !_ChangedFiles.Values.Any(x => x.State != SingleFileEditor.SingleFileChangesState.Rejected);

		foreach (var editor in _ChangedFiles.Values)
			editor.CloseEditor();

		_ChangedFiles.Clear();
		BackgroundTask?.Cancel();
		State = AISessionState.Inactive;
		ChatPanel.Dispose2();

		// The outcome is saved only when steps exist, and counts as applied only if some file was
		// not rejected and some step produced regular edits.
		if (_TmpApplicationSteps.Count > 0)
			_HistoryWriter?.SaveWithResult(!allRejected && _TmpApplicationSteps.Any(x => x.PostprocessingResult is PostprocessingResults.RegularEdit));

		DisposeHelper.Dispose(ref _DebuggingSession);
		Model.ClearActiveSession(this);
	}

	public SavedAISession ToSavedSession()
	{
		return new SavedAISession()
		{
			Steps = _TmpApplicationSteps.ToArray(),
			Kind = sessionKind,
			TotalCost = RunSummary.TotalCost
		};
	}

	public void SaveSession(string filePath)
	{
		ConfigSerializer.SaveToFile(ToSavedSession(), filePath, new Type[0]);
	}

	/// <summary>
	/// Refills the panel with the last step's request for refinement; with no steps it passes nulls
	/// and zero tool calls.
	/// </summary>
	public void RefreshLastRequest()
	{
		var last = _TmpApplicationSteps.LastOrDefault();
		ChatPanel.InitializeRequest(AiEditSession.EditRequestKind.Refinement, last?.OriginalRequest, last?.PostprocessingResult, last?.PulledScopes, last != null ? last.ToolCallCount : 0, default(StepWrapper));
	}

	/// <summary>
	/// Each pass may throw OperationCanceledException from ConfirmRevert, which stops the loop with
	/// the remaining steps kept.
	/// </summary>
	public void RevertAll()
	{
		while (ChatPanel.CanGoBack)
			RevertLastStep();
	}

	/// <summary>
	/// When every modified file is fully reviewed, or none is modified, the session simply resets.
	/// Otherwise the user chooses to accept all, revert all, or review.
	/// </summary>
	internal void ConfirmAcceptOrRevert(string text)
	{
		// A file with no editor counts as not reviewed.
		if (!ModifiedFiles.Any(x => x.Editor?.IsFullyReviewed() != true))
		{
			Reset();
			return;
		}

		var buttons = new AdvancedMessageBox.ButtonDescription[]
		{
			new AdvancedMessageBox.ButtonDescription() { Name = "Accept All", Result = ConfirmResult.AcceptAll, IsDefault = true },
			new AdvancedMessageBox.ButtonDescription() { Name = "Revert All", Result = ConfirmResult.RevertAllChoice },
			new AdvancedMessageBox.ButtonDescription() { Name = "Review changes", Result = ConfirmResult.ReviewChanges, IsCancel = true },
		};

		var host = Model.IdeHost.Owner;
		var box = new AdvancedMessageBox(host, text, host.Title ?? host.AppName, QuestionIcon, null, buttons);
		host.ShowWindowModal(box);
		// Closing the box without a button reviews the changes, like the cancel button.
		switch (box.PressedButtonResult is ConfirmResult chosen ? chosen : ConfirmResult.ReviewChanges)
		{
			case ConfirmResult.AcceptAll:
				Reset();
				return;
			case ConfirmResult.RevertAllChoice:
				RevertAll();
				Reset();
				return;
			// The session stays open, and the exception stops whatever close action called this.
			case ConfirmResult.ReviewChanges:
			default:
				ChatPanel.EnsureSessionActive();
				throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// Joins the snippets' source errors and any extra exceptions into one error report: null when
	/// there are none, the single message for one, and for two a header reading "Found 2
	/// recoverable errors..." followed by both messages.
	/// </summary>
	public static StatusReport CollectFormatErrors(CodeEdit[] snippets, IEnumerable<Exception> additional = null)
	{
		var errs = snippets.Select(x => x.Source?.Error).Concat(additional ?? new Exception[0]).WhereNotNullArray();
		if (errs.Length == 0)
			return null;

		if (errs.Length == 1)
			return new StatusReport(StatusReportType.Error, errs[0].Message, null);

		return new StatusReport(StatusReportType.Error, $"Found {errs.Length} recoverable errors when trying to format code for AI editing:\n" +
			string.Join("\n", errs.ArraySelect(x => x.Message)), null);
	}

	/// <summary>
	/// Counts steps whose classified result shares at least one flag bit with kind; a step without
	/// a result has no flags and is never counted.
	/// </summary>
	public int CountStepsByKind(FilePermissions kind)
	{
		var count = 0;
		foreach (var step in _TmpApplicationSteps)
		{
			var res = step.PostprocessingResult;
			int flags = res == null ? 0 : (int)res.Classify();
			if ((flags & (int)kind) != 0)
				count++;
		}
		return count;
	}

	public bool HasRegularEditsFrom(int startIndex)
	{
		for (int i = startIndex; i < _TmpApplicationSteps.Count; i++)
		{
			if (_TmpApplicationSteps[i].PostprocessingResult is PostprocessingResults.RegularEdit)
				return true;
		}
		return false;
	}

	public void ExportTutorial()
	{
		// The tutorial is a new workspace folder: the files the session touched (before its edits),
		// the saved session, and a workspace file that names the session as its tutorial.
		var workspace = Model.IdeHost.Cache.Workspace;
		// A cancelled dialog returns null, and nothing is exported.
		var fileName = Model.IdeHost.Owner.Services.QueryFileName(new FileDialogOptions(FileDialogType.Save, "Export the session as a tutorial (a new folder)", null));
		if (fileName != null)
		{
			if (Directory.Exists(fileName))
				throw new Exception(fileName + " already exists");

			// The text a file had before its first edit is recorded, then untouched scope files
			// are read from disk. The recorded text is written out below as each file's copy.
			var contentSources = new Dictionary<DocumentPath, string>();
			foreach (var step in _TmpApplicationSteps)
			{
				foreach (var file in step.EditedFiles)
				{
					// Steps are visited in order, so each file keeps the text it had before its
					// first edit.
					if (!contentSources.ContainsKey(file.FullPath))
						contentSources[file.FullPath] = file.StartingState.AllText;
				}
			}

			foreach (var step in _TmpApplicationSteps)
			{
				foreach (var scope in step.OriginalRequest.Scopes.AllScopes)
				{
					if (scope.FilePath.IsValid && !contentSources.ContainsKey(scope.FilePath))
						contentSources[scope.FilePath] = File.ReadAllText(scope.FilePath.FullPath);
				}
			}

			var projectDir = workspace.GetLocation().RootPath;

			foreach (var kv in contentSources)
			{
				// Paths are made relative to the workspace root and may point outside it, so
				// copied files can land outside the new folder's subtree.
				var rel = NameSanitizer.GetRelativePath(projectDir, kv.Key.FullPath, NameSanitizer.PathRelation.AllowOutOfTree, RelativePathFlags);
				var dst = Path.Combine(fileName, rel);
				Directory.CreateDirectory(Path.GetDirectoryName(dst));
				File.WriteAllText(dst, kv.Value);
			}

			// The saved session's paths are rebased the same way, so they match the copied files.
			var sess = new SavedAISession()
			{
				Steps = _TmpApplicationSteps.ToArray(),
				Kind = sessionKind,
			}.WithPathTransformation(new PathRebaser(projectDir).Rebase);

			var sessionFile = "session.xml";

			// The folder is created here even when no file was copied, so the session file can be
			// written.
			Directory.CreateDirectory(fileName);
			ConfigSerializer.SaveToFile(sess, Path.Combine(fileName, sessionFile), new Type[0]);
			workspace.CreateWorkspaceFile(new WorkspaceImportSnapshot()
			{
				WorkspaceDir = fileName,
				Tutorial = new TutorialSummary() { ProviderID = "dravidor.ai", DetailsFile = sessionFile }
			});
		}
	}

	/// <summary>
	/// Replays a saved session into an empty one. Steps A, B, C become the stack C, B, A, each
	/// entry pointing to the step before it, so Reapply pops A first and every ReplayStep order
	/// check passes.
	/// </summary>
	internal void LoadSession(SavedAISession savedAISession)
	{
		if (_TmpApplicationSteps.Count > 0)
			throw new Exception("Cannot load session state over an existing session");

		LinearAIEditingStep ranBefore = null;
		foreach (var step in savedAISession.Steps)
		{
			_AskedForRollback.Insert(0, new ReplayableStep(step, ranBefore));
			ranBefore = step;
		}

		while (_AskedForRollback.Count > 0)
		{
			Reapply(true);
		}
	}

	/// <summary>
	/// With full-file quoting, the scopes are grouped into one per file that keeps the earliest
	/// AddedAtStep and latest EditedAtStep. For example, scopes added at steps 1 and 3 and edited
	/// at 2 and 4 become one scope added at 1 and edited at 4.
	/// </summary>
	internal PersistentScope[] FilterScopes(PersistentScope[] scopes)
	{
		if (_AlwaysQuoteFullFiles && scopes != null)
		{
			return scopes.GroupBy(x => x.FilePath)
				.ArraySelect(g => new PersistentScope()
				{
					FilePath = g.Key,
					AddedAtStep = g.Min(x => x.AddedAtStep),
					EditedAtStep = g.Max(x => x.EditedAtStep)
				});
		}

		return scopes;
	}

	/// <summary>
	/// Runs one model exchange on a worker through Execute, then posts OnStepCompleted to the main
	/// thread to append and apply the step.
	/// </summary>
	private class AiRunTask : UiDispatcher.WorkItem
	{
		readonly AiEditSession2 _Session;
		readonly int _FirstNewMessageIndex;
		readonly CodeEdit[] _Snippets;
		readonly ItemHolder<LanguageModelSetup> _Model;
		readonly AdvancedPromptTemplate.PostprocessingRequest _Postprocessing;
		/// <summary>
		/// Total tokens of the previous exchange, subtracted from the prompt tokens to count only
		/// the newest user message; each retry updates it.
		/// </summary>
		int _PreviousTokenCount;
		readonly int _StepIndex;
		readonly ErrorAnnotator _ErrorAnnotator;
		readonly bool _AllowEditingAllSnippets;
		readonly int _DebuggerStateGeneration;
		readonly ScopedAIEditingRequest _Request;
		/// <summary>
		/// Set when the previous step's scopes came from an impact analysis, so this step does not
		/// analyze again.
		/// </summary>
		readonly bool _IsImpactAnalysisFollowup;
		/// <summary>The scopes the impact analysis of the last postprocessed reply found, or null.</summary>
		PulledScopeSummary _ImpactScopes;
		readonly ToolRouter<IDEControlCallContext> _ToolRouter;
		readonly AISessionTimelineType _Timeline;
		readonly MessageSeverity2 _Severity;
		readonly bool _IsAutoStarted;
		readonly List<ChatMessageBase> _Messages = new List<ChatMessageBase>();
		/// <summary>
		/// One entry per snippet file, later given the suggested edits; replies may only edit files
		/// listed here, apart from new files.
		/// </summary>
		readonly Dictionary<DocumentPath, EditedFile> _EditedFiles = new Dictionary<DocumentPath, EditedFile>();
		public readonly ContextSelection outputSink = new ContextSelection();

		public AiRunTask(AiEditSession2 session, ScopedAIEditingRequest request, List<ChatMessageBase> messages, int firstNewMessageIndex, CodeEdit[] snippets,
			ItemHolder<LanguageModelSetup> model, AdvancedPromptTemplate.PostprocessingRequest postprocessing, LinearAIEditingStep previousStep, int stepIndex,
			ErrorAnnotator errorAnnotator, bool allowEditingAllSnippets, int debuggerStateGeneration, ToolRouter<IDEControlCallContext> toolRouter,
			AISessionTimelineType timeline, MessageSeverity2 severity)
			: base(session.Model.Services)
		{
			_Session = session;
			_IsAutoStarted = request.IsAutoStarted;
			// The task appends to the list BuildModelMessagesFrom built, replacing the empty list
			// from the field initializer.
			_Messages = messages;
			_FirstNewMessageIndex = firstNewMessageIndex;
			_Snippets = snippets;
			_Model = model;
			_Postprocessing = postprocessing;
			_PreviousTokenCount = previousStep != null ? previousStep.Summary.TotalTokens : 0;
			_StepIndex = stepIndex;
			_ErrorAnnotator = errorAnnotator;
			_AllowEditingAllSnippets = allowEditingAllSnippets;
			_DebuggerStateGeneration = debuggerStateGeneration;
			_Request = request;
			_ToolRouter = toolRouter;
			_Timeline = timeline;
			_Severity = severity;
			_IsImpactAnalysisFollowup = previousStep != null ? previousStep.PulledScopes?.Origin == PulledScopeSummary.PulledContextOrigin.ImpactAnalysis : false;

			// Writable snippets are added first, and read-only ones only if their file is not yet
			// listed, so a file quoted both ways stays writable.
			for (int pass = 0; pass < 2; pass++)
			{
				foreach (var snippet in snippets)
				{
					bool add;
					if (pass == 0)
						add = snippet.Source.IsWritable;
					else
						add = !snippet.Source.IsWritable && !_EditedFiles.ContainsKey(snippet.Source.FilePath);

					if (add)
						_EditedFiles[snippet.Source.FilePath] = new EditedFile(snippet.Source.FilePath, snippet.Source.IsWritable);
				}
			}
		}

		/// <summary>
		/// Sends the messages, reads the first text reply and its tool calls, pulls symbols the
		/// model asked for, postprocesses the reply, asks again while edits are rejected, then
		/// builds the step and hands it to the main thread. Any exception thrown here goes to
		/// OnFailed.
		/// </summary>
		protected override void Execute()
		{
			var model = _Model.GetValue();
			using (var client = _Session.Model.Annotations.CreateService(model))
			{
				var setup = new ModelSetupSnapshot(model);
				ReportStatus(new StatusReport(setup.Description + " is starting...", -1d));

				IPostprocessor postprocessor = null;
				// Only templates that request instruction expansion get a postprocessor; every
				// other reply goes through PostprocessReply's own checks.
				if (_Postprocessing is AdvancedPromptTemplate.PostprocessingRequest.ExpandInstructions expand)
					postprocessor = new ExpandedInstructionsParser(_Session, expand);

				var toolSettings = ChatToolSettings.Create(_ToolRouter?.GetToolDefinitions());

				// In Warning mode the current text of every snippet is put first, as a system
				// message, instead of being quoted in the user prompt.
				if (_Severity == MessageSeverity2.Warning)
				{
					var builder = new PromptBuilder();
					builder.AddLine("-----------------------------------------------\n");
					builder.AddLine("Latest versions of all files mentioned above:\n");
					foreach (var snippet in _Snippets)
						builder.AppendSnippet(snippet, _Severity);

					_Messages.Insert(0, new TextChatMessage() { Origin = ChatMessageOrigin.System, Text = builder.ToText() });
				}

				var exchange = SendToModel(model.Key.ToString(), client, setup, toolSettings);
				var reply = exchange.Messages.EnsureNotNull().OfType<TextChatMessage>().FirstOrDefault();
				// Tool calls are read from the reply's "tool_calls" metadata list; entries that
				// are not dictionaries are dropped.
				var toolCallObjects = (reply?.ParsedMetadata?.TryLookupValue("tool_calls") as JSONObject.List)?.Contents?.OfType<JSONObject.Dictionary>()?.ToArray();
				var toolCalls = toolCallObjects != null ? toolCallObjects.ArraySelect(x => new IDebugCallObject(x)) : null;
				var replyLines = reply?.Text?.Split('\n')?.ArraySelect(x => x.TrimEnd('\r'));

				// A reply with neither text nor tool calls fails the step.
				if (replyLines.IsNullOrEmpty() && toolCallObjects.IsNullOrEmpty())
					throw new Exception("Model reply was empty");

				// Runs on the UI thread. A progress queue is created only for tool calls or a
				// code-fence line naming a debug request; otherwise the panel's existing queue is
				// used, which may be null.
				var queue = _Session.Model.Services.Invoke<TaskQueue>(() =>
				{
					if (!toolCalls.IsNullOrEmpty() || replyLines.Select(x => x.Trim()).Any(x => x.StartsWith("```") && AIEditingEngine.IsDebugRequest(x.Substring(3))))
					{
						var panel = _Session.ChatPanel;
						if (panel.MultiStepProgress == null)
							panel.MultiStepProgress = new TaskQueue(_Session.Model.Services);
					}
					return _Session.ChatPanel.MultiStepProgress;
				});

				// With no router, or no dispatch result, an empty call list is used.
				var calls = (_ToolRouter == null ? null : ToolCallDispatcher.Dispatch(_ToolRouter, toolCalls)) ?? new IDebugCallContext<IDEControlCallContext>[0];
				// Symbol lookups are taken out of the call list here, so postprocessing only sees
				// the remaining calls.
				var pulledScopes = PullReferencedScopes(ref calls, queue);
				var result = PostprocessReply(replyLines, queue, postprocessor, calls, reply?.Text);

				// Each call with an ID gets a tool message carrying its result, or empty text when
				// there is none.
				var toolMessages = toolCalls?.Where(x => x?.CallID != null).ArraySelect(x => new ToolChatMessage() { CallID = x.CallID, Origin = ChatMessageOrigin.Tool, Text = x.Result ?? "" });

				_Messages.AddRange(exchange.Messages ?? new ChatMessageBase[0]);
				_Messages.AddRange(toolMessages ?? new ToolChatMessage[0]);
				AssignTokenCounts(exchange, _FirstNewMessageIndex);
				var summary = exchange.Summary;

				// The model is re-asked until the merge rejects nothing. Each pass reparses every
				// AI message since _FirstNewMessageIndex, not only the newest reply, and this loop
				// stops once a pass no longer reduces the number of rejected edits.
				int previousRejectedCount = int.MaxValue;
				while (result is PostprocessingResults.RegularEdit edit && !edit.RejectedEdits.IsNullOrEmpty())
				{
					// Example: 3 rejected edits, then 1, leads to another retry; 1 and then 1
					// again stops the loop with that result.
					if (edit.RejectedEdits.Length >= previousRejectedCount)
						break;
					previousRejectedCount = edit.RejectedEdits.Length;
					_PreviousTokenCount = exchange.Summary.TotalTokens;

					var retryPrompt = new StringBuilder();
					retryPrompt.AppendLine("The following edits have failed. Write updated versions of the failed edits, using the same IDs, do I know which one replaces what.");
					retryPrompt.AppendLine("```json");
					var json = new FrameTextBuilder();
					using (var array = json.BeginArray(false))
					{
						foreach (var rejected in edit.RejectedEdits)
						{
							using (var obj = array.BeginObject())
							{
								obj.SetValue("id", rejected.EditID);
								obj.SetValue("reason", rejected.Reason);
							}
						}
					}
					retryPrompt.AppendLine(json.GetText());
					retryPrompt.AppendLine("```");

					_Messages.Add(new TextChatMessage() { Origin = ChatMessageOrigin.User, Text = retryPrompt.ToString() });
					// Retries are sent without tool settings.
					exchange = SendToModel(model.Key.ToString(), client, setup, null);
					_Messages.AddRange(exchange.Messages ?? new ChatMessageBase[0]);
					AssignTokenCounts(exchange, _FirstNewMessageIndex);
					summary += exchange.Summary;

					// Text of every AI message since the step began, each followed by a newline so
					// one message's last line never joins the next message's first.
					var lines = Dravidor.Core.Tools.DataExtensions.Slice(_Messages, _FirstNewMessageIndex, int.MaxValue)
						.OfType<TextChatMessage>()
						.Where(x => x.Origin == ChatMessageOrigin.AI)
						.SelectMany(x => (x.Text + "\n").Split('\n'))
						.ToArray();
					// No calls are passed, so a retry result cannot be an edit request or use tool
					// calls.
					result = PostprocessReply(lines, queue, postprocessor, null, string.Join("\n", lines));
				}

				// The extension, which ends at the list's end: List's own Slice would win and throw.
				var addedMessages = Dravidor.Core.Tools.DataExtensions.Slice(_Messages, _FirstNewMessageIndex, int.MaxValue);

				// A failure while updating the model's usage statistics is ignored and does not
				// fail the step.
				try
				{
					var updatedModel = _Model.GetValue();
					updatedModel.Statistics.Update(summary, default(DateTime));
					_Model.SetValue(updatedModel);
				}
				catch
				{
				}

				// Symbols found by the impact analysis of the edits are pulled like the ones the
				// model asked for.
				pulledScopes = pulledScopes ?? _ImpactScopes;

				// The next step starts by itself when scopes were pulled or the model asked for a
				// code edit.
				bool autoStartNext = pulledScopes != null;
				if (result is PostprocessingResults.EditRequest)
					autoStartNext = true;

				var resultStep = new LinearAIEditingStep(_Request, _EditedFiles.Values, summary, addedMessages.ToArray(), CollectFormatErrors(_Snippets, null)?.Text,
					result, pulledScopes, toolCalls?.Length ?? 0, _IsAutoStarted, autoStartNext, _Timeline)
				{
					AttachedErrors = _ErrorAnnotator?.References,
					DebuggerStateGeneration = _DebuggerStateGeneration
				};

				// The step is appended and applied on the main thread.
				RunOnMainThread(() => OnStepCompleted(resultStep));
			}
		}

		/// <summary>
		/// Walks back from the newest message to firstIndex. The newest user message gets the
		/// prompt tokens minus the previous total (1200 - 900 = 300), and the newest AI message
		/// gets the response tokens. Nothing is assigned when the exchange reports no tokens.
		/// </summary>
		void AssignTokenCounts(ChatExchange exchange, int firstIndex)
		{
			if (exchange.Summary.TotalTokens > 0)
			{
				bool promptAssigned = false;
				bool replyAssigned = false;
				for (int i = _Messages.Count - 1; i >= firstIndex; i--)
				{
					var msg = _Messages[i];
					if (!promptAssigned && msg.Origin == ChatMessageOrigin.User)
					{
						msg.TokenCountIfKnown = exchange.Summary.PromptTokens - _PreviousTokenCount;
						promptAssigned = true;
					}
					else if (!replyAssigned && msg.Origin == ChatMessageOrigin.AI)
					{
						msg.TokenCountIfKnown = exchange.Summary.ResponseTokens;
						replyAssigned = true;
					}

					if (promptAssigned && replyAssigned)
						break;
				}
			}
		}

		/// <summary>
		/// A null reader from the client throws as an unknown model. The debug receiver is given
		/// either the exchange or the exception, and a failure is rethrown to the task.
		/// </summary>
		ChatExchange SendToModel(string modelName, IChatCompletionClient client, ModelSetupSnapshot setup, ChatToolSettings toolSettings)
		{
			var reader = client.SendMessages(setup, _Messages.ToArray(), toolSettings) ?? throw new Exception("Unknown model: " + modelName);
			ChatExchange exchange = default(ChatExchange);
			// The receiver's title is FirstLineSummary(prompt, 20), or "Edit " with the primary
			// file's name when that is null.
			string title = ChatController.FirstLineSummary(_Request?.OriginalUserPrompt, 20) ?? "Edit " + _Request.PrimaryFile.FileName;

			using (var receiver = _Session.Model.DebugRequestHandler.StartSession(title, setup, _Messages.ToArray(), this, outputSink, toolSettings))
			{
				try
				{
					exchange = reader.Read(receiver);
					receiver.Deliver(exchange);
				}
				catch (Exception ex)
				{
					receiver.OnFailure(ex);
					throw;
				}
			}

			return exchange;
		}

		/// <summary>
		/// Resolves the symbols the calls ask for. If no call was consumed it returns null and
		/// leaves calls as they were; otherwise calls become the remaining ones, and the found
		/// references become discovered scopes.
		/// </summary>
		PulledScopeSummary PullReferencedScopes(ref IDebugCallContext<IDEControlCallContext>[] calls, TaskQueue queue)
		{
			List<IDebugCallContext<IDEControlCallContext>> remainingCalls;
			var references = new SourceLocationLoader(_Snippets, _Session._Documents, queue).ResolveSymbols(this, _Session.Model, calls, out remainingCalls);
			if (calls.Length == remainingCalls.Count)
				return null;

			calls = remainingCalls.ToArray();
			return new PulledScopeSummary()
			{
				Origin = PulledScopeSummary.PulledContextOrigin.SymbolByName,
				DiscoveredScopes = references != null ? references.Select(ToDiscoveredScope).ToArray() : null
			};
		}

		/// <summary>
		/// Picks the result kind in order: the template's postprocessor, an edit request from the
		/// calls, forced raw, the debugger's control summary, structured report, and finally
		/// merging the parsed code fences into file edits.
		/// </summary>
		PostprocessingResults PostprocessReply(string[] lines, TaskQueue queue, IPostprocessor postprocessor, IDebugCallContext<IDEControlCallContext>[] calls, string replyText)
		{
			if (postprocessor != null)
				return postprocessor.Postprocess(lines, this, _StepIndex);

			var editRequest = calls != null ? calls.OfType<RequestCodeEdit>().FirstOrDefault() : null;
			if (editRequest != null && editRequest.EditRequest != null)
				return new PostprocessingResults.EditRequest() { Lines = editRequest.EditRequest.Split('\n') };

			if (_Postprocessing is AdvancedPromptTemplate.PostprocessingRequest.ForcedRaw)
				return new PostprocessingResults.RawReply();

			var edits = ResponseBlockParser.ParseBlocks(lines, _Snippets.Select(x => x.ToString()))
				.ToArray()
				.OfType<ResponseBlock.CodeFenceBlock>()
				.Select(x => x.ToCodeEdit())
				.ToList();

			_ErrorAnnotator?.StripErrorMarkers(edits);

			// In a debugging session without a progress queue there is no result at all.
			if (_Session._DebuggingSession != null)
			{
				if (queue == null)
					return null;

				var controlSummary = _Session._DebuggingSession.GetControlSummary(new CallContextSnapshot(_Session.ChatPanel.RequestContext, this, queue, _Snippets,
					edits.ToArray(), calls, _StepIndex, replyText, _Session._Documents, _Session._IntSetCache));
				if (controlSummary != null)
					return controlSummary;
			}

			if (_Postprocessing is AdvancedPromptTemplate.PostprocessingRequest.StructuredReport)
				return new PostprocessingResults.StructuredReport();

			var changes = new ChangeCollector();
			ImpactAnalysisRequest impact = null;
			if (_Postprocessing is AdvancedPromptTemplate.PostprocessingRequest.AnalyzeEditImpact && !_IsImpactAnalysisFollowup)
				impact = new ImpactAnalysisRequest();

			RejectedEdit[] rejectedEdits = null;

			// Snippets are grouped by their language's postprocessor. Groups with no postprocessor
			// run last and are merged by the request's merging strategy, falling back to text
			// normalization.
			foreach (var group in _Snippets.GroupBy(x => x.Source?.Language?.GetPostprocessor()).OrderBy(x => x.Key == null ? 1 : 0))
			{
				if (group.Key != null)
				{
					var input = new PostprocessingInput(group.ToArray(), _StepIndex, edits, _Request.Scopes.AllScopes.ToArray());
					group.Key.Process(input, changes, impact);
				}
				else if (_Request.MergingStrategy is CodeMergingStrategy.FallbackDiff)
					new FallbackDiffMerger(group.ToArray(), _Session._Context).Merge(_StepIndex, edits.ToArray(), changes, ref rejectedEdits);
				else if (_Request.MergingStrategy is CodeMergingStrategy.InteractiveDiff)
					new InteractiveDiffMerger(group.ToArray(), _Session._Context).Merge(_StepIndex, edits.ToArray(), changes, ref rejectedEdits);
				else
					new TextNormalizer(group.ToArray(), _Session._Context).Apply(_StepIndex, edits.ToArray(), changes);
			}

			// The scopes found for the changed symbols are pulled into the next step (an
			// impact-analysis follow-up, which does not analyze again).
			if (impact != null && impact.Symbols.Count > 0)
			{
				_ImpactScopes = new SymbolReferenceResolver(_Session, impact.Symbols, _Snippets).Resolve(this, _StepIndex);
				DebugLog.Write("Impact analysis");
			}

			foreach (var fileChanges in changes.GetChangedFiles())
			{
				// Every file with changes must come from a snippet, or the step fails; read-only
				// files take edits only when the template allows editing all snippets.
				if (!_EditedFiles.TryGetValue(fileChanges.Path, out var editedFile))
					throw new Exception($"{fileChanges.Path} does not have a saved checkpoint");

				if (editedFile.IsWritable || _AllowEditingAllSnippets)
					editedFile.SuggestedEdits = fileChanges.ToEdits();
			}

			// Each new file gets a writable entry whose single edit replaces the whole file text.
			foreach (var newFile in changes.GetNewFiles().EnsureNotNull())
			{
				var path = new DocumentPath(newFile.Snippet.FilePath, null, null);
				_EditedFiles[path] = new EditedFile(path, true)
				{
					IsNewFile = true,
					SuggestedEdits = new CoarseTextEdit[] { CoarseTextEdit.ReplaceEntireFile(path, newFile.Snippet.Text) }
				};
			}

			// Any parsed code fence makes a regular edit, even one that changed no file; the
			// rejected edits it carries drive Execute's retry loop.
			if (edits.Count > 0)
				return new PostprocessingResults.RegularEdit() { PersistentScopesCreatedByAI = changes.GetCreatedScopes(), RejectedEdits = rejectedEdits };

			return new PostprocessingResults.RawReply();
		}

		/// <summary>
		/// Runs on the main thread. The step is appended before ApplyStep, so its index is Count -
		/// 1. A structured report is stored, and the method then decides whether to end a debugging
		/// run, start the next step, or drop the progress queue.
		/// </summary>
		void OnStepCompleted(LinearAIEditingStep step)
		{
			ReportStatus(null);
			_Session.ChatPanel.ContextSelection = null;
			_Session._PendingChatRequest = null;
			_Session._TmpApplicationSteps.Add(step);
			_Session.RunSummary += step.Summary;
			_Session.ApplyStep(_Session._TmpApplicationSteps.Count - 1, step);

			_Session.ChatPanel.InitializeRequest(AiEditSession.EditRequestKind.Restore, step.OriginalRequest, step.PostprocessingResult, step.PulledScopes, step.ToolCallCount, new StepWrapper(step));
			_Session._HistoryWriter?.SaveAsIncomplete();

			if (step.PostprocessingResult is PostprocessingResults.StructuredReport)
			{
				var sink = _Session.ReportSink;
				if (sink != null)
					sink.SetReport(step.AddedMessages?.OfType<TextChatMessage>()?.LastOrDefault()?.Text);
			}

			if (_Session._DebuggingSession != null)
			{
				var controlSummary = step.PostprocessingResult as PostprocessingResults.IDEControlSummary;
				var response = controlSummary?.ModalResponse;
				// A debugging step with no response, no tool messages and no batch results ends
				// with an error telling the user that no more tool calls came.
				if (response == null && !step.AddedMessages.OfType<ToolChatMessage>().Any())
				{
					if (controlSummary == null || controlSummary.BatchJobResults.IsNullOrEmpty())
						response = new PostprocessingResults.IDEControlSummary.ModalResponseToUser.Basic() { Text = "The AI did not produce any additional tool calls", Type = StatusReportType.Error };
				}

				if (response != null)
				{
					_Session.FinishMultiStepRun();
					_Session.ChatPanel.PromptModel.SetModalResponseStatus(response);
					return;
				}

				// Otherwise the debugging run goes on: the next step is started with the Cancel
				// step action.
				_Session.ChatPanel.StartStep(AiEditSession.StepAction.Cancel, true, true);
				return;
			}

			if (step.AutoStartNextStep)
			{
				// Pulled scopes start a planning step, and other auto-starts a default step.
				if (step.PulledScopes != null)
				{
					_Session.ChatPanel.StartStep(AiEditSession.StepAction.Planning, true, true);
					return;
				}

				_Session.ChatPanel.StartStep(AiEditSession.StepAction.Default, true, true);
				return;
			}

			// No follow-up step, so the multi-step progress queue is dropped.
			_Session.ChatPanel.MultiStepProgress = null;
		}

		protected override void OnStatus(StatusReport status)
		{
			base.OnStatus(status);
			// File states refresh asynchronously on the dispatcher, after the status has been
			// recorded.
			GetDispatcher().Async(RefreshStatus, DispatchPriority.Normal);
		}

		/// <summary>
		/// Marks the session failed, refreshes the files, ends any multi-step run, and reverts the
		/// previous step if the user asks to.
		/// </summary>
		protected override void OnFailed(Exception ex)
		{
			base.OnFailed(ex);
			_Session.State = AISessionState.Failed;
			_Session.UpdateFileStates(Capabilities.Read);
			_Session.FinishMultiStepRun();
			if (ShouldRollBack())
				_Session.RevertLastStep();
		}

		/// <summary>
		/// A step the session started by itself (a continuation of the previous step) that failed
		/// leaves the previous step's edits for the user to keep or revert.
		/// </summary>
		bool ShouldRollBack()
		{
			if (!_IsAutoStarted || _Session._TmpApplicationSteps.Count == 0)
				return false;
			return _Session.Model.IdeHost.Owner.Messages.Ask("The AI step that continued the previous one failed. Revert the changes of the previous step?", CommonMessageBoxImageType.Question) == true;
		}

		/// <summary>
		/// AddedAtStep is the next step's index, so the Info-mode scope filter keeps these scopes
		/// in the following request.
		/// </summary>
		PersistentScope ToDiscoveredScope(ResolvedReference2 reference)
		{
			return reference.ToPersistentScope(_StepIndex + 1, new ReferencedNodeQuotingMode.Full(), new PersistentScopeOrigin.ModelDrivenDiscovery());
		}

		void RefreshStatus()
		{
			_Session.UpdateFileStates(Capabilities.Read);
		}
	}

	/// <summary>
	/// Pairs a reverted step with the step that came before it; a null previous step means it was
	/// first. ReplayStep uses the pair to check replay order.
	/// </summary>
	public class ReplayableStep
	{
		public readonly LinearAIEditingStep Step;
		public readonly LinearAIEditingStep PreviousStep;

		public ReplayableStep(LinearAIEditingStep step, LinearAIEditingStep previousStep)
		{
			Step = step;
			PreviousStep = previousStep;
		}
	}

	public class PathRebaser
	{
		readonly string _BaseDirectory;

		public PathRebaser(string baseDirectory)
		{
			_BaseDirectory = baseDirectory;
		}

		/// <summary>
		/// Invalid paths are returned unchanged; valid ones become relative to the base directory
		/// and keep their target ID.
		/// </summary>
		public DocumentPath Rebase(DocumentPath path)
		{
			if (!path.IsValid)
				return path;

			return new DocumentPath(NameSanitizer.GetRelativePath(_BaseDirectory, path.FullPath, NameSanitizer.PathRelation.AllowOutOfTree, RelativePathFlags), path.TargetID, null);
		}
	}

	/// <summary>
	/// Results of the accept-or-revert box; ReviewChanges is also what closing the box without a
	/// button means.
	/// </summary>
	public enum ConfirmResult
	{
		AcceptAll,
		RevertAllChoice,
		ReviewChanges,
	}
}
