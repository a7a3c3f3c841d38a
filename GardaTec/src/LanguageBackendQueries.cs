using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.SyntaxParsing;

// The requests that a source document sends to the language backend of its language (the code
// model of the language driver: parsing, go-to, completion, signature help, references), and the
// results the backend hands back. The backends themselves come from the language drivers.

/// <summary>A request the backend runs on a worker thread; IsBlocking ones run before the others.</summary>
public interface IOperation<T>
{
	bool IsBlocking { get; }
	T Run(TaskContext context);
}

/// <summary>The request contexts that a source document hands to its backend: what the document was when the request was made.</summary>
public interface IParseRequestContext
{
	ParseRequestData EditContext { get; }
}

/// <summary>What a document was when a request was made: its path, text, caret, edit version, the token and word at the caret.</summary>
public class ParseRequestData
{
	public ParseRequestData(DocumentPath path, string text, SourceCoordinates caret, int editVersion, LexToken token, string word, object snapshot)
	{
		Path = path;
		Text = text;
		Caret = caret;
		EditVersion = editVersion;
		Token = token;
		Word = word;
		Snapshot = snapshot;
	}

	public DocumentPath Path { get; }
	public string Text { get; }
	public SourceCoordinates Caret { get; }
	public int EditVersion { get; }
	public LexToken Token { get; }
	public string Word { get; }
	public object Snapshot { get; }
}

/// <summary>
/// The backend of a document's language, created by its language driver for one document: its
/// lexer, its snapshot of the parsed document, the handler of its requests, and what it does as
/// the document is typed into and edited. The files also name it LanguageBackend.
/// </summary>
public interface ILanguageBackend : IDisposable
{
	ILexer Tokenizer { get; }
	DocumentSnapshot Navigator { get; }
	/// <summary>The handler of the document's requests; null when the backend answers none.</summary>
	ILanguageRequestHandler Annotator { get; }
	/// <summary>How a new line typed at <paramref name="position"/> is indented.</summary>
	IndentationResult<BackendIndentationEdit> GetCompletions(IEditorSelection document, SourceCoordinates position, string insertedText, EditingParameters parameters);
	void OnCharTyped(IEditorSelection document, char typedChar);
	/// <summary>The document's text changed: what was replaced and by whom.</summary>
	void ApplyChanges(IEditorSelection document, ChangeSource source, CoordinateChange change);
	/// <summary>A notification of the editor for the backend (the document was saved, reloaded...).</summary>
	void MarkDirty(IEditorSelection document, BackendNotificationEventArgs reason);
}

/// <summary>Applies the indentation a backend computed to the document it was computed for.</summary>
public delegate void BackendIndentationEdit(IEditorSelection document, string indent, EditingParameters parameters);

/// <summary>The document a backend serves, as its backend sees it. The files also name it IBackendClient and IBackendHost.</summary>
public interface IBackendHost
{
	DocumentInfo2 Document { get; }
	DocumentPath FilePath { get; }
	IEditorSelection Settings { get; }
}

/// <summary>Starts the requests of a document; a backend that cannot answer one gives null.</summary>
public interface ILanguageRequestHandler
{
	IOperation<DocumentParsing.ParseResult> QueryParse(DocumentParsing.IParseRequest request);
	GoToQueries.IGoToOperation QueryGoTo(GoToQueries.IGoToRequest request);
	IOperation<SymbolQueries.SymbolInfoResult> QuerySymbolInfo(SymbolQueries.ISymbolInfoRequest request);
	IOperation<CompletionResult> QueryCompletions(CompletionQueries.ICompletionRequest request);
	IOperation<SignatureHelpResult> QuerySignatureHelp(SignatureHelpQueries.ISignatureHelpRequest request);
	IOperation<ReferenceHighlightResult> QueryReferences(ReferenceQueries.IReferenceRequest request);
}

/// <summary>Who owns what a document shows besides its text: its backend, when it formats code.</summary>
public interface IDocumentOwner
{
	/// <summary>Shows the owner's bars over the document's editor through the host; disposing the result removes them.</summary>
	IBarSubscription Subscribe(IEditorBarHost host);
}

