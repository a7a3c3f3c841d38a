using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

/// <summary>
/// A text as an editor shows it: the text (a TextBuffer, which several documents may show), the
/// caret and selection, the scroll position of its view, the anchors and tags placed on it, and
/// the backend that tokenizes it. It is the EditorDocument that the editor presenter shows: it
/// keeps that document's lines equal to its TextBuffer, and passes what is typed into the
/// presenter on to the TextBuffer. The files also name it EditorDocument2, EditorDocument4 and
/// DocumentCore.
/// </summary>
public class EditorDocument5 : EditorDocument, IFocusAware, IEditorBackendHost
{
	readonly TextBuffer _Text;
	readonly View _View;
	readonly EditingParameterHolder<EditingParameters> _Parameters;
	readonly List<LineSegment3> _Anchors = new List<LineSegment3>();
	readonly List<object> _TagProviders = new List<object>();
	readonly List<object> _Backends = new List<object>();
	readonly LineStatusTags _LineStatus;
	DocumentBackendBase _Backend;
	EditSession _EditSession;
	bool _Mirroring, _Forwarding;

	public EditorDocument5(object owner, TextBuffer text, bool ownsBackend, EditingParameterHolder<EditingParameters> parameters, ChangeListener<DocumentChange> changeTracker)
		: base(owner, new DocumentOptions((parameters as PreferenceHolder<EditingParameters>)?.Value), ownsBackend, null, null)
	{
		SystematicNode = (owner as IFocusAware)?.SystematicNode?.AddChild("Editor", null);
		_Text = text ?? new TextBuffer(null);
		_Parameters = parameters;
		ChangeTracker = changeTracker;
		_View = new View(this);
		_LineStatus = new LineStatusTags(_Text.GetLineCount());
		Mirror(TextEdit.ReplaceAll(_Text.GetText(), ReplaceMode.ReplaceAll));
		_Text.GetChangeNotifier().Subscribe<TextChangeEventArgs>(OnTextChanged, HandlerPriority.Normal);
		Changed += OnShownTextChanged;
	}

	public SystematicScope SystematicNode { get; }
	/// <summary>The kind of change tracking of the document, or null for none.</summary>
	public ChangeListener<DocumentChange> ChangeTracker { get; }

	/// <summary>Raised when the view should be laid out and drawn again: its margins, its folding or its colours changed.</summary>
	public event EventHandler Invalidated;

	/// <summary>Raised once when the document is closed (disposed): edits kept for it can no longer be applied or undone.</summary>
	public event EventHandler Closed;

	void Mirror(TextEdit edit)
	{
		_Mirroring = true;
		try
		{
			base.ApplyEdits(this, new[] { edit });
		}
		finally
		{
			_Mirroring = false;
		}
	}

	void OnTextChanged(TextBuffer sender, TextChangeEventArgs e)
	{
		var change = e.Change.ToCoordinateChange();
		foreach (var anchor in _Anchors.ToArray())
			anchor.OnChange(change);
		_LineStatus.OnChange(change);
		var moveView = _View.OnChange(change);
		if (!_Forwarding)
			Mirror(new TextEdit(change.Bounds, e.Change.Edit.NewText));
		moveView();
	}

