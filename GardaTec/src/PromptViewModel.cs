/*
 * View model for the AI prompt editor, with the prompt text held in a TextBuffer behind an
 * EditorDocument5. A lexer hook turns @-references whose ids are in the tag map into tagged tokens
 * and leaves lines inside code fences alone. Each prompt change bumps a version counter and
 * restarts the recompletion timer. It may also open a completion popup when '@' starts a word.
 * When the timer fires, a ReferenceResolveJob thread collects the references named in the prompt
 * and resolves symbols that have no file. It then posts back to the UI dispatcher, where stale
 * results start a new job and current ones go to the reference sink. The class also tracks the
 * selected error set and the expanded prompt alternatives.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using ObroVex.GUI;
using ObroVex.GUI.DialogWindows;
using ObroVex.GUI.Models.PromptEditor;
using ObroVex.Session;
using ObroVex.Templates;

public class PromptViewModel : ToolWindowModelBase
{
	readonly EditSession _EditSession;
	readonly AiEditSession _Session;
	readonly DocumentPath _PromptPath;
	/// <summary>
	/// Restarted on every prompt change, so background reference resolution starts only after edits
	/// pause for the timer's interval.
	/// </summary>
	PollingTimer _RecompletionTimer;
	ICompletionPopupHost _CompletionHost;
	/// <summary>
	/// Non-null while a completion popup is open; a second popup is not opened until the Dismissed
	/// handler clears it.
	/// </summary>
	PromptCompletionPopup.ModelImpl _CompletionPopup;
	DateTime _LastTextChange;
	/// <summary>
	/// Incremented on every prompt change; each job captures it so that results computed for older
	/// text can be recognized and dropped.
	/// </summary>
	int _CurrentCompletionIteration;
	/// <summary>
	/// At most one resolve job runs at a time; the timer handler does nothing while this is set.
	/// </summary>
	ReferenceResolveJob _CurrentlyProcessedRequest;
	readonly IReferenceSink _ReferenceSink;
	readonly bool _IsInIDE;
	readonly EditorDocument5 _Prompt;
	bool _IsDisposed;
	bool _IsPlanningMode;
	SplitButtonOptionList _ExpandedPromptAlternatives;
	ActionableErrorSet[] _AllErrorSets;
	ActionableErrorSet _SelectedErrorSet;
	bool _ReusedErrorFixingPrompt;
	StatusReport _ModalReplyStatus;

	TextBuffer _PromptAccumulator = new TextBuffer(null);
	/// <summary>
	/// References keyed by their Tag; the lexer looks ids up here, and each job works on a copy.
	/// </summary>
	Dictionary<string, PromptBasedReference> _AllReferencesByTag;
	/// <summary>
	/// -1 means no error count is known, which selects the generic wording in IncludedErrorSummary.
	/// </summary>
	int _ErrorSetsToIncludeInContext;

	public PromptViewModel(SystematicScope scope, AiEditSession session, DocumentPath promptPath, IReferenceSink referenceSink, bool isInIDE) : base(scope)
	{
		_AllReferencesByTag = new Dictionary<string, PromptBasedReference>();
		_ErrorSetsToIncludeInContext = -1;
		_ReferenceSink = referenceSink;
		_IsInIDE = isInIDE;

		EditorDocument5 prompt = new EditorDocument5(this, _PromptAccumulator, false, null, null);
		prompt.AttachBackend(new PromptEditorHooks(this));
		_Prompt = prompt;

		// Prompt changes are delivered at background priority to OnPromptChanged, which drives
		// both versioning and @-completion.
		PromptDocument.GetDocumentModel().GetChangeNotifier().Subscribe(new TypedEventHandler<DocumentModel, DocumentChangeEventArgs>(OnPromptChanged), EventDeliveryPriority.Background);
		_EditSession = PromptDocument.CreateEditSession();
		// Adds the line handler that anchors spans and glyphs to the tag tokens produced by
		// PromptEditorHooks.
		PromptDocument.RegisterBackend(new PromptTagLineHandler(this));

		_Session = session;
		_PromptPath = promptPath;
		_RecompletionTimer = new PollingTimer(200d, new EventHandler(_TriggerBackgroundCompletions), false, null, null);
	}

	public ICompletionPopupHost CompletionHost
	{
		get => _CompletionHost;
		set => _CompletionHost = value;
	}

	/// <summary>
	/// Runs on the UI dispatcher when a job finishes. The slot is cleared first so a new job can
	/// start. If the text changed meanwhile (job built at version 3, counter now 5), the links are
	/// discarded and a job for version 5 is started at once.
	/// </summary>
	private void OnCompletionProcessed(ReferenceResolveJob request, PromptBasedReference[] links)
	{
		_CurrentlyProcessedRequest = null;
		if (request.Version != this._CurrentCompletionIteration)
		{
			_CurrentlyProcessedRequest = new ReferenceResolveJob(this, _CurrentCompletionIteration);
			return;
		}
		_ReferenceSink?.AddReferences(links);
	}

	private void _TriggerBackgroundCompletions(object sender, EventArgs e)
	{
		// Stopping here makes each restart produce a single tick.
		_RecompletionTimer.Stop();
		if (IsDisposed)
			return;
		// A running job is not interrupted; if its text is stale, OnCompletionProcessed starts the
		// follow-up job.
		if (_CurrentlyProcessedRequest != null)
			return;

		_CurrentlyProcessedRequest = new ReferenceResolveJob(this, _CurrentCompletionIteration);
	}

	private void OnPromptChanged(DocumentModel sender, DocumentChangeEventArgs e)
	{
		_CurrentCompletionIteration++;
		_LastTextChange = DateTime.Now;
		_RecompletionTimer.Stop();
		_RecompletionTimer.Start();

		// Only typed-character edits can open the popup; pastes and deletions just update the
		// version and timer.
		if (!(e.Operation is TypedTextChange change))
			return;

		char? typedChar = change.GetTypedCharacter();
		if (!typedChar.HasValue)
			return;

		char ch = typedChar.GetValueOrDefault();
		if (CompletionHost == null || _CompletionPopup != null)
			return;

		try
		{
			SourceCoordinates primaryCoordinates;
			SourceCoordinates textCoordinates = e.Extent.GetEnd();
			// The lexer state marks lines inside a code fence, where '@' is not a reference.
			if (PromptDocument.GetLexerStateAtLine(textCoordinates.Line) is TokenizerBlockState)
				return;

			// Text of the current line up to the caret.
			string line = PromptDocument.GetDocumentModel().GetLine(textCoordinates.Line).Text.Substring(0, textCoordinates.CharOffset);
			string possiblePath = null;
			// Typing '@' itself anchors the popup at the start of the inserted range, with no text
			// typed after it yet.
			if (ch == '@')
			{
				primaryCoordinates = e.Extent.GetRange().InclusiveStart;
			}
			else
			{
				// Otherwise the caret must follow an '@' on this line, and everything after that
				// '@' must be read as one reference id. If ReadReferenceId stops before the end,
				// the caret has left the id and no popup opens.
				int idx = line?.LastIndexOf('@') ?? -1;
				if (idx >= 0)
				{
					primaryCoordinates = new SourceCoordinates(textCoordinates.Line, idx);
					possiblePath = line.Substring(idx + 1);
					line = line.Substring(0, idx);
					int nextNonPathChar = 0;
					PromptReferenceExpander.ReadReferenceId(possiblePath, ref nextNonPathChar);
					if (nextNonPathChar < possiblePath.Length)
						return;
				}
				else
					return;
			}

			// Recomputed as the text before the '@', so the next check looks at the character just
			// before it.
			line = PromptDocument.GetDocumentModel().GetLine(primaryCoordinates.Line).Text.Substring(0, primaryCoordinates.CharOffset);
			// The popup opens only when '@' starts the line or follows whitespace, so text like
			// "a@b" does not trigger it.
			if (string.IsNullOrEmpty(line) || char.IsWhiteSpace(line[line.Length - 1]))
			{
				// possiblePath carries the text already typed after '@', or null when '@' was just
				// typed.
				var model = new PromptCompletionPopup.ModelImpl(primaryCoordinates, PromptDocument, _Session.host, _PromptPath, possiblePath);
				_CompletionPopup = model;
				model.ReferenceCommitted += _OnReferenceCommitted;
				model.Dismissed += _CompletionPopupDismissed;
				CompletionHost.ShowCompletionPopup(new CompletionPopupRequest(model, primaryCoordinates));
			}
		}
		catch (Exception ex)
		{
			// Failures are reported instead of being thrown out of the change handler.
			ErrorReporter.ReportException(PromptDocument, ex, "failed to process @-completion");
		}
	}

	private void _CompletionPopupDismissed(object sender, EventArgs e)
	{
		// Only the popup currently tracked clears the field, so a late event from an older popup
		// has no effect.
		if (sender == _CompletionPopup)
		{
			_CompletionPopup = null;
		}
	}

	private void _OnReferenceCommitted(object sender, PromptReferenceEventArgs e)
	{
		// A reference without a tag cannot be looked up by the lexer and is ignored; the same tag
		// replaces the earlier entry.
		string tag = e.Reference?.Tag;
		if (tag != null)
			_AllReferencesByTag[tag] = e.Reference;
	}

	public override void Dispose()
	{
		// Set before disposal so running jobs see IsCancelled and later timer ticks return early.
		IsDisposed = true;
		_Prompt.Dispose();
		base.Dispose();
	}

	public EditorDocument5 PromptDocument => _Prompt;

	public string Prompt
	{
		get => _PromptAccumulator.GetCurrentText();
		set
		{
			_PromptAccumulator.ReplaceAll(value);
			OnPropertyChanged("Prompt");
		}
	}

	public PromptBasedReference[] PromptReferences
	{
		// Gives null rather than an empty array when no references are held.
		get => _AllReferencesByTag.Values.ToArray().NullIfEmpty();
		private set
		{
			// Replaces the whole map; entries without a tag are skipped, and for duplicate tags
			// the last one wins.
			_AllReferencesByTag.Clear();
			foreach (var r in value.EnsureNotNull())
			{
				if (r.Tag != null)
					_AllReferencesByTag[r.Tag] = r;
			}
		}
	}

	public bool IsDisposed { get => _IsDisposed; private set => _IsDisposed = value; }
	public bool IsPlanningMode { get => _IsPlanningMode; private set => _IsPlanningMode = value; }

	public void SetPromptWithAlternatives(
		string prompt,
		PromptBasedReference[] references,
		SavedAISession.PostprocessingResults postprocessingResults = null)
	{
		// References are replaced before the text, so the tag map already holds them when the new
		// prompt is set and changes.
		PromptReferences = references;
		ModalReplyStatus = null;
		// Alternatives are shown only for expanded instructions that carry options; any other
		// result clears them.
		if (postprocessingResults is SavedAISession.PostprocessingResults.ExpandedInstructions instructions && !instructions.Options.IsNullOrEmpty())
		{
			var options = instructions.Options.ArraySelect(o => new PromptAlternativeOption(this, o));
			ExpandedPromptAlternatives = new SplitButtonOptionList(options);
		}
		else
			ExpandedPromptAlternatives = null;
		Prompt = prompt;
		OnPropertyChanged(nameof(IsPlanningMode));
	}

	public SplitButtonOptionList ExpandedPromptAlternatives { get => _ExpandedPromptAlternatives; set { _ExpandedPromptAlternatives = value; OnPropertyChanged(nameof(ExpandedPromptAlternatives)); } }
	public ActionableErrorSet[] AllErrorSets { get => _AllErrorSets; set { _AllErrorSets = value; OnPropertyChanged(nameof(AllErrorSets)); } }
	public ActionableErrorSet SelectedErrorSet { get => _SelectedErrorSet; set => SelectErrorSet(value, true); }

	/// <summary>
	/// Always resets the included-error count to unknown. Only when updateSessionSaveState is true
	/// and the selection really changed is the session store touched and a new analysis requested.
	/// </summary>
	public void SelectErrorSet(ActionableErrorSet value, bool updateSessionSaveState)
	{
		bool changed = _SelectedErrorSet != value;
		_SelectedErrorSet = value;
		_ErrorSetsToIncludeInContext = -1;
		OnPropertyChanged(nameof(SelectedErrorSet));
		OnPropertyChanged(nameof(IncludedErrorSummary));
		if (updateSessionSaveState && changed)
		{
			string bestPath = value?.GetStableDisplayPath();
			// A set with no stable path still triggers the analysis, but the stored preference
			// keeps its old value.
			if (bestPath != null)
				_Session.host.ProjectInfoProvider.store.MarkUnsaved().PreferredErrorSource = bestPath;

			_Session.RequestContext.RequestAnalysis(false, null, null);
		}
	}

	public bool ReusedErrorFixingPrompt { get => _ReusedErrorFixingPrompt; private set { _ReusedErrorFixingPrompt = value; OnPropertyChanged(nameof(ReusedErrorFixingPrompt)); } }

	public string IncludedErrorSummary
	{
		get {
			// For example, a count of 3 gives "The context includes 3 error messages from:".
			if (_ErrorSetsToIncludeInContext < 0)
				return "The context includes error messages from:";
			return string.Format("The context includes {0} error messages from:", _ErrorSetsToIncludeInContext);
		}
	}

	public Dictionary<string, PromptBasedReference> GetReferences()
	{
		// Returns the live map, not a copy, so changes made by callers also affect tokenization
		// and later jobs.
		return _AllReferencesByTag;
	}

	public bool CancelCompletion()
	{
		if (_CompletionPopup != null)
		{
			_CompletionPopup.Cancel();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Error sets are offered only for templates that have an actionable error layer; otherwise the
	/// list and the selection are cleared.
	/// </summary>
	public void ApplyErrorSetsForTemplate(StructuredEditingContext context, AdvancedPromptTemplate selection, bool upgradeExisting)
	{
		if (ErrorAnnotator.HasActionableErrorLayer(selection))
		{
			var allErrorFiles1 = _Session.host.WorkspaceServices.GetActionableErrorSets(default(ActionableErrorRequest), context.Path);
			var preferredKey = _Session.host.ProjectInfoProvider.store.Value.PreferredErrorSource;
			ActionableErrorSet preferred = null;
			// An error set chosen in an error-fixing context wins and is appended when absent, so
			// it appears among the choices.
			if (_Session.ConfigurationState is ConfigurationState.ErrorFixingContext dc && dc.SelectedErrorSet != null)
			{
				preferred = dc.SelectedErrorSet;
				if (allErrorFiles1 == null || !allErrorFiles1.Contains(preferred))
					allErrorFiles1 = allErrorFiles1.AppendSlow(preferred);
			}
			else
				preferred = allErrorFiles1?.FirstOrDefault(p => p.GetStableDisplayPath() == preferredKey) ?? allErrorFiles1?.FirstOrDefault();
			AllErrorSets = allErrorFiles1;
			SelectErrorSet(preferred, upgradeExisting);
		}
		else
		{
			AllErrorSets = null;
			SelectErrorSet(null, upgradeExisting);
		}
	}

	internal void SetIncludedErrorCount(int errorsToInclude)
	{
		_ErrorSetsToIncludeInContext = errorsToInclude;
		OnPropertyChanged(nameof(IncludedErrorSummary));
	}

	public void ClearPrompt()
	{
		Prompt = "";
		ReusedErrorFixingPrompt = false;
	}

	public void ReusePromptFromLookup(AIEditingEngine engine)
	{
		// The prompt is left unchanged when the dialog returns null.
		string generatedPrompt = PromptLookupDialog.Run(engine.IdeHost.Owner, engine.SessionHistory, engine.IdeHost.Cache.Workspace.CreateWorkspaceReference());
		if (generatedPrompt != null)
		{
			Prompt = generatedPrompt;
			ReusedErrorFixingPrompt = false;
		}
	}

	internal void ReuseErrorFixingPrompt(AIEditingEngine engine, StructuredEditingContext context)
	{
		string generatedPrompt = engine.SessionHistory.FindPendingPrompt(context);
		if (generatedPrompt != null)
		{
			Prompt = generatedPrompt;
			// Marks the text as a reused error-fixing prompt; ClearPrompt and a lookup from the
			// dialog reset this flag.
			ReusedErrorFixingPrompt = true;
		}
	}

	public StatusReport ModalReplyStatus { get => _ModalReplyStatus; private set { _ModalReplyStatus = value; OnPropertyChanged(nameof(ModalReplyStatus)); } }

	internal void SetModalResponseStatus(SavedAISession.PostprocessingResults.IDEControlSummary.ModalResponseToUser r)
	{
		// Only Basic responses have a message; any other response becomes a generic error status.
		// The prompt is then cleared.
		ModalReplyStatus = (r as SavedAISession.PostprocessingResults.IDEControlSummary.ModalResponseToUser.Basic)?.ToStatusMessage() ?? new StatusReport(StatusReportType.Error, "Unknown error", null);
		Prompt = null;
	}

	/// <summary>
	/// For each tokenized line, every tag token gets a PromptReferenceSpan anchored to it, and
	/// technique references also get a glyph marker at the token start.
	/// </summary>
	class PromptTagLineHandler : IDocumentBackend
	{
		readonly PromptViewModel _Model;

		public PromptTagLineHandler(PromptViewModel model)
		{
			_Model = model;
		}

		public void OnLineTokenized(LineTokenizedEventArgs line)
		{
			foreach (LexToken token in line.Tokens.EnsureNotNull())
			{
				if (token.Source is PromptTagData data && new PromptReferenceSpan(data.Reference, line, token.StartOffset, token.EndOffset, data).Reference is PromptBasedReference.TechniqueReference)
				{
					CommonVectorGlyph glyph = (CommonVectorGlyph)5;
					line.AddMarkers(token.StartOffset, _Model._EditSession, new IRegionTextProvider[] { new GlyphMarker(glyph, default(MarkerAlignment), data) });
				}
			}
		}
	}

	/// <summary>
	/// Source data of a tag token; RawValueForColorMapping returns the tag type, so the coloring
	/// can differ for techniques, files and symbols.
	/// </summary>
	class PromptTagData : ChunkSource
	{
		public readonly PromptTagType TagType;
		public readonly PromptBasedReference Reference;
		object _PresenterCache;

		public PromptTagData(PromptTagType tagType, PromptBasedReference reference)
		{
			TagType = tagType;
			Reference = reference;
		}

		public TokenFlags Flags => default(TokenFlags);

		public object RawValueForColorMapping => TagType;

		public object PresenterCache
		{
			get => _PresenterCache;
			set => _PresenterCache = value;
		}
	}

	/// <summary>
	/// A single shared instance marks lines inside a code fence; Matches compares by type only.
	/// </summary>
	class TokenizerBlockState : LexerState
	{
		public static readonly TokenizerBlockState Instance = new TokenizerBlockState();

		public bool Matches(LexerState other)
		{
			return other is TokenizerBlockState;
		}
	}

	/// <summary>
	/// Acts as the document's lexer; the other editor hooks do nothing or return empty values.
	/// </summary>
	class PromptEditorHooks : DocumentBackendBase, ILexer
	{
		readonly PromptViewModel _Parent;

		public PromptEditorHooks(PromptViewModel parent)
		{
			_Parent = parent;
		}

		public void HandleClickWithModifiers(ClickModifiersArgs args)
		{
		}

		public ILexer Tokenizer => this;

		public LexerLineInput CreateTokenizationRequestTemplate()
		{
			return null;
		}

		public SourceRange GetWordExtents(SourceCoordinates coordinates, WordExtentsOptions options)
		{
			return SourceRange.Invalid;
		}

		public IndentationResult<IndentationEdit> HandleSmartIndentation(SourceCoordinates coordinates, string insertedText, EditingParameters parameters)
		{
			return default(IndentationResult<IndentationEdit>);
		}

		/// <summary>
		/// A fence line flips the state, for example null to block at the first fence and back to
		/// null at the next, and yields no tokens. Lines inside a fence yield none either.
		/// Otherwise each hit whose id is in the tag map becomes a token typed by its reference
		/// kind, and unknown ids stay plain text.
		/// </summary>
		public IEnumerable<LexToken> TokenizeLine(LexerLineInput request, ref LexerState parent)
		{
			if (PromptReferenceExpander.IsCodeFenceLine(request.Text))
			{
				if (parent is TokenizerBlockState)
					parent = null;
				else
					parent = TokenizerBlockState.Instance;
				return null;
			}

			if (parent is TokenizerBlockState)
				return null;

			var hits = PromptReferenceExpander.FindReferences(request.Text);
			if (hits.IsNullOrEmpty())
				return null;

			var tokens = new List<LexToken>();
			foreach (var hit in hits)
			{
				if (_Parent._AllReferencesByTag.TryGetValue(hit.Id, out var reference))
				{
					if (reference is PromptBasedReference.TechniqueReference)
						tokens.Add(new LexToken(new PromptTagData(PromptTagType.Technique, reference), hit.Start, hit.End, request.Text));
					else if (reference is PromptBasedReference.FileReference)
						tokens.Add(new LexToken(new PromptTagData(PromptTagType.File, reference), hit.Start, hit.End, request.Text));
					else if (reference is PromptBasedReference.SymbolReference)
						tokens.Add(new LexToken(new PromptTagData(PromptTagType.Symbol, reference), hit.Start, hit.End, request.Text));
				}
			}

			return tokens;
		}
	}

	/// <summary>
	/// Snapshots the prompt and the tag map on the UI thread, then resolves references on its own
	/// thread. It serves as its own task context and counts as cancelled once the model is
	/// disposed.
	/// </summary>
	class ReferenceResolveJob : TaskContext, CancellationRegistration, CancelFlag
	{
		readonly PromptViewModel _Model;
		readonly Dictionary<string, PromptBasedReference> _References;

		public readonly int Version;
		string _Prompt;

		public bool IsCancelled => _Model.IsDisposed;
		public UiDispatcher TaskDispatcher => _Model._Session.host.Services;

		public ReferenceResolveJob(PromptViewModel model, int version)
		{
			_Model = model;
			// The worker reads this copy, not the map the UI thread keeps changing.
			_References = new Dictionary<string, PromptBasedReference>(model._AllReferencesByTag);
			this.Version = version;
			_Prompt = model.Prompt;
			// Started last, after every field the thread reads has been set.
			new Thread(_ThreadProc).Start();
		}

		/// <summary>
		/// Looks a symbol up by its language and canonical id. Each result that has a project sets
		/// the symbol's file and persistent reference, so the last such result is the one kept.
		/// </summary>
		private class SymbolResolveItem : SymbolLookupRequest
		{
			public readonly PromptBasedReference.SymbolReference Symbol;

			public SymbolResolveItem(PromptBasedReference.SymbolReference reference) : base(PromptLookupKind.ExactCaseCanMatchFirstAlternative, reference.LanguageID, reference.CanonicalID.ID, null)
			{
				this.Symbol = reference;
			}

			internal void ApplyResolvedFiles()
			{
				foreach (SourceLocation2 result in GetResults())
				{
					if (result.HasProject())
					{
						Symbol.File = new PromptBasedReference.FileReference()
						{
							FullPath = result.GetPath()
						};
						Symbol.PersistentReference = result.ToResolvedReference().GetNodeLookup();
					}
				}
			}
		}

		/// <summary>
		/// Collects the references named in the prompt in order of appearance, keeping repeats.
		/// Symbols without a file are resolved through workspace services on this thread.
		/// </summary>
		private void _ThreadProc()
		{
			List<PromptBasedReference> links = new List<PromptBasedReference>();
			try
			{
				foreach (var mt in PromptReferenceExpander.FindReferences(_Prompt))
				{
					if (_References.TryGetValue(mt.Id, out var reference))
						links.Add(reference);
				}
				// Only symbols that still have no file need a lookup.
				var toProcess = links.OfType<PromptBasedReference.SymbolReference>().ArrayWhere(r => r.File == null);
				if (toProcess.Length != 0)
				{
					var requests = toProcess.ArraySelect(r => new SymbolResolveItem(r));
					_Model._Session.host.WorkspaceServices.ResolveSymbolsFromWorkerThread(this, new TestSelection(requests));
					foreach (var r in requests)
						r.ApplyResolvedFiles();
				}
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(_Model._Session.host, ex, "failed to parse the prompt");
			}
			finally
			{
				// Posted in finally so OnCompletionProcessed always runs, even after an exception,
				// and clears the running-job slot.
				_Model._Session.host.Services.Async(new Action(() =>
				{
					_Model.OnCompletionProcessed(this, links.ToArray());
				}), default(DispatchPriority));
			}
		}

		public void ReportStatus(StatusReport statusMessage)
		{
		}

		public IDisposable BeginWork(Action action, bool allowParallelExecution = false)
		{
			return null;
		}

		UiDispatcher TaskContext.Dispatcher => TaskDispatcher;
		void TaskContext.ReportProgress(StatusReport report) => ReportStatus(report);
		IDisposable CancellationRegistration.RegisterCancelCallback(Action onCancel, bool flag) => BeginWork(onCancel, flag);
		bool CancelFlag.WasCancelled() => IsCancelled;
	}

	/// <summary>
	/// A split-button entry titled by the option; clicking it replaces the parent's prompt with the
	/// option's instructions.
	/// </summary>
	public class PromptAlternativeOption : SplitButtonOption, IExpandedPromptAlternative
	{
		public readonly SavedAISession.PostprocessingResults.ExpandedInstructions.Option Source;

		public PromptAlternativeOption(PromptViewModel parent, SavedAISession.PostprocessingResults.ExpandedInstructions.Option option)
		{
			this.Source = option;
			Text = Source.Title;
			this.Click += (a, b) =>
			{
				parent.Prompt = Source.Instructions;
			};
		}
		public string Prompt => Source.Instructions;
	}
}
