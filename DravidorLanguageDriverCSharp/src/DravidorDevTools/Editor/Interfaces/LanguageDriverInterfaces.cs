using System;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing;
using DravidorDevTools.Parsing.SemanticOutline;

namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>
    /// A language driver as its module describes it: its language, its token kinds, its outline
    /// parser and formatter, the project-wide scanner and the editor session of a document. It is
    /// the IDE's language driver (IndexSettings) under these names.
    /// </summary>
    public interface IEditorLanguageModule : IndexSettings
    {
        string DriverId { get; }
        string LanguageName { get; }
        Type TokenType { get; }
        ISemanticOutlineParser OutlineParser { get; }
        /// <summary>The formatter of the language's code; null for none.</summary>
        ISourceFormatter Formatter { get; }
        /// <summary>The scanner of a project's sources; null for none.</summary>
        ISourceScanner CreateScanner(ScannerHost host, ScannerSettings settings);
        /// <summary>The session of one document; <paramref name="scanner"/> is its project's, or null.</summary>
        IDocumentationEditor CreateSession(IEditSession session, ISourceScanner scanner);
        string GetDriverId();
    }

    /// <summary>
    /// The editor session of a document: its lexer, its completion source and outline, and what
    /// it does as the document is typed into, edited and commanded. It is the document's language
    /// backend (ILanguageBackend) under these names; the outline answers the document's parses.
    /// </summary>
    public interface IDocumentationEditor : ILanguageBackend
    {
        ILexer TokenSource { get; }
        /// <summary>The completion source; null when the session completes nothing.</summary>
        ICodeCompleter Completer { get; }
        IOutlineProvider Outline { get; }
        IPendingResult<CodeSuggestionList> ResolveCompletions(IEditorView view, SourceCoordinates position, string prefix, EditingParameters parameters);
        void OnTextInserted(IEditorView view, IUndoableEdit edit, TextInsertionInfo insertion);
        void OnCommandIssued(IEditorView view, EditorCommand command);
    }

    /// <summary>A result that is computed later (a request of an editor session).</summary>
    public interface IPendingResult<T> : IOperation<T>
    {
    }

    /// <summary>
    /// Answers a document's parse requests with the outline its session's outline parser makes of
    /// the document's text; the other requests (go-to, symbol info, completion, signature help,
    /// references) are not answered.
    /// </summary>
    class OutlineRequestHandler : ILanguageRequestHandler
    {
        readonly IOutlineProvider _Outline;

        public OutlineRequestHandler(IOutlineProvider outline) => _Outline = outline;

        public IOperation<DocumentParsing.ParseResult> QueryParse(DocumentParsing.IParseRequest request) => new ParseOperation(_Outline, request.EditContext);

        public GoToQueries.IGoToOperation QueryGoTo(GoToQueries.IGoToRequest request) => null;
        public IOperation<SymbolQueries.SymbolInfoResult> QuerySymbolInfo(SymbolQueries.ISymbolInfoRequest request) => null;
        public IOperation<CompletionResult> QueryCompletions(CompletionQueries.ICompletionRequest request) => null;
        public IOperation<SignatureHelpResult> QuerySignatureHelp(SignatureHelpQueries.ISignatureHelpRequest request) => null;
        public IOperation<ReferenceHighlightResult> QueryReferences(ReferenceQueries.IReferenceRequest request) => null;

        class ParseOperation : IOperation<DocumentParsing.ParseResult>
        {
            readonly IOutlineProvider _Outline;
            readonly ParseRequestData _Data;

            public ParseOperation(IOutlineProvider outline, ParseRequestData data)
            {
                _Outline = outline;
                _Data = data;
            }

            public bool IsBlocking => false;

            public DocumentParsing.ParseResult Run(TaskContext context)
            {
                var source = new ITraceSource(_Data.Text, _Data.EditVersion, new ParseSourceInfo(_Data.Path, _Data.Snapshot as DocumentSnapshot, default(DravidorDevTools.Documents.DocumentPath)));
                return new DocumentParsing.ParseResult(_Outline.ComputeSemanticOutline(source, context), null, null, false, null);
            }
        }
    }

    /// <summary>
    /// The base of a language driver whose text is coloured by a SimpleParser: it names the token
    /// kinds of saved syntax (GetCompileSettings). It is made with the language system's services
    /// and keeps none of them, so it has nothing to let go of when disposed.
    /// </summary>
    public abstract class SimpleLanguageDriver : IDisposable
    {
        protected SimpleLanguageDriver(ISourceResolver resources)
        {
        }

        public CompileSettings GetCompileSettings() => SimpleParser.Settings;

        public void Dispose()
        {
        }
    }
}