	/// <summary>
	/// Text typed into the presenter changed the lines it shows: the lines that differ from the
	/// TextBuffer, from the first changed one on, go to the TextBuffer as one edit made by typing.
	/// </summary>
	void OnShownTextChanged(object sender, TextDocumentChangedEventArgs e)
	{
		if (_Mirroring)
			return;
		int first = Math.Max(0, Math.Min(e.FirstChangedLine, Math.Min(LineCount, _Text.GetLineCount()) - 1));
		int shownEnd = LineCount, textEnd = _Text.GetLineCount();
		while (shownEnd > first + 1 && textEnd > first + 1 && base.GetLine(shownEnd - 1).Text == _Text.GetLine(textEnd - 1).Text)
		{
			shownEnd--;
			textEnd--;
		}
		var shown = Enumerable.Range(first, shownEnd - first).Select(i => base.GetLine(i).Text).ToArray();
		string newText = string.Join(_Text.LineEnding, shown);
		var range = new SourceRange(new SourceCoordinates(first, 0), new SourceCoordinates(textEnd - 1, int.MaxValue));
		string oldText = _Text.GetText(range);
		if (oldText == newText)
			return;
		char? typed = newText.Length == oldText.Length + 1 ? TypedChar(oldText, newText) : null;
		var author = new TypingOrigin(typed);
		var edit = new TextEdit(range, newText);
		if (EditFilter != null && !EditFilter.CanEditFile(author, edit))
		{
			// Refused: the presenter's lines get the text back.
			Mirror(new TextEdit(new SourceRange(new SourceCoordinates(first, 0), new SourceCoordinates(shownEnd - 1, int.MaxValue)), oldText));
			return;
		}
		_Forwarding = true;
		try
		{
			_Text.ApplyEditBatch(author, new[] { edit });
		}
		finally
		{
			_Forwarding = false;
		}
	}

	/// <summary>What decides whether the user may edit the text now (the owner of a structural edit of it); null lets every edit through.</summary>
	public IReviewableFile EditFilter { get; set; }

	/// <summary>Types the character at the caret (over the selection), as if the user had typed it.</summary>
	public void TypeChar(char ch)
	{
		var selection = _View.GetSelection();
		var range = selection.IsValid ? selection : SourceRange.MakeEmpty(_View.GetCaret());
		var author = new TypingOrigin(ch);
		var edit = new TextEdit(range, ch.ToString());
		if (EditFilter != null && !EditFilter.CanEditFile(author, edit))
			return;
		var end = _Text.ApplyEditBatch(author, new[] { edit });
		_View.SetSelection(SourceRange.Invalid);
		_View.SetCaret(end);
	}

	static char? TypedChar(string oldText, string newText)
	{
		int i = 0;
		while (i < oldText.Length && oldText[i] == newText[i])
			i++;
		return oldText.Substring(i) == newText.Substring(i + 1) ? newText[i] : null;
	}

	// The text, under the names the files use for it.
	public TextBuffer GetModel() => _Text;
	public TextBuffer GetTextBuffer() => _Text;
	public TextBuffer GetDocumentModel() => _Text;
	public TextBuffer GetLines() => _Text;
	public TextBuffer GetBufferInterface() => _Text;

	// The caret, selection and scroll position of the view.
	public View GetCaretService() => _View;
	public View GetCaret() => _View;
	public View GetView() => _View;
	public View GetTextView() => _View;
	public View GetCurrentSnapshot() => _View;
	public IOutliningView GetEditor() => _View;

	/// <summary>The selection, from where it was started to where the caret is.</summary>
	public Selection GetSelection() => new Selection(this, _View.Anchor, _View.Position);

	/// <summary>A marker on a position of the text: its line and the offset in it.</summary>
	public ReviewMarker ToMarker(SourceCoordinates position)
	{
		if (!position.Valid)
			return default(ReviewMarker);
		position = _Text.Clamp(position);
		return new ReviewMarker(new TextLine(position.Line, _Text.GetLine(position.Line).Text), null, position.CharOffset);
	}

	public ReviewMarker GetCaretMarker() => ToMarker(_View.Position);

	/// <summary>Moves the caret to the position of a marker and shows it.</summary>
	public void GoToMarker(ReviewMarker marker) => _View.MoveTo(GetMarkerPosition(marker), ScrollToFlags.EnsureLineIsVisible);

	/// <summary>The position of a marker in the text as it is now; invalid for an invalid marker or one past the end.</summary>
	public SourceCoordinates GetMarkerPosition(ReviewMarker marker)
	{
		if (!marker.IsValid() || marker.Line >= _Text.GetLineCount())
			return SourceCoordinates.Invalid;
		return _Text.Clamp(new SourceCoordinates(marker.Line, marker.Offset));
	}