/// <summary>A backend that formats code and gives the text of the hover tooltips.</summary>
public interface IFormattingBackend : IDocumentOwner
{
	string[] GetHoverText(IEditorSelection document, SourceCoordinates position);
	string FormatText(IEditorSelection document, SourceCoordinates position, string text);
	IEnumerable<TextEdit> Format(IEditorSelection document, SourceRange range, FormatTrigger trigger, ref SourceRange? formattedRange);
}

/// <summary>Why code is formatted.</summary>
public enum FormatTrigger
{
	Explicit,
	Typing,
}

/// <summary>A backend that tells which symbol is defined at a position. The files also name it ISymbolBackend.</summary>
public interface ISymbolBackend
{
	WatchRequestSink FindDefinition(IEditorSelection document, SourceCoordinates position);
}

/// <summary>A backend that finds and makes the coded tracepoints of its language.</summary>
public interface ITracepointBackend
{
	ITracepoint FindTracepoint(IEnumerable<string> lines, int line);
	TextEdit[] CreateTracepointEdits(IEditorSelection document, SourceCoordinates position, string defaultText, ref SourceCoordinates newCaret);
}

/// <summary>A coded tracepoint in the text: the expressions it watches, and the edits that change them.</summary>
public interface ITracepoint
{
	bool TryFindWatch(string name, out int index);
	TextEdit[] RemoveWatches(int[] indexes);
	WatchEditResult AddWatches(WatchEntry[] entries);
	string[] GetWatchedNames();
}

/// <summary>An expression to add to a tracepoint: the symbol it names and its text.</summary>
public class WatchEntry
{
	public WatchEntry(ISymbolInfo symbol, string name)
	{
		Symbol = symbol;
		Name = name;
	}

	public ISymbolInfo Symbol { get; }
	public string Name { get; }
}

/// <summary>The edits that add watches to a tracepoint, and the ranges to select afterwards.</summary>
public struct WatchEditResult
{
	readonly TextEdit[] _Edits;
	readonly SourceRange[] _Selection;

	public WatchEditResult(TextEdit[] edits, SourceRange[] selection)
	{
		_Edits = edits;
		_Selection = selection;
	}

	public TextEdit[] GetEdits() => _Edits;
	public SourceRange[] GetSelectionRanges() => _Selection ?? Array.Empty<SourceRange>();
}

/// <summary>A tracepoint found in a document, with the text it is in, so that it can be removed.</summary>
public class TracepointHandle
{
	readonly ITracepoint _Tracepoint;
	readonly TextBuffer _Text;

	public TracepointHandle(ITracepoint tracepoint, TextBuffer text)
	{
		_Tracepoint = tracepoint;
		_Text = text;
	}

	public ITracepoint Tracepoint => _Tracepoint;

	/// <summary>Removes the tracepoint's watches, which removes it from the text.</summary>
	public void Remove()
	{
		var names = _Tracepoint.GetWatchedNames() ?? Array.Empty<string>();
		var indexes = Enumerable.Range(0, names.Length).ToArray();
		var edits = _Tracepoint.RemoveWatches(indexes);
		if (edits != null && edits.Length > 0)
			_Text.ApplyEdits(null, edits);
	}
}

/// <summary>What the backend knows of a symbol.</summary>
public interface ISymbolInfo
{
}

/// <summary>A symbol with members (a structure, a class), which can be picked from.</summary>
public interface IStructuredSymbol : ISymbolInfo
{
	bool HasMembers();

	/// <summary>The members by name (e.g. the fields of a structure).</summary>
	KeyValuePair<string, ISymbolInfo>[] GetMembers();
}

/// <summary>Where a symbol request is made.</summary>
public static class SymbolQueries
{
	public interface ISymbolInfoRequest : IParseRequestContext
	{
		WatchRequestSink Symbol { get; }
		SourceCoordinates Position { get; }
	}

	public class SymbolInfoResult
	{
		readonly ISymbolInfo _Symbol;

		public SymbolInfoResult(ISymbolInfo symbol) => _Symbol = symbol;

		public ISymbolInfo GetSymbol() => _Symbol;
	}
}

/// <summary>Which declaration a go-to request looks for.</summary>
public enum GoToKind
{
	GoToDefinition = 1,
	GoToDeclaration = 2,
	GoToReference = 3,
}

