/*
 * Runs the editor session for one open source document and connects the editor model to a language
 * backend. Text changes go to a coordinate tracker and to the backend. Undoable edits bump an edit
 * version and mark the document for reparse. Parses and backend queries run as tracked background
 * operations, and each one carries a coordinate mapper so that its result can be moved onto text
 * that changed while it ran. Parse results update lexer options, outline, diagnostics and folding,
 * while caret and typing events drive completion lists, signature hints, reference highlights,
 * go-to navigation and tracepoint watches. AttachBackend must run before any backend feature does
 * anything, and Bind decides whether the document is active and may parse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework;
using Dravidor.IDE.Framework.Languages;
using Dravidor.IDE.Framework.Languages.EditorExtensions;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.ObjectSystem;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing.SemanticOutline;
using PerLanguageSettings = Dravidor.IDE.Framework.LanguageSystemSettings.PerLanguageSettings;

/// <summary>
/// One object serves as session, backend client, context host and state store, so the service, the
/// editor and the command system all share one instance and its state.
/// </summary>
internal class SourceDocument : IDocumentSession, IBackendClient, IDisposable, IContextHost, IDocumentStateStore, IContextHolder, IEditorContext
{
	private readonly DocumentLanguageService _Service;
	private readonly EditorDocument2 _Editor;
	private readonly EditorControl _Control;
	private readonly IDockableDocumentView _View;
	private IDocumentHost _Host;
	private readonly TokenizerProvider _TokenizerProvider;
	private readonly EditorDocument3 _Selection;
	private readonly HighlightSink _HighlightSink;
	/// <summary>
	/// Receives every text change from OnTextChanged, so a mapper created when an operation starts
	/// can later translate that operation's positions to the current text.
	/// </summary>
	private CoordinateTracker _CoordinateTracker = new CoordinateTracker();
	/// <summary>
	/// Starts true so that the first Bind with a visible state, or the first adaptive tick, starts
	/// a parse.
	/// </summary>
	private bool _NeedsReparse = true;
	private CompletionListController _CompletionList;
	/// <summary>
	/// The parse in flight, or null when there is none. The save, refresh and adaptive-tick paths
	/// check it so they do not start a second parse.
	/// </summary>
	private TrackedOperation<DocumentParsing.ParseResult> _PendingParse;
	/// <summary>
	/// Timing of the last completed parse. TickAdaptiveReparse spaces reparses by how long that
	/// parse took.
	/// </summary>
	private OperationTiming _LastParseTiming;
	/// <summary>
	/// Incremented on each undoable event and sent with every request's edit context.
	/// </summary>
	private int _EditVersion;
	/// <summary>
	/// Incremented per completed parse and passed to outline and folding updates so they can tell
	/// which parse their data came from.
	/// </summary>
	private int _ParseGeneration;
	/// <summary>
	/// Starts at construction time and is refreshed on caret activity and undoable edits. It drives
	/// both the caret delay and the delay after typing.
	/// </summary>
	private DateTime _LastEditTime = DateTime.Now;
	private readonly SemanticOutline2 _Outline;
	private readonly UnderlineProvider _Underlines;
	private readonly ChangeReviewModel _ChangeReview;
	private readonly CollapsibleRegionStore _Folding;
	/// <summary>
	/// A caret move within this window after an edit is deferred. Example: caret moves 150 ms after
	/// typing, so the update is deferred; a tick more than 200 ms after the deferral time runs it.
	/// </summary>
	private const int CaretUpdateDelayMs = 200;
	/// <summary>
	/// default(DateTime) means no deferred caret update is pending.
	/// </summary>
	private DateTime _DeferredCaretUpdateTime;
	private DocumentLanguageService.ILanguageDriverHandle _DriverHandle;
	private ILanguageBackend _Backend;
	private LexerOptions _LexerOptions;
	private PerLanguageSettings _LanguageSettings;
	private SignatureHintModel _SignatureHint;
	/// <summary>
	/// Word range of the last reference-highlight query. Invalid forces the next query, and edits
	/// reset it to Invalid.
	/// </summary>
	private SourceRange _LastWordRange = SourceRange.Invalid;
	/// <summary>
	/// Highlights owned by this document. SetHighlightedRanges disposes them before replacing them.
	/// </summary>
	private TextHighlight[] _ReferenceHighlights;
	private readonly EditorCommandTargetImpl _CommandTarget;

	/// <summary>
	/// The selection wrapper over the editor. It is passed as the buffer to most backend calls and
	/// request contexts.
	/// </summary>
	public IEditorSelection Settings => _Selection;

	/// <summary>
	/// Null until a backend is attached.
	/// </summary>
	public ILexer LanguageTokenizer => _Backend?.Tokenizer;

	/// <summary>
	/// The callback runs only when the backend returns an operation and its result yields a
	/// non-null symbol. In every other case the query ends silently.
	/// </summary>
	private void QuerySymbolInfo(WatchRequestSink symbol, SourceCoordinates position, Action<ISymbolInfo> callback)
	{
		var request = new HoverRequestContext(this, symbol, position);
		IOperation<SymbolQueries.SymbolInfoResult> operation = _Backend?.Annotator?.QuerySymbolInfo(request);
		if (operation == null)
			return;

		RunOperation(operation, args =>
		{
			ISymbolInfo info = args.Result?.GetSymbol();
			if (info != null)
				callback(info);
		});
	}

	/// <summary>
	/// A template with no text and line -1, which the tokenizer fills in per line. It carries the
	/// current parse snapshot and the lexer options from the last parse.
	/// </summary>
	internal LexerLineInput BuildTokenizationTemplate()
	{
		return new LexerLineInput(null, -1, _Backend?.Navigator, _LexerOptions, ScanFlags.None, FilePath);
	}

	/// <summary>
	/// True only while a list exists and is not closed. A null list gives null == false, which is
	/// false.
	/// </summary>
	private bool IsCompletionActive => _CompletionList?.IsClosed() == false;

	public SemanticOutline2 Context3 => _Outline;

	/// <summary>
	/// Null when the backend does not implement IFormattingBackend.
	/// </summary>
	public IDocumentOwner Owner => _Backend as IFormattingBackend;

	public event ValueChangedHandler<IContextHost, IDocumentOwner> ContextChanged;

	public UnderlineProvider Layout => _Underlines;

	public ChangeReviewModel Context2 => _ChangeReview;

	public CollapsibleRegionStore Folding => _Folding;

	public int EditVersion => _EditVersion;

	public override string ToString()
	{
		return FilePath.ToString();
	}

	/// <summary>
	/// Each operation gets a mapper created at its start, so positions in its result can be
	/// translated across edits made while it ran. A null operation is ignored.
	/// </summary>
	private void RunOperation<T>(IOperation<T> operation, Action<TrackedOperation<T>.OperationCompletedArgs> callback)
	{
		if (operation == null)
			return;

		_Service.StartParse(new TrackedOperation<T>(this, _Service.TaskRunner, operation, _CoordinateTracker.CreateMapper(), callback));
	}

	/// <summary>
	/// Throws when Context4 is null. The driver is kept for the outline parser and for the
	/// reference search in OnGoToResult.
	/// </summary>
	private void GoTo(GoToCommandTarget.GoToKindWrapper kind)
	{
		IndexSettings languageDriver = Context4 ?? throw new Exception("This document is not connected to a language driver");
		var goToRequest = new GoToRequestContext(this, (GoToKind)kind);
		GoToQueries.IGoToOperation operation = _Backend?.Annotator?.QueryGoTo(goToRequest);
		if (operation == null)
			return;

		// Wraps the backend query so that an outline lookup is tried first, and the backend query
		// runs only as the fallback inside OutlineDefinitionProvider.Run.
		if (operation.SupportsOutlineRefinement())
		{
			ISemanticOutlineParser parser = languageDriver?.GetOutlineParser();
			if (parser != null)
				operation = new OutlineDefinitionProvider(goToRequest, operation, parser);
		}

		RunOperation<GoToQueries.GoToResult>(operation, args => OnGoToResult(goToRequest, languageDriver, args));
	}

	/// <summary>
	/// A redirect is resolved once. References start a navigator search keyed by the word at the
	/// caret. A location in this file moves the caret, and a location in another valid file opens
	/// that document and moves the caret in its pane if it has one. Invalid paths and other results
	/// do nothing.
	/// </summary>
	private void OnGoToResult(GoToRequestContext goToRequest, IndexSettings languageDriver, TrackedOperation<GoToQueries.GoToResult>.OperationCompletedArgs args)
	{
		GoToQueries.GoToResult result = args?.Result;
		if (result is GoToQueries.RedirectResult redirect)
			result = redirect.Resolve();

		if (result is GoToQueries.FindReferencesResult)
		{
			// The references are searched in the symbol index and listed by the symbol navigator.
			var node = new FileNode(IndexableName.FromKey(goToRequest.EditContext.Word));
			_Service.hostServices.navigator.BeginSearch(languageDriver, node);
			return;
		}

		if (result is GoToQueries.LocationResult location)
		{
			// The same-file case moves the caret here instead of opening a second session for this
			// file.
			if (location.GetPath() == FilePath)
			{
				_Editor.GetCaretService().NavigateTo(location.GetPosition(), CaretNavigationMode.Center);
				return;
			}

			if (location.GetPath().IsValid)
			{
				if (_Service.OpenDocumentSession(location.GetPath(), DocumentKind.Source) is IDockableProjectDocument document)
				{
					EditorDocument5 pane = document.Pane;
					if (pane != null)
						pane.GetCaretService().NavigateTo(location.GetPosition(), CaretNavigationMode.Center);
				}
			}
		}
	}

	/// <summary>
	/// Wires editor events, creates the editor-facing helpers and registers two command targets on
	/// the editor's node. _CommandTarget is assigned inside the registration call and is also
	/// exposed through IEditorContext.Context.
	/// </summary>
	public SourceDocument(DocumentLanguageService service, IDocumentHost host, EditorDocument2 editor, IDockableDocumentView view, EditorControl control)
	{
		_Service = service;
		_Editor = editor;
		_Control = control;
		_View = view;
		_Host = host;
		_TokenizerProvider = new TokenizerProvider(this);
		_HighlightSink = new HighlightSink(this);
		_Host.Document.Saved += OnDocumentSaved;
		_Host.Document.Renamed += OnDocumentRenamed;
		// Normal priority, so the tracker and backend see the change before the Late handler below
		// reacts to typed characters.
		editor.GetModel().GetChangeEvents().Subscribe(new TypedEventHandler<DocumentModel, TextChangeEventArgs>(OnTextChanged), HandlerPriority.Normal);
		// Late priority, so token lookup and trigger checks run after the tracker and backend have
		// taken in the change.
		editor.GetModel().GetChangeEvents().Subscribe(new TypedEventHandler<DocumentModel, TextChangeEventArgs>(OnTextChangeProcessed), HandlerPriority.Late);
		editor.GetModel().AddDocumentEventHandler(OnDocumentEvent);
		_Selection = new EditorDocument3(editor);
		_Selection.CoordinatesChanged += OnCaretMoved;
		_Underlines = new UnderlineProvider(editor);
		_Folding = new CollapsibleRegionStore(editor);
		_ChangeReview = new ChangeReviewModel(this, editor, ((PreferenceProvider)service.Workspace).GetPreferences<ChangeReviewPreferences>());
		// Needs _Selection and Folding, so those must be constructed before this line.
		_Outline = new SemanticOutline2(_Selection, _Host.Document, Folding, ((PreferenceProvider)service.Workspace).GetPreferences<SemanticOutlinePreferences>());
		Context3.SubscribeChanged(OnOutlineChanged);
		ErrorReporter.RegisterCommandTarget(((IFocusAware)editor).SystematicNode, _CommandTarget = new EditorCommandTargetImpl(this), CommandFlags.None);
		ErrorReporter.RegisterCommandTarget(((IFocusAware)editor).SystematicNode, new GoToCommandTarget(this), CommandFlags.None);
	}

	/// <summary>
	/// A signature hint that no longer covers the caret is disposed. A reference-highlight update
	/// within CaretUpdateDelayMs of the last edit is deferred to TickAdaptiveReparse. Example: an
	/// edit at t and a caret move at t+50 ms only record the deferral time.
	/// </summary>
	private void OnCaretMoved(SourceCoordinates position)
	{
		if (_SignatureHint?.TryRefresh(this) == false)
			DisposeHelper.Dispose(ref _SignatureHint);

		if ((DateTime.Now - _LastEditTime).TotalMilliseconds < CaretUpdateDelayMs)
		{
			_DeferredCaretUpdateTime = DateTime.Now;
			return;
		}

		UpdateReferenceHighlights();
	}

	public void RefreshDisplay()
	{
		_View.Start();
	}

	/// <summary>
	/// Reparses only when the document is visible, no completion list is open, no parse is pending
	/// and ReparseOnSave is set, which is the ParseMode default.
	/// </summary>
	private void OnDocumentSaved(DocumentInfo2 document, EventArgs e)
	{
		if (Visibility != FocusState.None && !IsCompletionActive && _PendingParse == null && ParseMode.HasFlag(ParseModeFlags.ReparseOnSave))
			BeginReparse();
	}

	private void OnDocumentRenamed(DocumentInfo2 document, DocumentRenameArgs e)
	{
		_Service.MoveSession(this, e);
	}

	public IUndoStateReference GetUndoStateReference()
	{
		return _Editor.GetModel().CreateUndoStateReference();
	}

	/// <summary>
	/// Caret activity only refreshes the edit time, and backend notifications go to the backend.
	/// Undoable events also clear the word range, so the next caret move queries highlights again,
	/// and they mark the document for reparse.
	/// </summary>
	private void OnDocumentEvent(object sender, TextDocumentEventArgs e)
	{
		if (e is CaretActivityEventArgs)
		{
			_LastEditTime = DateTime.Now;
			return;
		}

		if (e is BackendNotificationEventArgs notification)
		{
			_Backend?.MarkDirty(Settings, notification);
			return;
		}

		if (e is IUndoableEvent)
		{
			_LastEditTime = DateTime.Now;
			_LastWordRange = SourceRange.Invalid;
			_NeedsReparse = true;
			_EditVersion++;
		}
	}

	private void OnTextChanged(DocumentModel sender, TextChangeEventArgs e)
	{
		// The change is converted once and shared, so the tracker and the backend see the same
		// coordinates.
		CoordinateChange change = ((ITextChange)e).Change.ToCoordinateChange();
		_CoordinateTracker.ApplyChange(change);
		_Backend?.ApplyChanges(Settings, ((ITextChange)e).Origin as ChangeSource, change);
	}

	/// <summary>
	/// For a typed character, a signature trigger wins over a completion trigger, and a
	/// suggestion-trigger chunk opens a list only when aggressive suggestions are on. While a list
	/// is open, only the signature trigger acts. Every change, typed or not, ends by clearing the
	/// reference highlights.
	/// </summary>
	private void OnTextChangeProcessed(DocumentModel sender, TextChangeEventArgs e)
	{
		if (((ITextChange)e).Origin is TypingOrigin typing)
		{
			char? typed = typing.GetTypedChar();
			if (typed.HasValue)
			{
				char ch = typed.GetValueOrDefault();
				_Backend?.OnCharTyped(Settings, ch);
				// The end of the change is just after the inserted character, so this is the token
				// that was just typed.
				LexToken token = _Editor.GetTokenAt(((ITextChange)e).Change.GetEndPosition(), TextLocationFlags.None);
				if (!IsCompletionActive)
				{
					if ((token.TriggerFlags & LexTokenFlags.SignatureTrigger) != 0)
						ShowSignatureHelp();
					else if ((token.TriggerFlags & LexTokenFlags.CompletionTrigger) != 0)
						ShowCompletions(false, ((ITextChange)e).Change.Edit.Range.InclusiveStart);
					else
					{
						ChunkSource chunk = token.Chunk;
						bool suggestionTrigger = chunk != null && (chunk.Flags & ChunkFlags.SuggestionTrigger) == ChunkFlags.SuggestionTrigger;
						if (suggestionTrigger)
						{
							if (_LanguageSettings?.EnableAggressiveSuggestions ?? false)
								ShowCompletions(false, null);
						}
					}
				}
				else if ((token.TriggerFlags & LexTokenFlags.SignatureTrigger) != 0)
					ShowSignatureHelp();
			}
		}

		// Clears the highlights because the stored ranges may no longer match the edited text.
		SetHighlightedRanges(null);
	}

	public DocumentInfo2 Document => _Host.Document;

	/// <summary>
	/// Falls back to a default path when the host or its document is null.
	/// </summary>
	public DocumentPath FilePath => ((IDocumentWindowBase)_Host)?.Document?.FullPath ?? default(DocumentPath);

	public DocumentSnapshot ParseOutput => _Backend?.Navigator;

	/// <summary>
	/// Null until AttachBackend has stored a driver handle.
	/// </summary>
	public ILanguageDriver Context4 => _DriverHandle?.GetDriver();

	/// <summary>
	/// With both flags set, the old backend is dropped and a fresh one is created from the handle.
	/// A reparse starts only when no list is open and no parse is pending, and only if the document
	/// is visible or ForceReparse is set. Otherwise _NeedsReparse stays set for Bind or the
	/// adaptive tick.
	/// </summary>
	public void RefreshBackend(BackendRefreshFlags flags = BackendRefreshFlags.None)
	{
		if (!_NeedsReparse)
			_NeedsReparse = true;

		if ((flags & BackendRefreshFlags.DropBackend) != 0)
			SetBackend(null);

		if ((flags & BackendRefreshFlags.RecreateBackend) != 0)
		{
			DocumentLanguageService.ILanguageDriverHandle handle = _DriverHandle;
			if (handle != null)
				SetBackend(handle.CreateBackend(this));
		}

		if (!IsCompletionActive && _PendingParse == null)
		{
			if (Visibility != FocusState.None || flags.HasFlag(BackendRefreshFlags.ForceReparse))
				BeginReparse();
		}
	}

	/// <summary>
	/// The old backend is disposed before it is replaced. Listeners then receive Owner, which is
	/// null when the new backend is null or is not an IFormattingBackend.
	/// </summary>
	private void SetBackend(ILanguageBackend backend)
	{
		DisposeHelper.Dispose(ref _Backend);
		_Backend = backend;
		ContextChanged?.Invoke(this, Owner);
	}

	public string LanguageName { get; private set; }

	/// <summary>
	/// One-time attachment that throws on a second call. The editor's backend is set to
	/// _TokenizerProvider, which forwards to whatever _Backend currently is.
	/// </summary>
	internal void AttachBackend(DocumentLanguageService.DriverInstantiation instantiation, PerLanguageSettings settings, ILanguageBackend backend)
	{
		if (_Backend != null)
			throw new Exception("The backend is already attached");

		_DriverHandle = instantiation.Driver;
		SetBackend(backend);
		((IEditorBackendHost)_Editor).SetBackend(_TokenizerProvider);
		DocumentKey = instantiation.LanguageId;
		_LanguageSettings = settings;
		LanguageName = instantiation.SettingsKey;
	}

	/// <summary>
	/// Disposing is raised before anything is torn down, so listeners still see a live document.
	/// The session is then removed from the service and the owned helpers are disposed.
	/// </summary>
	public void Dispose()
	{
		Disposing?.Invoke(this, EventArgs.Empty);
		_Service.RemoveSession(this);
		Context3?.Dispose();
		DisposeHelper.Dispose(ref _LexerOptions);
		DisposeHelper.Dispose(ref _Backend);
		Folding.Dispose();
		Layout.Dispose();
	}

	/// <summary>
	/// Set by Bind. None suppresses the automatic reparses in the save, refresh and cancel paths.
	/// </summary>
	public FocusState Visibility { get; private set; }

	public ParseModeFlags ParseMode { get; set; } = ParseModeFlags.ReparseOnSave;

	public EditingParameters EditSettings => ((IEditorBackendHost)_Editor).GetEditingParameters();

	public SimpleIndentationSettings IndentationSettings => EditSettings.Indentation;

	public void Save(PersistentDocumentState state)
	{
		Folding.SetCollapsedStates(state.CollapsibleRegions);
		Context3.RestoreNodeStates(state.OutlineNodes);
	}

	/// <summary>
	/// Writes the folding and outline node states into the struct. An empty array is stored as null
	/// through NullIfEmpty.
	/// </summary>
	public void Restore(ref PersistentDocumentState state)
	{
		CollapsibleRegionState[] regions = Folding.GetCollapsedStates();
		state.CollapsibleRegions = regions == null ? null : DataExtensions.NullIfEmpty(regions);
		OutlineNodeState[] nodes = Context3.GetNodeStates();
		state.OutlineNodes = nodes == null ? null : DataExtensions.NullIfEmpty(nodes);
	}

	/// <summary>
	/// Does nothing when no one listens to HintsChanged. A hint that still covers the caret is
	/// refreshed instead of querying the backend again.
	/// </summary>
	public void ShowSignatureHelp()
	{
		if (HintsChanged == null)
			return;

		if (_SignatureHint?.TryRefresh(this) ?? false)
			return;

		DisposeHelper.Dispose(ref _SignatureHint);
		var request = new CompletionRequestContext(this, false, false);
		IOperation<SignatureHelpResult> operation = _Backend?.Annotator?.QuerySignatureHelp(request);
		if (operation == null)
			return;

		RunOperation(operation, OnSignatureHelpReady);
	}

	/// <summary>
	/// Sets changed only when the values differ by object.Equals. It never resets changed to false,
	/// so the flag collects results across several calls.
	/// </summary>
	private static void Assign<T>(ref T field, T value, ref bool changed)
	{
		if (Equals(field, value))
			return;

		field = value;
		changed = true;
	}

	/// <summary>
	/// Decides whether the caret follows a separator. For an implicit trigger on the caret's line,
	/// the character two places before the typed position is also checked. Example: typed at offset
	/// 1 gives offset &lt; 2, so it counts as after a separator; typed at offset 5 tests the
	/// character at index 3.
	/// </summary>
	private void ShowCompletions(bool isExplicit = false, SourceCoordinates? typedPosition = null)
	{
		if (HintsChanged == null)
			return;

		SourceCoordinates caret = _Editor.GetCaretService().GetCaret();
		bool isAfterSeparator = CharClassifier.IsAfterSeparator(_Editor.GetModel().GetLine(caret.Line).Text, caret.CharOffset);
		if (!isAfterSeparator && !isExplicit)
		{
			if (typedPosition.HasValue && typedPosition.Value.Line == caret.Line)
			{
				int offset = typedPosition.Value.CharOffset;
				if (offset < 2 || !CharClassifier.IsIdentifierChar(_Editor.GetModel().GetLine(caret.Line).Text[offset - 2]))
					isAfterSeparator = true;
			}
		}

		var request = new CompletionRequestContext(this, isExplicit, isAfterSeparator);
		IOperation<CompletionResult> operation = _Backend?.Annotator?.QueryCompletions(request);
		if (operation == null)
			return;

		RunOperation(operation, args => OnCompletionsReady(request, isExplicit, args));
	}

	/// <summary>
	/// Returns when the result has no items. A pending token replacement is applied only if the
	/// text in its range still equals the original text, and failures are reported without stopping
	/// the list. If the list can complete without being shown, it is disposed and never published.
	/// </summary>
	private void OnCompletionsReady(CompletionRequestContext request, bool isExplicit, TrackedOperation<CompletionResult>.OperationCompletedArgs args)
	{
		CompletionData data = args.Result?.CreateCompletionData((ITextSelection)Settings, _Editor.GetCaretService().GetCaret()) ?? default(CompletionData);
		if (data.Items == null)
			return;

		var filter = new CompletionFilterModel(data);
		SourceCoordinates start = data.StartPosition;
		TokenReplacement replacement = data.Replacement;
		if (replacement.IsPending())
		{
			try
			{
				replacement = data.Replacement;
				TextEdit edit = replacement.CreateEdit(_Editor.GetCaretService().GetCaret());
				// The text may have changed since the backend computed the replacement, so the
				// edit is applied only if the range still holds the original text.
				if (TextExtractor.GetText(_Editor.GetModel(), edit.Range) == data.Replacement.OriginalText)
				{
					replacement = data.Replacement;
					replacement.AdjustPosition(ref start);
					_Editor.GetModel().ApplyEdits(null, new[] { edit });
				}
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(_Service, ex, "failed to apply token replacement");
			}
		}

		var session = new CompletionSession(this, request, data, filter, start);
		// With no attached settings, a fresh object is used. Changes made in the list then are not
		// written back, because OnCompletionListClosed needs _LanguageSettings.
		PerLanguageSettings settings = _LanguageSettings ?? new PerLanguageSettings();
		var list = new CompletionListController(filter, session);
		((ICompletionList)list).SetAggressiveMode(settings.EnableAggressiveSuggestions);
		((ICompletionList)list).Filters = new CompletionFilterModel.FilterSettings
		{
			FilterByName = settings.FilterByName,
			FilterInaccessible = settings.FilterInaccessible,
			ShowNonInheritedFirst = settings.ShowNonInheritedFirst,
			ShowCompatibleFirst = settings.ShowCompatibleFirst
		};
		((ICompletionList)list).AddClosedHandler(OnCompletionListClosed);
		// The commit passes isExplicit true and tab as the commit character.
		if (list.TryCompleteWithoutList(Settings, session.Position, isExplicit, (text, index, range) => session.TryCommitSuggestion(text, index, true, '\t')))
		{
			((ICompletionList)list).Dispose();
			return;
		}

		_CompletionList = list;
		HintsChanged?.Invoke(this, new SourceEventArgs.OutlineChangedEventArgs(list));
	}

	/// <summary>
	/// Acts only for the current list. It copies aggressive mode and filters back into the
	/// per-language settings, marks them unsaved only when something changed, and clears
	/// _CompletionList so IsCompletionActive becomes false.
	/// </summary>
	private void OnCompletionListClosed(object sender, EventArgs e)
	{
		if (sender is CompletionListController list && list == _CompletionList)
		{
			PerLanguageSettings settings = _LanguageSettings;
			if (settings != null)
			{
				bool changed = false;
				Assign(ref settings.EnableAggressiveSuggestions, ((ICompletionList)list).IsAggressiveMode(), ref changed);
				CompletionFilterModel.FilterSettings filters = ((ICompletionList)list).Filters;
				Assign(ref settings.FilterByName, filters.FilterByName, ref changed);
				Assign(ref settings.FilterInaccessible, filters.FilterInaccessible, ref changed);
				Assign(ref settings.ShowNonInheritedFirst, filters.ShowNonInheritedFirst, ref changed);
				Assign(ref settings.ShowCompatibleFirst, filters.ShowCompatibleFirst, ref changed);
				if (changed)
					_Service.settingsProvider.MarkUnsaved();
			}

			_CompletionList = null;
		}
	}

	/// <summary>
	/// Lazy. It stops at the line count or at the first invalid line, and yields nothing when
	/// startLine is at or beyond the count.
	/// </summary>
	private static IEnumerable<string> EnumerateLinesFrom(DocumentModel model, int startLine)
	{
		int lineCount = model.GetLineCount();
		for (int line = startLine; line < lineCount; line++)
		{
			LineInfo2 info = model.GetLine(line);
			if (!info.IsValid())
				yield break;

			yield return info.Text;
		}
	}

	/// <summary>
	/// Throws when the backend is not an ITracepointBackend or finds no tracepoint on that line.
	/// </summary>
	public TracepointHandle GetSegment(int line)
	{
		DocumentModel model = _Editor.GetModel();
		ITracepoint tracepoint = (_Backend as ITracepointBackend)?.FindTracepoint(EnumerateLinesFrom(model, line), line);
		if (tracepoint == null)
			throw new Exception("Not a tracepoint on line " + line.ToString());

		return new TracepointHandle(tracepoint, model);
	}

	/// <summary>
	/// A null position means the caret. The default text from the debugger provider may be null.
	/// Throws when the backend returns no edits, and moves the caret only if the backend reported a
	/// valid one.
	/// </summary>
	public void CreateTracepoint(SourceCoordinates? position)
	{
		DocumentModel model = _Editor.GetModel();
		SourceCoordinates newCaret = SourceCoordinates.Invalid;
		string defaultText = _Service.hostServices.Debugger.GetTracepointTextProvider()?.Invoke();
		ITracepointBackend backend = _Backend as ITracepointBackend;
		TextEdit[] edits = backend?.CreateTracepointEdits(Settings, position ?? _Editor.GetCaretService().GetCaret(), defaultText, ref newCaret);
		if (edits == null)
			throw new Exception("Failed to create a new tracepoint");

		model.ApplyEdits(null, edits);
		if (newCaret.Valid)
			_Editor.GetCaretService().SetCaret(newCaret);
	}

	/// <summary>
	/// Any exception from the lookup is treated as meaning there is no tracepoint, so a new one is
	/// created. A given line is placed at column 0.
	/// </summary>
	private void ToggleTracepoint(int? line = null)
	{
		TracepointHandle existing = null;
		try
		{
			existing = GetSegment(line ?? _Editor.GetCaretService().GetCaret().Line);
		}
		catch
		{
		}

		if (existing != null)
		{
			existing.Remove();
			return;
		}

		CreateTracepoint(line.HasValue ? new SourceCoordinates(line.Value, 0) : null);
	}

	/// <summary>
	/// A visible state makes this the active session, runs a pending reparse and points the command
	/// runner at this document's messages. A hidden state clears those only if they still refer to
	/// this document, so another document's claim is kept.
	/// </summary>
	public void Bind(FocusState state)
	{
		Visibility = state;
		if (state != FocusState.None)
		{
			_Service.ActiveSession = this;
			if (_NeedsReparse)
				BeginReparse();

			_Service.hostServices.WorkspaceCommands.CommandRunner.Source = _HighlightSink;
			return;
		}

		if (_Service.ActiveSession == this)
			_Service.ActiveSession = null;

		if (_Service.hostServices.WorkspaceCommands.CommandRunner.Source == _HighlightSink)
			_Service.hostServices.WorkspaceCommands.CommandRunner.Source = null;
	}

	/// <summary>
	/// Takes the word from the token under the caret when the token has a chunk, and from the word
	/// range otherwise. The context captures the full text, caret, edit version, token, word and
	/// parse output at this moment.
	/// </summary>
	private ParseRequestData CreateEditContext()
	{
		SourceCoordinates caret = _Editor.GetCaretService().GetCaret();
		LexToken token = _Editor.GetTokenAt(caret, TextLocationFlags.None);
		string word;
		if (token.Chunk == null)
		{
			SourceRange range = TextExtractor.GetWordRange(_Editor, WordExtentsOptions.None, false, null);
			word = TextExtractor.GetText(_Editor.GetModel(), range);
		}
		else
			word = TextExtractor.GetText(_Editor.GetModel(), SourceRange.MakeSingleLine(caret.Line, token.Start, token.End));

		return new ParseRequestData(FilePath, TextExtractor.GetText(_Editor.GetModel(), SourceRange.EntireDocument), _Editor.GetCaretService().GetCaret(), _EditVersion, token, word, ParseOutput);
	}

	/// <summary>
	/// Reuses a pending operation and starts it only while its state is DockEdge.None.
	/// _NeedsReparse is cleared only once a new operation exists, so with no backend it stays true.
	/// Exceptions are reported, not thrown.
	/// </summary>
	private void BeginReparse()
	{
		try
		{
			_Service.EnsureInitialized();
			TrackedOperation<DocumentParsing.ParseResult> operation = _PendingParse;
			if (operation == null)
			{
				DocumentParsing.ParseFlags flags = DocumentParsing.ParseFlags.Tokens | DocumentParsing.ParseFlags.Diagnostics;
				if (Context3.IsOutlineRequested())
					flags |= DocumentParsing.ParseFlags.Outline;

				IOperation<DocumentParsing.ParseResult> parse = _Backend?.Annotator?.QueryParse(new ReparseRequestContext(this, flags, Settings));
				if (parse == null)
					return;

				_NeedsReparse = false;
				_PendingParse = operation = new TrackedOperation<DocumentParsing.ParseResult>(this, _Service.TaskRunner, parse, _CoordinateTracker.CreateMapper(), OnParseCompleted);
			}

			ErrorReporter.ReportStatus(_Service, StatusCategory.Parsing, string.Format("Parsing {0}...", FilePath), LogFlags.None);
			if (_PendingParse?.State == DockEdge.None)
				_Service.StartReparse(operation);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(_Service, ex, "failed to begin parsing " + FilePath.ToString());
		}
	}

	/// <summary>
	/// Called periodically. Example: with MinInterval 500 and ParseTimeMultiplier 3, a parse that
	/// took 300 ms gives max(500, 900) = 900, so the reparse waits until 900 ms after that parse
	/// ended and until the last edit is older than MinDelayAfterTyping.
	/// </summary>
	public void TickAdaptiveReparse()
	{
		if (_NeedsReparse && !IsCompletionActive && !Context2.HasSession && _PendingParse == null)
		{
			AdaptiveReparseSettings settings = ((PreferenceHolder<LanguageSystemSettings>)_Service.settingsProvider).Value.AdaptiveReparse;
			bool due;
			// With no completed timing yet, the reparse is due at once.
			if (!_LastParseTiming.HasCompleted)
				due = true;
			else
				due = _LastParseTiming.TimeSinceEnd > Math.Max(settings.MinInterval, _LastParseTiming.ElapsedMilliseconds * settings.ParseTimeMultiplier) && (DateTime.Now - _LastEditTime).TotalMilliseconds > settings.MinDelayAfterTyping;

			if (due)
				BeginReparse();
		}

		// Runs a reference-highlight update that OnCaretMoved deferred, once its delay has passed.
		if (_DeferredCaretUpdateTime != default(DateTime))
		{
			if ((DateTime.Now - _DeferredCaretUpdateTime).TotalMilliseconds > CaretUpdateDelayMs)
			{
				_DeferredCaretUpdateTime = default(DateTime);
				UpdateReferenceHighlights();
			}
		}
	}

	/// <summary>
	/// Runs only when Context4 is an IndexSettings, and skips the query when the word range has not
	/// changed. With no operation, it clears both the editor highlights and the outline references.
	/// </summary>
	private void UpdateReferenceHighlights()
	{
		if (!(Context4 is IndexSettings))
			return;

		SourceRange range = TextExtractor.GetWordRange(_Editor, WordExtentsOptions.None, false, null);
		if (range == _LastWordRange)
			return;

		_LastWordRange = range;
		var request = new DocumentRequestContext(this);
		IOperation<ReferenceHighlightResult> operation = _Backend?.Annotator?.QueryReferences(request);
		if (operation == null)
		{
			SetHighlightedRanges(null);
			Context3.SetReferences(null);
			return;
		}

		RunOperation(operation, OnHighlightsReady);
	}

	/// <summary>
	/// Disposes the previous highlights. A null array only clears them, and the whole control is
	/// repainted either way.
	/// </summary>
	private void SetHighlightedRanges(SourceRange[] ranges)
	{
		DisposeHelper.DisposeAll(ref _ReferenceHighlights);
		_ReferenceHighlights = ranges != null ? DataExtensions.ArraySelect<SourceRange, TextHighlight>(ranges, CreateHighlight) : null;
		_Control.InvalidateEverything();
	}

	/// <summary>
	/// Clears _PendingParse only if this is that operation. A cancelled operation, or one in state
	/// DockEdge.Right, marks the document for reparse and restarts it if visible. With a null
	/// result nothing is applied and _NeedsReparse is left as it was.
	/// </summary>
	private void OnParseCompleted(TrackedOperation<DocumentParsing.ParseResult>.OperationCompletedArgs args)
	{
		TrackedOperation<DocumentParsing.ParseResult> operation = args.Operation;
		if (operation == _PendingParse)
			_PendingParse = null;

		if (operation.State == DockEdge.Right || operation.IsCancelled)
		{
			ErrorReporter.ReportStatus(_Service, StatusCategory.Parsing, string.Format("Parsing of {0} got canceled.", FilePath), LogFlags.None);
			_NeedsReparse = true;
			if (Visibility != FocusState.None)
				BeginReparse();
			return;
		}

		ParseDetails details = args.Result?.Extract(new DocumentSnapshotProvider(this));
		DocumentParsing.ParseResult result = args.Result;
		if (result != null)
		{
			// The timing, generation, lexer options, outline, messages and folding are all taken
			// from this one result. The old lexer options are disposed before new ones are
			// created.
			_LastParseTiming = operation.GetTiming();
			ErrorReporter.ReportStatus(_Service, StatusCategory.Parsing, string.Format("Parsed {0} in {1:f0} msec", FilePath, _LastParseTiming.ElapsedMilliseconds), LogFlags.None);
			int generation = ++_ParseGeneration;
			DisposeHelper.Dispose(ref _LexerOptions);
			_LexerOptions = result.CreateLexerOptions();
			Context3.Update(result.GetOutline(), args.Mapper, generation);
			_HighlightSink.Messages = details != null ? details.Messages : null;
			// Margins are repainted only when the folding regions reported a change.
			if (Folding.UpdateRegions(details != null ? details.Regions : null, generation))
				_Editor.InvalidateMargins();

			if (details != null && details.LayoutChanged)
				_Editor.RefreshFolding();
		}
	}

	public string GetDocumentText()
	{
		return TextExtractor.GetText(_Editor.GetModel(), SourceRange.EntireDocument);
	}

	public string[] GetDocumentLines()
	{
		return _Editor.GetModel().GetLines(false);
	}

	public ErrorMarker CreateDocument(DocumentChangedEventArgs e)
	{
		return Layout.FindErrorAt(e);
	}

	/// <summary>
	/// Null when the backend does not implement ISymbolBackend.
	/// </summary>
	public WatchRequestSink MapPosition(SourceCoordinates position)
	{
		return (_Backend as ISymbolBackend)?.FindDefinition(Settings, position);
	}

	/// <summary>
	/// Each call creates a new mapper from the tracker at that moment.
	/// </summary>
	public CoordinateMapper GetTimeSource()
	{
		return _CoordinateTracker.CreateMapper();
	}

	public void ShowPopup(IPopupContent content)
	{
		_Control.ShowContentAsPopup(content, null);
	}

	public void FocusHost()
	{
		_View.Finish();
	}

	public IEditorExtension CreateSession()
	{
		return _Selection;
	}

	/// <summary>
	/// Null when there is no formatting backend or it returns no lines.
	/// </summary>
	public ExpressionOptions GetHoverContent(SourceCoordinates position)
	{
		string[] lines = (_Backend as IFormattingBackend)?.GetHoverText(Settings, position);
		if (DataExtensions.IsNullOrEmpty(lines))
			return null;

		return new ExpressionOptions.TextContent(lines);
	}

	/// <summary>
	/// Formats at the caret. Null when the backend is not an IFormattingBackend.
	/// </summary>
	internal string GetFormattedText(string text)
	{
		return (_Backend as IFormattingBackend)?.FormatText(Settings, Settings.GetCaret(), text);
	}

	public void Close()
	{
		CreateTracepoint(null);
	}

	/// <summary>Closes the window the document is shown in.</summary>
	internal void CloseWindow() => _Host?.Dispose();

	public event ChangeEventHandler<IDocumentSession> Disposing;

	public event ChangeEventHandler<IDocumentStateStore> HintsChanged;

	object IEditorContext.Context => _CommandTarget;

	public IReviewableFile EditFilter
	{
		set => _Editor.EditFilter = value;
	}

	public string DocumentKey { get; private set; }

	/// <summary>
	/// Any outline change leads to RefreshDisplay, which starts the view.
	/// </summary>
	private void OnOutlineChanged(object sender, EventArgs e)
	{
		RefreshDisplay();
	}

	/// <summary>
	/// A hint is stored and published only when the result has at least one signature.
	/// </summary>
	private void OnSignatureHelpReady(TrackedOperation<SignatureHelpResult>.OperationCompletedArgs args)
	{
		SignatureHelpResult result = args.Result;
		if (result != null && !DataExtensions.IsNullOrEmpty(result.GetSignatures()))
		{
			var hint = new SignatureHintModel(result);
			_SignatureHint = hint;
			HintsChanged?.Invoke(this, new SourceEventArgs.EditResultEventArgs(hint));
		}
	}

	/// <summary>
	/// The result is remapped to current coordinates before its ranges are read. Exceptions are
	/// swallowed, but the outline still gets the result, which may be null.
	/// </summary>
	private void OnHighlightsReady(TrackedOperation<ReferenceHighlightResult>.OperationCompletedArgs args)
	{
		try
		{
			args?.Result?.Remap(args.Mapper);
			ReferenceHighlightResult result = args?.Result;
			if (result != null)
			{
				result.SetGoToHandler(GoToDefinition);
				SetHighlightedRanges(result.GetRanges());
			}
		}
		catch
		{
		}

		Context3.SetReferences(args?.Result);
	}

	private void GoToDefinition()
	{
		GoTo(GoToCommandTarget.GoToKindWrapper.GoToDefinition);
	}

	private TextHighlight CreateHighlight(SourceRange range)
	{
		return new TextHighlight(_Editor, range, (AdvancedTextHighlightKind)12);
	}

	/// <summary>
	/// The adapter the editor holds as its backend. It reads _Owner on each call, so a backend swap
	/// needs no editor re-registration.
	/// </summary>
	private class TokenizerProvider : DocumentBackendBase
	{
		private SourceDocument _Owner;

		public TokenizerProvider(SourceDocument owner)
		{
			_Owner = owner;
		}

		public ILexer Tokenizer => _Owner.LanguageTokenizer;

		public LexerLineInput CreateTokenizationRequestTemplate()
		{
			return _Owner.BuildTokenizationTemplate();
		}

		/// <summary>
		/// Only identifier chunks give a word range. Every other token gives Invalid.
		/// </summary>
		public SourceRange GetWordExtents(SourceCoordinates position, WordExtentsOptions options)
		{
			LexToken token = _Owner._Editor.GetTokenAt(position, TextLocationFlags.None);
			ChunkSource chunk = token.Chunk;
			if (chunk != null && (chunk.Flags & ChunkFlags.Identifier) != 0)
				return SourceRange.MakeSingleLine(position.Line, token.Start, token.End);

			return SourceRange.Invalid;
		}

		/// <summary>
		/// Goes from hit test to symbol, then name, then caret, then the tracepoint found from the
		/// caret's line. Any failure or exception returns without setting Handled.
		/// </summary>
		public void HandleClickWithModifiers(ClickModifiersArgs args)
		{
			try
			{
				SourceCoordinates position = ((ITextViewHitTest)_Owner._Editor.GetView()).HitTest(args.Position);
				if (!position.Valid)
					return;

				WatchRequestSink symbol = _Owner.MapPosition(position);
				string symbolName = symbol?.GetExpression(false);
				if (symbolName == null)
					return;

				SourceCoordinates caret = _Owner._Editor.GetCaretService().GetCaret();
				if (!caret.Valid)
					return;

				DocumentModel buffer = _Owner._Editor.GetModel();
				ITracepoint tracepoint = (_Owner._Backend as ITracepointBackend)?.FindTracepoint(EnumerateLinesFrom(buffer, caret.Line), caret.Line);
				if (tracepoint == null)
					return;

				// With a modifier, a name already watched is toggled off. Any other name first has
				// its symbol info queried. Handled is set whenever a tracepoint was found, with or
				// without the modifier.
				if (args.HasModifier)
				{
					HashSet<string> knownNames = new HashSet<string>(tracepoint.GetWatchedNames() ?? Array.Empty<string>());
					if (knownNames.Contains(symbolName))
						ToggleWatch(symbolName, buffer, tracepoint, null);
					else
						_Owner.QuerySymbolInfo(symbol, caret, info => OnSymbolResolved(info, symbol, symbolName, buffer, tracepoint, knownNames));
				}

				args.Handled = true;
			}
			catch
			{
			}
		}

		/// <summary>
		/// A structured symbol with members opens a member-selection popup at the symbol's
		/// position. Anything else toggles a watch with the resolved info.
		/// </summary>
		private void OnSymbolResolved(ISymbolInfo info, WatchRequestSink symbol, string symbolName, DocumentModel buffer, ITracepoint tracepoint, HashSet<string> knownNames)
		{
			if (info is IStructuredSymbol structured && structured.HasMembers())
			{
				_Owner._Control.ShowContentAsPopup(new CompletionPopupContent(structured, _Owner._Service.hostServices.Documents, knownNames, selection => OnPopupResultsReady(selection, buffer, tracepoint, knownNames)), symbol.GetPosition());
				return;
			}

			ToggleWatch(symbolName, buffer, tracepoint, info);
		}

		/// <summary>
		/// A null value in the selection means unselected. Example: known {a, b} with selection {a:
		/// null, b: info, c: info} removes a, keeps b and adds c.
		/// </summary>
		private void OnPopupResultsReady(Dictionary<string, ISymbolInfo> selection, DocumentModel buffer, ITracepoint tracepoint, HashSet<string> knownNames)
		{
			try
			{
				var removed = new List<int>();
				var added = new List<WatchEntry>();
				foreach (string name in knownNames)
				{
					if (selection.TryGetValue(name, out ISymbolInfo value) && value == null && tracepoint.TryFindWatch(name, out int index))
						removed.Add(index);
				}

				foreach (KeyValuePair<string, ISymbolInfo> kv in selection)
				{
					if (kv.Value != null && !knownNames.Contains(kv.Key))
						added.Add(new WatchEntry(kv.Value, kv.Key));
				}

				ApplyWatchChanges(buffer, tracepoint, removed, added);
			}
			catch (Exception ex)
			{
				ErrorReporter.ShowError(_Owner._Service.hostServices, ex);
			}
		}

		/// <summary>
		/// Removal and addition edits are merged into one ApplyEdits call, with removals first. The
		/// caret goes to the end of the first selection range, and that range is then selected.
		/// </summary>
		private void ApplyWatchChanges(DocumentModel buffer, ITracepoint tracepoint, List<int> removed, List<WatchEntry> added)
		{
			var edits = new List<TextEdit>();
			SourceRange selection = SourceRange.Invalid;
			if (removed.Count > 0)
			{
				TextEdit[] removalEdits = tracepoint.RemoveWatches(removed.ToArray());
				if (removalEdits != null)
					edits.AddRange(removalEdits);
			}

			if (added.Count > 0)
			{
				WatchEditResult result = tracepoint.AddWatches(added.ToArray());
				if (result.GetEdits() != null)
					edits.AddRange(result.GetEdits());

				if (result.GetSelectionRanges().Length != 0)
					selection = result.GetSelectionRanges()[0];
			}

			if (edits.Count > 0)
			{
				buffer.ApplyEdits(null, edits.ToArray());
				if (selection.IsValid)
				{
					_Owner._Editor.GetCaretService().SetCaret(selection.ExclusiveEnd);
					_Owner._Editor.GetCaretService().SetSelection(selection);
				}
			}
		}

		/// <summary>
		/// Removes an existing watch by index. Otherwise it adds one with the given symbol info,
		/// which may be null, and selects the first range the tracepoint reports.
		/// </summary>
		private void ToggleWatch(string name, DocumentModel buffer, ITracepoint tracepoint, ISymbolInfo symbol)
		{
			TextEdit[] edits = null;
			SourceRange selection = SourceRange.Invalid;
			if (tracepoint.TryFindWatch(name, out int index))
				edits = tracepoint.RemoveWatches(new int[] { index });
			else
			{
				var entry = new WatchEntry(symbol, name);
				WatchEditResult result = tracepoint.AddWatches(new WatchEntry[] { entry });
				edits = result.GetEdits();
				selection = result.GetSelectionRanges().Length == 0 ? default(SourceRange) : result.GetSelectionRanges()[0];
			}

			if (edits != null)
			{
				buffer.ApplyEdits(null, edits);
				if (selection.IsValid)
				{
					_Owner._Editor.GetCaretService().SetCaret(selection.ExclusiveEnd);
					_Owner._Editor.GetCaretService().SetSelection(selection);
				}
			}
		}

		/// <summary>
		/// With no backend the default result is used. A result with Apply is wrapped as a deferred
		/// edit bound to the document's Settings, and otherwise only the indent is returned.
		/// </summary>
		public IndentationResult<IndentationEdit> HandleSmartIndentation(SourceCoordinates position, string text, EditingParameters parameters)
		{
			IndentationResult<BackendIndentationEdit> indentResult = _Owner._Backend?.GetCompletions(_Owner.Settings, position, text, parameters) ?? default(IndentationResult<BackendIndentationEdit>);
			if (indentResult.Apply != null)
				return new IndentationResult<IndentationEdit>(new IndentationEdit((indent, editingParameters) => indentResult.Apply.Invoke(_Owner.Settings, indent, editingParameters)));

			return new IndentationResult<IndentationEdit>(indentResult.Indent);
		}

		private class CompletionPopupContent : IPopupContent, IClosableOverlay
		{
			private IStructuredSymbol _Symbol;
			private readonly HashSet<string> _KnownNames;
			private MemberSelectionModel _SelectionModel;
			private bool _WasDisplayed;
			private readonly Action<Dictionary<string, ISymbolInfo>> _Callback;
			private readonly object _Control;

			public CompletionPopupContent(IStructuredSymbol symbol, IDocumentService documents, HashSet<string> knownNames, Action<Dictionary<string, ISymbolInfo>> callback)
			{
				_Symbol = symbol;
				_KnownNames = knownNames;
				_SelectionModel = new MemberSelectionModel(symbol, knownNames);
				_Callback = callback;
				// Closing through the view's button hides the popup, which reports the selection.
				_Control = new MemberSelectionView(_SelectionModel, () => RequestingClose?.Invoke(this, EventArgs.Empty));
			}

			public object PresentableControl => _Control;

			public event ChangeEventHandler<IClosableOverlay> RequestingClose;

			/// <summary>
			/// The callback fires on each change from displayed to hidden. Example: true then false
			/// calls it once, and a second false does not.
			/// </summary>
			public void OnIsDisplayedChanged(bool isDisplayed)
			{
				if (_WasDisplayed && !isDisplayed)
				{
					var selection = new Dictionary<string, ISymbolInfo>();
					_SelectionModel.CollectSelection(selection);
					_Callback?.Invoke(selection);
				}

				_WasDisplayed = isDisplayed;
			}
		}
	}

	/// <summary>
	/// Command handlers for the editor menu. Each one forwards to the document or its helpers.
	/// </summary>
	[CommandGroup("Editor", MenuPath = "_Edit")]
	public class EditorCommandTargetImpl : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget, IStructuredEditingSessionContextProvider, ITracepointHost
	{
		private SourceDocument _Source;

		public EditorCommandTargetImpl(SourceDocument source)
		{
			_Source = source;
		}

		[VisibleCommand("Expand all Hidden Blocks")]
		public void ExpandAllHiddenBlocks(CommandContext2 context)
		{
			_Source.Folding.ExpandAll();
		}

		[VisibleCommand("Complete Word")]
		public void CompleteWord(CommandContext2 context)
		{
			_Source.ShowCompletions(true, null);
		}

		[VisibleCommand("Show Function Argument Hint")]
		public void ShowArgumentHint(CommandContext2 context)
		{
			_Source.ShowSignatureHelp();
		}

		/// <summary>
		/// Uses the selection in ascending order, or the backend-independent default range when
		/// nothing is selected. Edits are applied only when the list is non-empty.
		/// </summary>
		[VisibleCommand("Format code", UseOriginalMethodName = true)]
		public void FormatCode(CommandContext2 context)
		{
			SourceRange? formattedRange = null;
			EditorDocument2 editor = _Source._Editor;
			SourceRange range = editor.GetCaretService().GetSelection();
			if (!range.IsValid)
				range = TextHelpers.GetDefaultFormatRange((ITextSelection)_Source.Settings);
			else
				range = range.OrderAscending();

			TextEdit[] edits = (_Source._Backend as IFormattingBackend)?.Format(_Source.Settings, range, FormatTrigger.Explicit, ref formattedRange)?.ToArray();
			if (!DataExtensions.IsNullOrEmpty(edits))
				editor.GetModel().ApplyEdits(null, edits);
		}

		/// <summary>
		/// Opens the global settings document and registers the Editor/&lt;language&gt; path when a
		/// language name is known.
		/// </summary>
		[VisibleCommand("Editor Settings...")]
		public void OpenEditorSettings(CommandContext2 context)
		{
			ProjectDocument document = _Source._Service.hostServices.Documents.CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "GlobalSettings"));
			string language = _Source.LanguageName;
			if (language != null)
				((document != null ? document.VirtualDocument : null) as IPathListener)?.Register(new string[] { "Editor", language });
		}

		[VisibleCommand("/_Debug/Toggle Coded Tracepoint")]
		public void ToggleCodedTracepoint(CommandContext2 context)
		{
			_Source.ToggleTracepoint(null);
		}

		public StructuredEditingContext CreateStructuredEditingContext()
		{
			return _Source._Service.CreateOutlineView(null, null);
		}

		public DocumentPath CurrentDocument => _Source.FilePath;

		public void ToggleTracepointOnLine(int line)
		{
			_Source.ToggleTracepoint(line);
		}
	}

	[CommandGroup("Edit.GoTo", MenuPath = "_Edit/Go to")]
	private class GoToCommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
	{
		private SourceDocument _Context;

		public GoToCommandTarget(SourceDocument context)
		{
			_Context = context;
		}

		public void GoToSymbol(CommandContext2 context, GoToKindWrapper kind)
		{
			_Context.GoTo(kind);
		}

		/// <summary>
		/// GoTo casts these values straight to GoToKind, so each number must match the GoToKind
		/// member with the same meaning.
		/// </summary>
		public enum GoToKindWrapper
		{
			[VisibleCommand("Definition", UseOriginalMethodName = true, ContextMenuPath = "Editor/Go to Definition")]
			GoToDefinition = 1,
			[VisibleCommand("Declaration", UseOriginalMethodName = true, ContextMenuPath = "Editor/Go to Declaration")]
			GoToDeclaration = 2,
			[VisibleCommand("References", UseOriginalMethodName = true, ContextMenuPath = "Editor/Find All References")]
			GoToReference = 3,
		}
	}

	private class OutlineDefinitionProvider : GoToQueries.IGoToOperation, IOperation<GoToQueries.GoToResult>
	{
		private GoToRequestContext _Request;
		private GoToQueries.IGoToOperation _Inner;
		private readonly ISemanticOutlineParser _Parser;

		public OutlineDefinitionProvider(GoToRequestContext request, GoToQueries.IGoToOperation inner, ISemanticOutlineParser parser)
		{
			_Request = request;
			_Inner = inner;
			_Parser = parser;
		}

		public bool IsBlocking => false;

		/// <summary>
		/// Any exception, or a lookup with no results, falls through to the backend operation.
		/// </summary>
		public GoToQueries.GoToResult Run(TaskContext context)
		{
			// The word at the caret is looked up as a symbol of the outline around the caret (the
			// definitions the scopes enclosing it have under that name).
			var query = new SymbolLookupGroup(_Request.EditContext.Word, _Request.EditContext.Path, new SourceCoordinates(_Request.EditContext.Caret.Line, _Request.EditContext.Caret.CharOffset), SymbolLookupKind.Symbol);
			var builder = new OutlineBuilder(_Parser, new SymbolLookupGroup[] { query }, _Request.EditContext.Text);
			try
			{
				builder.Refresh(context);
				// The first result of the first case that has one is used.
				SourceLocation2 location = query.GetCases().SelectMany(c => c.GetResults()).FirstOrDefault();
				if (location != null)
					return new GoToQueries.GoToLocation(location.Path, location.Position);
			}
			catch
			{
			}

			return _Inner.Run(context);
		}
	}

	/// <summary>
	/// Holds parse diagnostics for the command runner and forwards editor messages to the underline
	/// provider.
	/// </summary>
	private class HighlightSink : MessageTracker.IMessageSource
	{
		private SourceDocument _Owner;
		private SourceMessage[] _Messages;

		public HighlightSink(SourceDocument owner)
		{
			_Owner = owner;
		}

		public DocumentPath DocumentPath => _Owner.FilePath;

		public event EventHandler SourceChanged;

		public SourceMessage[] Messages
		{
			get => _Messages;
			// Raises SourceChanged on every set, even when the same array is assigned again.
			set
			{
				_Messages = value;
				SourceChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Margins are repainted only when the underlines reported a change.
		/// </summary>
		public void SetMessages(IEditorMessage[] items)
		{
			if (_Owner.Layout.RefreshUnderlines(items))
				_Owner._Editor.InvalidateMargins();
		}
	}

	private class CompletionSession : ICompletionSession, IDisposable
	{
		private SourceDocument _Document;
		private readonly CompletionData _Data;
		private readonly CompletionFilterModel _Filter;
		private readonly SourceCoordinates _Position;
		/// <summary>
		/// Non-zero while a custom committer runs, so a nested commit attempt from that committer
		/// returns false.
		/// </summary>
		private int _CommitDepth;

		public CompletionSession(SourceDocument document, DocumentRequestContext request, CompletionData data, CompletionFilterModel filter, SourceCoordinates position)
		{
			_Document = document;
			_Data = data;
			_Filter = filter;
			_Position = position;
		}

		public SourceCoordinates Position => _Position;

		public void Dispose()
		{
		}

		/// <summary>
		/// The flag is true when the word starts at or after the line's indentation.
		/// </summary>
		public WordAtCaret GetCurrentSelection()
		{
			SourceRange range = default;
			bool isPartial = default;
			string word = TextHelpers.GetWordAt(_Document.Settings, Position, ref range, ref isPartial, null);
			LineInfo line = ((ITextSelection)_Document.Settings).GetLineInfo(range.ExclusiveEnd);
			return new WordAtCaret(word, range, line.IndentLength <= range.InclusiveStart.CharOffset);
		}

		/// <summary>
		/// Without a committer, a commit happens only on a non-identifier character. Example: 'a'
		/// does not commit and ';' does. A custom committer may handle the commit itself or supply
		/// text. Tab falls back to the item's insertion text. Returns true even when nothing is
		/// replaced, and false after reporting an error.
		/// </summary>
		public bool TryCommitSuggestion(string text, int index, bool isExplicit, char commitChar)
		{
			try
			{
				if (_CommitDepth != 0)
					return false;

				bool? shouldCommit = _Data.Committer?.ShouldCommit(text, isExplicit ? 1 : 0, commitChar);
				// A committer's answer takes precedence over the identifier-character default.
				if (!(shouldCommit ?? !CharClassifier.IsIdentifierChar(commitChar)))
					return false;

				string replacement = null;
				if (_Data.Committer is ICustomCommitter customCommitter)
				{
					Interlocked.Increment(ref _CommitDepth);
					try
					{
						var committer = new CompletionCommitter(_Filter, _Document, Position, text, index, isExplicit, commitChar);
						bool handled = customCommitter.TryCommit(committer);
						replacement = committer.ResultText;
						if (handled)
							return true;
					}
					finally
					{
						Interlocked.Decrement(ref _CommitDepth);
					}
				}

				if (replacement == null && commitChar == '\t')
					replacement = DataExtensions.TryGet(_Data.Items.GetItems(), index)?.GetInsertionText();

				if (replacement != null)
				{
					WordAtCaret word = GetCurrentSelection();
					_Document.Settings.ReplaceText(word.Range, replacement);
				}

				return true;
			}
			catch (Exception ex)
			{
				_Data.Errors?.Report(ex, "while trying to commit selected suggestion", ErrorCategory.General);
				return false;
			}
		}

		/// <summary>
		/// Backspace never commits. The commit counts as explicit only when an item is chosen and
		/// the word is not partial, and only Tab is consumed.
		/// </summary>
		public InterceptResult HandleCommitKey(string text, char key, int index, bool isPartial, out bool handled)
		{
			handled = false;
			if (key == '\b')
				return default(InterceptResult);

			if (TryCommitSuggestion(text, index, index != -1 && !isPartial, key))
			{
				handled = true;
				return new InterceptResult { ConsumeKey = key == '\t' };
			}

			return default(InterceptResult);
		}

		/// <summary>
		/// SendChar types through the editor while the session's _CommitDepth is raised, so any
		/// nested TryCommitSuggestion returns false.
		/// </summary>
		private class CompletionCommitter : CompletionCommitContext
		{
			private readonly EditorDocument5 _Control;

			public CompletionCommitter(CompletionFilterModel filter, SourceDocument document, SourceCoordinates position, string text, int index, bool isExplicit, char commitChar)
				: base(filter, document.Settings, position, text, index, isExplicit, commitChar)
			{
				_Control = document._Editor;
			}

			public override void OnTextInserted(object sender, SourceRange range, bool isFinal)
			{
			}

			public override void SendChar(char ch)
			{
				_Control.TypeChar(ch);
			}
		}
	}

	private class SignatureHintModel : Dravidor.GUI.Portable.AdvancedEditor.ArgumentHintSession, IDisposable, ISignatureHint, INotifyPropertyChanged
	{
		public readonly SignatureHelpResult signatureResult;
		private int _SelectedIndex;
		private bool _Dismissed;

		public SignatureHintModel(SignatureHelpResult result) : base(null)
		{
			signatureResult = result;
			UpdateHint();
		}

		/// <summary>
		/// Raises a change notification and rebuilds the hint only when the value changes.
		/// </summary>
		public int SelectedIndex
		{
			get => _SelectedIndex;
			set
			{
				if (_SelectedIndex == value)
					return;

				_SelectedIndex = value;
				OnPropertyChanged("SelectedMethodIndex");
				UpdateHint();
			}
		}

		/// <summary>
		/// Clears the hint when there are no signatures or the selected one has no name. Example:
		/// index 1 of 3 adds a "[2/3] " prefix, and a single signature gets none. Documentation is
		/// split on '\n'. The first line of the active parameter's documentation is prefixed with
		/// the parameter's name.
		/// </summary>
		private void UpdateHint()
		{
			SignatureInfo[] signatures = signatureResult.GetSignatures();
			SignatureInfo signature = signatures == null ? default(SignatureInfo) : DataExtensions.TryGet(signatures, SelectedIndex);
			if (signature.Name == null)
			{
				CurrentHint = null;
				return;
			}

			var blocks = new List<ColoredTextBlock>();
			int count = signatureResult.GetSignatures()?.Length ?? 0;
			if (count > 1)
				blocks.Add(new ColoredTextBlock(string.Format("[{0}/{1}] ", SelectedIndex + 1, count), 0, 0));

			blocks.Add(new ColoredTextBlock(signature.Name + "(", 0, 0));
			SignatureInfo.ParameterInfo activeParameter = default(SignatureInfo.ParameterInfo);
			for (int i = 0; i < signature.Parameters.Length; i++)
			{
				if (i > 0)
					blocks.Add(new ColoredTextBlock(", ", 0, 0));

				int style = i == signatureResult.GetActiveParameter() ? 3 : 0;
				if (i == signatureResult.GetActiveParameter())
					activeParameter = signature.Parameters[i];

				blocks.Add(new ColoredTextBlock(signature.Parameters[i].Text, 0, style));
			}

			blocks.Add(new ColoredTextBlock(")", 0, 0));
			var lines = new List<ColoredTextBlockCollection> { new ColoredTextBlockCollection(null, typeof(SignatureHintFormat), blocks.ToArray()) };
			if (!string.IsNullOrEmpty(signature.Documentation))
			{
				foreach (string line in signature.Documentation.Split(new char[] { '\n' }))
					lines.Add(ColoredTextBlockCollection.MakeSimple(line));
			}

			if (!DataExtensions.IsNullOrEmpty(activeParameter.Documentation))
			{
				string[] parameterLines = activeParameter.Documentation.Split(new char[] { '\n' });
				for (int i = 0; i < parameterLines.Length; i++)
				{
					if (i == 0)
						lines.Add(new ColoredTextBlockCollection(null, typeof(SignatureHintFormat), new ColoredTextBlock[] { new ColoredTextBlock(activeParameter.Name + ": ", 0, 1), new ColoredTextBlock(parameterLines[i], 0, 0) }));
					else
						lines.Add(ColoredTextBlockCollection.MakeSimple(parameterLines[i]));
				}
			}

			CurrentHint = lines.ToArray();
		}

		public SourceCoordinates HintPosition => signatureResult.GetAnchor().Position;

		public event EventHandler Closed;

		public void Dispose()
		{
			Closed?.Invoke(this, EventArgs.Empty);
		}

		public void Dismiss()
		{
			_Dismissed = true;
		}

		/// <summary>
		/// Returns false after Dismiss or once the caret is outside the result's range, and callers
		/// then dispose the hint.
		/// </summary>
		internal bool TryRefresh(SourceDocument document)
		{
			if (_Dismissed)
				return false;

			SourceCoordinates caret = document._Selection.GetCaretCoordinates();
			if (!signatureResult.ContainsPosition(caret.Line, caret.CharOffset, TextHelpers.GetTabWidth(document._Selection)))
				return false;

			UpdateHint();
			return true;
		}

		/// <summary>
		/// Wraps around. Example: with 3 signatures, index 0 with delta -1 gives 2, and index 2
		/// with delta +1 gives 3 % 3 = 0. Returns false with one signature or none.
		/// </summary>
		public bool MoveSelection(int delta)
		{
			int count = signatureResult.GetSignatures()?.Length ?? 0;
			if (count <= 1)
				return false;

			int index = SelectedIndex + delta;
			if (index < 0)
				index += count;

			index %= count;
			SelectedIndex = index;
			return true;
		}
	}

	/// <summary>
	/// Captures the buffer and a full edit context when it is constructed, so each request sees the
	/// text and caret as they were at that moment.
	/// </summary>
	private class ParseRequestContext
	{
		private readonly IEditorSelection _Buffer;
		private readonly ParseRequestData _EditContext;

		public IEditorSelection Buffer => _Buffer;

		public ParseRequestData EditContext => _EditContext;

		public ParseRequestContext(IEditorSelection buffer, ParseRequestData editContext)
		{
			_Buffer = buffer;
			_EditContext = editContext;
		}
	}

	private class ReparseRequestContext : ParseRequestContext, DocumentParsing.IParseRequest, IParseRequestContext
	{
		private readonly DocumentParsing.ParseFlags _Flags;

		public ReparseRequestContext(SourceDocument document, DocumentParsing.ParseFlags flags, IEditorSelection buffer)
			: base(buffer, document.CreateEditContext())
		{
			_Flags = flags;
		}

		public DocumentParsing.ParseFlags ReparseFlags => _Flags;
	}

	private class GoToRequestContext : ParseRequestContext, GoToQueries.IGoToRequest, IParseRequestContext
	{
		private readonly GoToKind _Target;

		public GoToRequestContext(SourceDocument document, GoToKind target)
			: base(document.Settings, document.CreateEditContext())
		{
			_Target = target;
		}

		public GoToKind Target => _Target;
	}

	private class DocumentRequestContext : ParseRequestContext, ReferenceQueries.IReferenceRequest, IParseRequestContext
	{
		public DocumentRequestContext(SourceDocument document)
			: base(document.Settings, document.CreateEditContext())
		{
		}
	}

	/// <summary>
	/// ShowSignatureHelp also uses this type, passing false for both flags.
	/// </summary>
	private class CompletionRequestContext : DocumentRequestContext, CompletionQueries.ICompletionRequest, IParseRequestContext, SignatureHelpQueries.ISignatureHelpRequest
	{
		private readonly bool _IsExplicit;
		private readonly bool _IsAfterSeparator;

		public CompletionRequestContext(SourceDocument document, bool isExplicit, bool isAfterSeparator)
			: base(document)
		{
			_IsExplicit = isExplicit;
			_IsAfterSeparator = isAfterSeparator;
		}

		public bool IsExplicit => _IsExplicit;

		public bool IsAfterSeparator => _IsAfterSeparator;
	}

	/// <summary>
	/// Returns the owner's current Settings on each access.
	/// </summary>
	private class DocumentSnapshotProvider : ISnapshotProvider
	{
		private SourceDocument _Owner;

		public DocumentSnapshotProvider(SourceDocument owner)
		{
			_Owner = owner;
		}

		public IEditorSelection Snapshot => _Owner.Settings;
	}

	/// <summary>
	/// Carries the symbol and position for a symbol-info query, on top of the document's edit
	/// context.
	/// </summary>
	private class HoverRequestContext : DocumentRequestContext, SymbolQueries.ISymbolInfoRequest, IParseRequestContext
	{
		private readonly WatchRequestSink _Symbol;
		private readonly SourceCoordinates _Position;

		public WatchRequestSink Symbol => _Symbol;

		public SourceCoordinates Position => _Position;

		public HoverRequestContext(SourceDocument document, WatchRequestSink symbol, SourceCoordinates position)
			: base(document)
		{
			_Symbol = symbol;
			_Position = position;
		}
	}
}