	/// <summary>
	/// An anchor at <paramref name="position"/> that moves with the text as it is edited; an
	/// insertion exactly at the anchor moves it only when it sticks to the text after it.
	/// </summary>
	public LineSegment3 CreateAnchor(SourceCoordinates position, AnchorStickiness kind = AnchorStickiness.StickToPrevious, object owner = null)
	{
		var anchor = new LineSegment3(this, _Text.Clamp(position), kind, owner);
		_Anchors.Add(anchor);
		return anchor;
	}

	internal void RemoveAnchor(LineSegment3 anchor) => _Anchors.Remove(anchor);

	/// <summary>The owners of the anchors placed in the document (highlights, markers...), as given when each was made.</summary>
	public IEnumerable<object> GetAnchorOwners() => _Anchors.ToArray().Select(a => a.Owner).Where(o => o != null);

	/// <summary>Clears the selection (the caret stays where it is) and returns the document.</summary>
	public EditorDocument5 ClearSelection()
	{
		_View.SetSelection(SourceRange.Invalid);
		return this;
	}

	/// <summary>The selected range of the text; invalid when nothing is selected.</summary>
	public SourceRange TextSelection => _View.GetSelection();

	/// <summary>Where <paramref name="position"/> stands in its line, with the line's indentation.</summary>
	public TextLocation GetTextLocation(SourceCoordinates position, TextLocationFlags flags)
	{
		position = _Text.Clamp(position);
		return new TextLocation(position, _Text.GetLine(position.Line).Text);
	}

	// The backend: the tokenizer and the handlers of the language the text is in.
	public void SetBackend(DocumentBackendBase backend)
	{
		_Backend = backend;
		SetBackend(backend == null ? null : new BackendAdapter(this, backend));
		InvalidateDocumentColorization();
	}

	public void AttachBackend(DocumentBackendBase backend) => SetBackend(backend);

	/// <summary>Adds a handler of the text's lines (tags, hooks) besides the backend; an IDocumentBackend is told of each line tokenized for display.</summary>
	public void RegisterBackend(object handler) => _Backends.Add(handler);

	void NotifyLineTokenized(int line, LexToken[] tokens)
	{
		if (_Backends.Count == 0)
			return;
		var args = new LineTokenizedEventArgs(this, line, tokens);
		foreach (var handler in _Backends.OfType<IDocumentBackend>().ToArray())
			handler.OnLineTokenized(args);
	}

	/// <summary>The selection as the change review reads it.</summary>
	public ReviewSelectionModel GetSelectionModel() => new ReviewSelectionModel(this);

	public new DocumentBackendBase Backend => _Backend;

	public EditingParameters GetEditingParameters() => (_Parameters as PreferenceHolder<EditingParameters>)?.Value ?? EditingParameters.Default;

	/// <summary>The tokens of one line, as the backend's tokenizer gives them with the state carried from the lines before it.</summary>
	public LexToken[] GetLineTokens(int line)
	{
		var lexer = _Backend?.Tokenizer;
		var lineInfo = _Text.GetLine(line);
		if (lexer == null || !lineInfo.IsValid())
			return Array.Empty<LexToken>();
		LexerState state = GetLexerStateAtLine(line);
		var template = _Backend.CreateTokenizationRequestTemplate();
		var request = template != null ? template.ForLine(lineInfo.Text, line) : new LexerLineInput(lineInfo.Text, line, null, null, default(ScanFlags), default(DravidorDevTools.Documents.DocumentPath));
		return lexer.TokenizeLine(request, ref state)?.ToArray() ?? Array.Empty<LexToken>();
	}

	/// <summary>The state the lexer has at the start of <paramref name="line"/>, after the lines before it.</summary>
	public LexerState GetLexerStateAtLine(int line)
	{
		var lexer = _Backend?.Tokenizer;
		if (lexer == null)
			return null;
		LexerState state = null;
		var template = _Backend.CreateTokenizationRequestTemplate();
		for (int i = 0; i < line && i < _Text.GetLineCount(); i++)
		{
			string text = _Text.GetLine(i).Text;
			var request = template != null ? template.ForLine(text, i) : new LexerLineInput(text, i, null, null, default(ScanFlags), default(DravidorDevTools.Documents.DocumentPath));
			lexer.TokenizeLine(request, ref state)?.ToArray();
		}
		return state;
	}