/// <summary>The go-to requests (definition, declaration, references) and their results.</summary>
public static class GoToQueries
{
	public interface IGoToRequest : IParseRequestContext
	{
		GoToKind Target { get; }
	}

	/// <summary>A go-to request; one that supports outline refinement is first answered from the outline when it can be.</summary>
	public interface IGoToOperation : IOperation<GoToResult>
	{
		bool SupportsOutlineRefinement() => false;
	}

	public abstract class GoToResult
	{
	}

	/// <summary>A result that stands for another one, found when it is resolved.</summary>
	public class RedirectResult : GoToResult
	{
		readonly Func<GoToResult> _Resolve;

		public RedirectResult(Func<GoToResult> resolve) => _Resolve = resolve;

		public GoToResult Resolve() => _Resolve?.Invoke();
	}

	/// <summary>The target has several references, which the results view lists.</summary>
	public class FindReferencesResult : GoToResult
	{
	}

	/// <summary>A location the request found.</summary>
	public abstract class LocationResult : GoToResult
	{
		public abstract DocumentPath GetPath();
		public abstract SourceCoordinates GetPosition();
	}

	public class GoToLocation : LocationResult
	{
		readonly DocumentPath _Path;
		readonly SourceCoordinates _Position;

		public GoToLocation(DocumentPath path, SourceCoordinates position)
		{
			_Path = path;
			_Position = position;
		}

		public override DocumentPath GetPath() => _Path;
		public override SourceCoordinates GetPosition() => _Position;
	}
}

/// <summary>The parse requests of a document and their results.</summary>
public static class DocumentParsing
{
	[Flags]
	public enum ParseFlags
	{
		None = 0,
		Tokens = 1,
		Diagnostics = 2,
		Outline = 4,
	}

	public interface IParseRequest : IParseRequestContext
	{
		ParseFlags ReparseFlags { get; }
	}

	/// <summary>What a parse gives: the outline of the document, its messages and folding regions, and the options its lexer is to use.</summary>
	public class ParseResult
	{
		readonly IReconstructedSemanticOutline _Outline;
		readonly SourceMessage[] _Messages;
		readonly CodeFoldNode[] _Regions;
		readonly bool _LayoutChanged;
		readonly Func<LexerOptions> _LexerOptions;

		public ParseResult(IReconstructedSemanticOutline outline, SourceMessage[] messages, CodeFoldNode[] regions, bool layoutChanged, Func<LexerOptions> lexerOptions)
		{
			_Outline = outline;
			_Messages = messages;
			_Regions = regions;
			_LayoutChanged = layoutChanged;
			_LexerOptions = lexerOptions;
		}

		public IReconstructedSemanticOutline GetOutline() => _Outline;

		/// <summary>The lexer options for the next tokenization of the document, or null.</summary>
		public LexerOptions CreateLexerOptions() => _LexerOptions?.Invoke();

		/// <summary>The messages and folding regions of the parse.</summary>
		public ParseDetails Extract(ISnapshotProvider snapshot) => new ParseDetails(_Messages, _Regions, _LayoutChanged);
	}
}

/// <summary>The messages and folding regions a parse found, and whether the layout of the lines changed.</summary>
public class ParseDetails
{
	public ParseDetails(SourceMessage[] messages, CodeFoldNode[] regions, bool layoutChanged)
	{
		Messages = messages;
		Regions = regions;
		LayoutChanged = layoutChanged;
	}

	public SourceMessage[] Messages { get; }
	public CodeFoldNode[] Regions { get; }
	public bool LayoutChanged { get; }
}

/// <summary>The options a parse gives the lexer of the document (defined macros, say); disposed when a newer parse replaces them.</summary>
public class LexerOptions : IDisposable
{
	public LexerOptions(object options) => Options = options;

	public object Options { get; private set; }

	public void Dispose() => Options = null;
}

/// <summary>Gives the document a request was made on.</summary>
public interface ISnapshotProvider
{
	IEditorSelection Snapshot { get; }
}

/// <summary>Completion requests and their results.</summary>
public static class CompletionQueries
{
	public interface ICompletionRequest : IParseRequestContext
	{
		bool IsExplicit { get; }
		bool IsAfterSeparator { get; }
	}
}

/// <summary>The suggestions a completion request found.</summary>
public class CompletionResult
{
	readonly Func<ITextSelection, SourceCoordinates, CompletionData> _Create;

	public CompletionResult(Func<ITextSelection, SourceCoordinates, CompletionData> create) => _Create = create;

	/// <summary>The data of the completion list for the caret at <paramref name="caret"/>.</summary>
	public CompletionData CreateCompletionData(ITextSelection document, SourceCoordinates caret) => _Create?.Invoke(document, caret) ?? default(CompletionData);
}

/// <summary>Signature help requests.</summary>
public static class SignatureHelpQueries
{
	public interface ISignatureHelpRequest : IParseRequestContext
	{
	}
}

/// <summary>Reference requests.</summary>
public static class ReferenceQueries
{
	public interface IReferenceRequest : IParseRequestContext
	{
	}
}

/// <summary>The ranges of the references to the symbol at the caret, and where go-to takes the user.</summary>
public class ReferenceHighlightResult
{
	SourceRange[] _Ranges;
	Action _GoTo;

	public ReferenceHighlightResult(SourceRange[] ranges) => _Ranges = ranges;

	public SourceRange[] GetRanges() => _Ranges;

	public void SetGoToHandler(Action goTo) => _GoTo = goTo;

	public void GoTo() => _GoTo?.Invoke();

	/// <summary>Moves the ranges through the edits made since the request was made.</summary>
	public void Remap(CoordinateMapper mapper)
	{
		if (mapper == null || _Ranges == null)
			return;
		_Ranges = _Ranges.Select(r =>
		{
			var start = r.InclusiveStart;
			var end = r.ExclusiveEnd;
			mapper.Translate(ref start, true, CoordinateMapper.CoordinateMode.Nearest);
			mapper.Translate(ref end, true, CoordinateMapper.CoordinateMode.Nearest);
			return new SourceRange(start, end);
		}).ToArray();
	}
}

/// <summary>The signatures of the function called at the caret, and which parameter the caret is in.</summary>
public class SignatureHelpResult
{
	readonly SignatureInfo[] _Signatures;
	readonly int _ActiveParameter;
	readonly SignatureAnchor _Anchor;
	readonly SourceRange _ArgumentRange;

	public SignatureHelpResult(SignatureInfo[] signatures, int activeParameter, SourceCoordinates anchor, SourceRange argumentRange)
	{
		_Signatures = signatures;
		_ActiveParameter = activeParameter;
		_Anchor = new SignatureAnchor(anchor);
		_ArgumentRange = argumentRange;
	}

	public SignatureInfo[] GetSignatures() => _Signatures;
	public int GetActiveParameter() => _ActiveParameter;
	public SignatureAnchor GetAnchor() => _Anchor;

	/// <summary>True while the position is inside the argument list the signatures are for.</summary>
	public bool ContainsPosition(int line, int column, int tabWidth) => _ArgumentRange.Contains(new SourceCoordinates(line, column));

	public struct SignatureAnchor
	{
		public SignatureAnchor(SourceCoordinates position) => Position = position;

		public SourceCoordinates Position { get; }
	}
}

/// <summary>One signature of a function: its name, parameters and documentation.</summary>
public struct SignatureInfo
{
	public string Name;
	public ParameterInfo[] Parameters;
	public string Documentation;

	public struct ParameterInfo
	{
		public string Name;
		/// <summary>The parameter as written in the signature, with its type.</summary>
		public string Text;
		public string Documentation;
	}
}

/// <summary>The styles of the runs of a signature hint: plain, the name of a documented parameter, and the active parameter.</summary>
public enum SignatureHintFormat
{
	Normal = 0,
	ParameterName = 1,
	ActiveParameter = 3,
}

/// <summary>The signature hint shown at the caret.</summary>
public interface ISignatureHint
{
	ColoredTextBlockCollection[] CurrentHint { get; }
	SourceCoordinates HintPosition { get; }
	event EventHandler Closed;
	void Dismiss();
	bool MoveSelection(int delta);
}

/// <summary>The word at the caret: its text, its range, and whether it is the first thing on its line.</summary>
public struct WordAtCaret
{
	public WordAtCaret(string word, SourceRange range, bool startsLine)
	{
		Word = word;
		Range = range;
		StartsLine = startsLine;
	}

	public string Word { get; }
	public SourceRange Range { get; }
	public bool StartsLine { get; }
}