	/// <summary>
	/// The token at <paramref name="position"/>: the one that contains it, or the one that ends
	/// there when none does (the token just typed). Default when the line has none.
	/// </summary>
	public LexToken GetTokenAt(SourceCoordinates position, TextLocationFlags flags)
	{
		var tokens = GetLineTokens(position.Line);
		foreach (var token in tokens)
			if (token.Start <= position.CharOffset && position.CharOffset < token.End)
				return token;
		return tokens.LastOrDefault(t => t.End == position.CharOffset);
	}

	/// <summary>
	/// The extent of the text unit at <paramref name="position"/>: the token there with
	/// TextLocationFlags.Token, else the run of identifier characters or of other non-blank ones.
	/// </summary>
	public TextUnit GetTextUnitBoundaries(SourceCoordinates position, TextLocationFlags flags)
	{
		position = _Text.Clamp(position);
		if ((flags & TextLocationFlags.Token) != 0)
		{
			var token = GetTokenAt(position, flags);
			if (token.End > token.Start)
				return new TextUnit(position.Line, token.Start, token.End);
		}
		string text = _Text.GetLine(position.Line).Text;
		int start = position.CharOffset, end = position.CharOffset;
		if (start < text.Length && !char.IsWhiteSpace(text[start]))
		{
			bool identifier = CharClassifier.IsIdentifierChar(text[start]);
			Func<char, bool> same = c => !char.IsWhiteSpace(c) && CharClassifier.IsIdentifierChar(c) == identifier;
			while (start > 0 && same(text[start - 1]))
				start--;
			while (end < text.Length && same(text[end]))
				end++;
		}
		return new TextUnit(position.Line, start, end);
	}

	// Tags: the collections of per-line marks that the scroll bars and margins show.
	public ITagCollection<TextLineStatusKind> GetLineStatusTags() => _LineStatus;

	public ITagCollection<T> CreateTagSource<T>(ITagCollection<T> tags) where T : struct, Enum => tags;

	/// <summary>The tags of the first provider added that gives tags of <typeparamref name="T"/>; none when there is none.</summary>
	public ITagCollection<T> GetDiffTags<T>() where T : struct, Enum => _TagProviders.OfType<ITagCollection<T>>().FirstOrDefault();

	public void AddTagProvider(object provider) => _TagProviders.Add(provider);

	/// <summary>Adds the provider if it is not there yet, and redraws the view with its tags.</summary>
	public void RegisterTagProviderAndDependency(object provider)
	{
		if (!_TagProviders.Contains(provider))
			_TagProviders.Add(provider);
		Invalidate();
	}

	/// <summary>The edit session of the document, which places the tags and markers of a review or a search on it.</summary>
	public EditSession CreateEditSession() => new EditSession(this);
	public EditSession GetEditSession() => _EditSession ?? (_EditSession = CreateEditSession());

	public void InvalidateDocumentColorization()
	{
		Invalidate();
	}

	public void InvalidateMargins() => Invalidate();
	public void RefreshFolding() => Invalidate();

	void Invalidate() => Invalidated?.Invoke(this, EventArgs.Empty);

	/// <summary>
	/// Post-processes the tokens of a line before they are exported: the tokens are put in
	/// order, and tokens with no text or that overlap the one before them are dropped.
	/// </summary>
	public static class TokenPostProcessor
	{
		public static List<LexToken> Process(IEnumerable<LexToken> tokens, string line)
		{
			var result = new List<LexToken>();
			int end = 0;
			foreach (var token in (tokens ?? Enumerable.Empty<LexToken>()).OrderBy(t => t.Start))
			{
				if (token.End <= token.Start || token.Start < end)
					continue;
				result.Add(token);
				end = token.End;
			}
			return result;
		}
	}

	public new void Dispose()
	{
		_Text.GetChangeNotifier().Unsubscribe<TextChangeEventArgs>(OnTextChanged);
		DisposeHelper.DisposeAll(_Anchors.ToArray());
		base.Dispose();
		var closed = Closed;
		Closed = null;
		closed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Gives the presenter the tokens of the GardaTec backend (its lexer) as the tokenizer of the document.</summary>
	class BackendAdapter : IEditorBackend, ITokenizer
	{
		readonly EditorDocument5 _Document;
		readonly DocumentBackendBase _Backend;

		public BackendAdapter(EditorDocument5 document, DocumentBackendBase backend)
		{
			_Document = document;
			_Backend = backend;
		}

		public ITokenizer Tokenizer => _Backend.Tokenizer == null ? null : this;

		public TokenizationRequest CreateTokenizationRequestTemplate() => new TokenizationRequest();

		public IEnumerable<TokenSpan> TokenizeLine(TokenizationRequest request, ref TokenizationState stateStorage)
		{
			var tokens = _Document.GetLineTokens(request.BlockIndex);
			_Document.NotifyLineTokenized(request.BlockIndex, tokens);
			string text = request.TextLine;
			return tokens.Select(t => new TokenSpan(new TokenType(t.Source), t.Start, t.End - t.Start, text)).ToArray();
		}

		public SourceRange GetWordExtents(SourceCoordinates coords, WordSearchFlags flags) => _Backend.GetWordExtents(coords, WordExtentsOptions.None);

		/// <summary>A new line gets the indentation the backend gives it, inserted where the line starts.</summary>
		public SmartIndentResult<Replacement> HandleSmartIndentation(SourceCoordinates insertionPoint, string insertedText, EditingParameters editingParameters)
		{
			var result = _Backend.HandleSmartIndentation(insertionPoint, insertedText, editingParameters);
			return result.Indent == null ? default(SmartIndentResult<Replacement>) : new SmartIndentResult<Replacement>(new Replacement(SourceRange.MakeEmpty(insertionPoint), result.Indent));
		}
	}

	/// <summary>A selection: the position it was started from (Anchor) and the one it was extended to (Active).</summary>
	public readonly struct Selection
	{
		readonly EditorDocument5 _Document;
		readonly SourceCoordinates _Anchor;
		readonly SourceCoordinates _Active;

		public Selection(EditorDocument5 document, SourceCoordinates anchor, SourceCoordinates active)
		{
			_Document = document;
			_Anchor = anchor;
			_Active = active;
		}

		public ReviewMarker Anchor => _Document.ToMarker(_Anchor.Valid ? _Anchor : _Active);
		public ReviewMarker Active => _Document.ToMarker(_Active);

		public bool HasSelection => _Anchor.Valid && _Active.Valid && _Anchor != _Active;
		public bool IsRange() => HasSelection;
		public SourceRange ToRange() => HasSelection ? new SourceRange(_Anchor, _Active).OrderAscending() : SourceRange.MakeEmpty(_Active);
		public SourceRange GetExtendedRange() => ToRange();
		public SourceCoordinates GetStart() => ToRange().InclusiveStart;
		public SourceCoordinates GetActiveLocation() => _Active;
	}

	/// <summary>
	/// The view of the document: where its caret and selection are and which line is scrolled to
	/// the top. The presenter that shows the document follows it through its events.
	/// </summary>
	public class View : IOutliningView, ITextViewHitTest, ITextView
	{
		readonly EditorDocument5 _Document;
		CaretMoveReason _PendingReason = CaretMoveReason.User;
		int _FirstVisibleLine;
		readonly List<EventHandler<SelectionChangedArgs2>> _SelectionHandlers = new List<EventHandler<SelectionChangedArgs2>>();

		internal View(EditorDocument5 document)
		{
			_Document = document;
			// Moves the presenter makes (clicks, arrow keys) come here as well as the ones made
			// through this view.
			_Document.GetController().CaretMoved += (s, e) =>
			{
				var reason = _PendingReason;
				_PendingReason = CaretMoveReason.User;
				CaretMoved?.Invoke(this, new EditorCaretMovedArgs(e.Position, reason));
				_Document._Text.RaiseDocumentEvent(new CaretActivityEventArgs(null));
			};
			// The selection is the document controller's, which the presenter sets too.
			_Document.GetController().SelectionChanged += (s, old) =>
			{
				foreach (var handler in _SelectionHandlers.ToArray())
					handler(this, new SelectionChangedArgs2(old, GetSelection()));
			};
		}

		SourceCoordinates _Caret => _Document.GetController().CaretPosition;

		public event EventHandler<EditorCaretMovedArgs> CaretMoved;
		public event EventHandler ScrollRequested;
		public event EventHandler<bool> StructureServiceChanged;

		/// <summary>Set by the presenter that shows the view: maps a point of its surface to a position of the text.</summary>
		public Func<object, SourceCoordinates> HitTester { get; set; }

		/// <summary>Set by the presenter: the line at the top of its visible area, once it scrolled there.</summary>
		public int FirstVisibleLine
		{
			get => _FirstVisibleLine;
			set => _FirstVisibleLine = Math.Max(0, Math.Min(value, _Document._Text.GetLineCount() - 1));
		}

		public SourceCoordinates Position => _Caret;
		internal SourceCoordinates Anchor => _Document.GetController().SelectionAnchor;

		public SourceCoordinates GetCaret() => _Caret;
		public SourceCoordinates GetPosition() => _Caret;
		public SourceCoordinates GetCaretPosition() => _Caret;
		public SourceCoordinates GetCaretCoordinates() => _Caret;
		public SourceCoordinates GetCurrentCaretCoordinates() => _Caret;

		/// <summary>The offset of the caret in the text.</summary>
		public int Offset => _Document._Text.GetOffset(_Caret);

		/// <summary>The line the caret is on, with what is attached to it.</summary>
		public TextLine CurrentLine => _Document.GetLine(_Caret.Line);

		public void SetCaret(SourceCoordinates position) => MoveCaret(position, CaretMoveReason.Programmatic);
		public void SetCaretPosition(SourceCoordinates position) => SetCaret(position);
		public void SetCurrentCaretPosition(SourceCoordinates position) => SetCaret(position);

		public void MoveTo(SourceCoordinates position, ScrollToFlags flags)
		{
			var reason = (flags & ScrollToFlags.NoHistoryRecord) != 0 ? CaretMoveReason.Programmatic : CaretMoveReason.Navigation;
			MoveCaret(position, reason, (flags & ScrollToFlags.Center) != 0 ? LineRevealMode.Center : LineRevealMode.Nearest);
		}

		public void NavigateTo(SourceCoordinates position, CaretNavigationMode mode)
			=> MoveCaret(position, CaretMoveReason.Navigation, mode == CaretNavigationMode.Center ? LineRevealMode.Center : LineRevealMode.Nearest);

		/// <summary>Moves the caret there and scrolls the view as <paramref name="mode"/> says.</summary>
		public void MoveCaretTo(SourceCoordinates position, CaretScrollMode mode)
			=> MoveCaret(position, mode == CaretScrollMode.ScrollViewAndNotifyOfExternal ? CaretMoveReason.External : CaretMoveReason.Programmatic, mode == CaretScrollMode.MoveToTop ? LineRevealMode.Top : LineRevealMode.Nearest);

		void MoveCaret(SourceCoordinates position, CaretMoveReason reason, LineRevealMode reveal = LineRevealMode.None)
		{
			if (!position.Valid)
				return;
			position = _Document._Text.Clamp(position);
			if (position == _Caret && reveal == LineRevealMode.None)
				return;
			_PendingReason = reason;
			_Document.GetController().SetCaretPosition(position, reveal);
		}

		/// <summary>The selection; an invalid range when nothing is selected.</summary>
		public SourceRange GetSelection() => _Document.GetController().Selection;

		/// <summary>Selects the range, with the caret at its end; an invalid range clears the selection.</summary>
		public void SetSelection(SourceRange range)
		{
			if (range.IsValid)
				_PendingReason = CaretMoveReason.Programmatic;
			_Document.GetController().SetSelection(range.InclusiveStart, range.ExclusiveEnd, LineRevealMode.None);
		}

		public void AddSelectionHandler(EventHandler<SelectionChangedArgs2> handler) => _SelectionHandlers.Add(handler);
		public void RemoveSelectionHandler(EventHandler<SelectionChangedArgs2> handler) => _SelectionHandlers.Remove(handler);

		public void AddCaretMovedHandler(EventHandler<EditorCaretMovedArgs> handler) => CaretMoved += handler;

		public View GetScroller() => this;

		public int GetFirstVisibleLine() => FirstVisibleLine;

		/// <summary>Asks the presenter to scroll the line to the top of the view.</summary>
		public void ScrollToLine(int line)
		{
			FirstVisibleLine = line;
			ScrollRequested?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>The position of the text under a point of the presenter's surface; invalid while no presenter shows the view.</summary>
		public SourceCoordinates HitTest(object point) => HitTester?.Invoke(point) ?? SourceCoordinates.Invalid;
		public SourceCoordinates VisualToSource(ReviewMarker position) => _Document.GetMarkerPosition(position);

		public void RaiseStructureServiceChanged(bool hasCollapsedRegions) => StructureServiceChanged?.Invoke(this, hasCollapsedRegions);

		/// <summary>
		/// Keeps the caret and the selection on the text they were on when it is edited: maps them
		/// through the change, and returns what puts them there once the shown lines have it too.
		/// </summary>
		internal Action OnChange(CoordinateChange change)
		{
			var anchor = Anchor.Valid ? _Document._Text.Clamp(change.Map(Anchor)) : SourceCoordinates.Invalid;
			var caret = _Document._Text.Clamp(change.Map(_Caret));
			return () =>
			{
				_PendingReason = CaretMoveReason.Programmatic;
				_Document.GetController().SetSelection(anchor, caret, LineRevealMode.None);
			};
		}
	}

	/// <summary>The marks of the lines edited since the document was opened, for the status margin and scroll bar.</summary>
	class LineStatusTags : ITagCollection<TextLineStatusKind>, IGenerationCounter<TextLineStatusKind>
	{
		readonly List<TextLineStatusKind> _Lines;

		public LineStatusTags(int lineCount) => _Lines = Enumerable.Repeat(TextLineStatusKind.None, lineCount).ToList();

		public int Generation { get; private set; }

		public void OnChange(CoordinateChange change)
		{
			int first = Math.Min(change.Bounds.InclusiveStart.Line, _Lines.Count - 1);
			int oldLast = Math.Min(change.Bounds.ExclusiveEnd.Line, _Lines.Count - 1);
			_Lines.RemoveRange(first, oldLast - first + 1);
			_Lines.InsertRange(first, Enumerable.Repeat(TextLineStatusKind.Modified, change.NewEnd.Line - change.Bounds.InclusiveStart.Line + 1));
			Generation++;
		}

		public IEnumerable<HighlightBlock<TextLineStatusKind>> GetHighlightBlocks()
		{
			for (int i = 0; i < _Lines.Count; i++)
				if (_Lines[i] != TextLineStatusKind.None)
					yield return new HighlightBlock<TextLineStatusKind>(_Lines[i], i, 1);
		}
	}
}

/// <summary>Why the caret moved.</summary>
public enum CaretMoveReason
{
	User,
	Programmatic,
	Navigation,
	External,
}

public class EditorCaretMovedArgs : EventArgs
{
	public EditorCaretMovedArgs(SourceCoordinates position, CaretMoveReason reason)
	{
		Position = position;
		Reason = reason;
	}

	public SourceCoordinates Position { get; }
	public CaretMoveReason Reason { get; }
}

/// <summary>The selection before and after it changed.</summary>
public class SelectionChangedArgs2 : EventArgs
{
	public SelectionChangedArgs2(SourceRange oldSelection, SourceRange newSelection)
	{
		OldSelection = oldSelection;
		NewSelection = newSelection;
	}

	public SourceRange OldSelection { get; }
	public SourceRange NewSelection { get; }
}

/// <summary>A position in the text and the line it is on.</summary>
public readonly struct TextLocation
{
	public readonly SourceCoordinates Position;
	readonly string _LineText;

	public TextLocation(SourceCoordinates position, string lineText)
	{
		Position = position;
		_LineText = lineText ?? "";
	}

	public LineInfo GetLineInfo() => new LineInfo(_LineText);
}

/// <summary>A line's indentation: how many blank characters it starts with.</summary>
public readonly struct LineInfo
{
	public LineInfo(string text)
	{
		int i = 0;
		while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
			i++;
		IndentLength = i;
	}

	public int IndentLength { get; }
}

/// <summary>A run of one line's text: a word, a token.</summary>
public readonly struct TextUnit
{
	public readonly int Line;
	public readonly int StartOffset;
	public readonly int EndOffset;

	public TextUnit(int line, int startOffset, int endOffset)
	{
		Line = line;
		StartOffset = startOffset;
		EndOffset = endOffset;
	}

	public int GetLength() => EndOffset - StartOffset;
	public SourceRange ToRange() => SourceRange.MakeSingleLine(Line, StartOffset, EndOffset);
}

/// <summary>Where the caret is shown after it is moved to a position.</summary>
public enum CaretNavigationMode
{
	EnsureVisible,
	Center,
}

/// <summary>How the view scrolls when the caret is moved there.</summary>
public enum CaretScrollMode
{
	ScrollView,
	MoveToTop,
	ScrollViewAndNotifyOfExternal,
}

/// <summary>Which way an anchor goes when text is inserted exactly at it: StickToPrevious stays before the insertion, StickToNext moves after it.</summary>
public enum AnchorStickiness
{
	StickToPrevious,
	StickToNext,
}

/// <summary>
/// An anchor on the text of a document: a position that moves with the text as it is edited,
/// until disposed. It counts the edits that touched it.
/// </summary>
public class LineSegment3 : IDisposable
{
	readonly EditorDocument5 _Document;
	readonly AnchorStickiness _Kind;
	SourceCoordinates _Position;
	int _Hits;

	internal LineSegment3(EditorDocument5 document, SourceCoordinates position, AnchorStickiness kind, object owner)
	{
		_Document = document;
		_Position = position;
		_Kind = kind;
		Owner = owner;
	}

	public object Owner { get; }

	/// <summary>The position now; invalid once disposed.</summary>
	public SourceCoordinates GetPosition() => _Position;

	public int GetOffset() => _Position.Valid ? _Document.GetModel().GetOffset(_Position) : -1;

	/// <summary>How many edits replaced text at the anchor since it was placed, and starts counting anew.</summary>
	public int TakeEditCount()
	{
		int hits = _Hits;
		_Hits = 0;
		return hits;
	}

	public ReviewMarker GetReviewMarker() => _Document.ToMarker(_Position);

	internal void OnChange(CoordinateChange change)
	{
		if (!_Position.Valid)
			return;
		var bounds = change.Bounds;
		if (bounds.InclusiveStart <= _Position && _Position <= bounds.ExclusiveEnd && !(bounds.IsEmpty && _Position == bounds.InclusiveStart && _Kind == AnchorStickiness.StickToPrevious && change.NewEnd == bounds.InclusiveStart))
			_Hits++;
		if (bounds.IsEmpty && _Position == bounds.InclusiveStart && _Kind == AnchorStickiness.StickToPrevious)
			return;
		_Position = change.Map(_Position);
	}

	public void Dispose()
	{
		_Position = SourceCoordinates.Invalid;
		_Document.RemoveAnchor(this);
	}
}
