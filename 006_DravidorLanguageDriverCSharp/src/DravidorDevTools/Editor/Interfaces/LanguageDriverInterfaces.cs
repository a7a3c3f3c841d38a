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

        string GetDriverId() => DriverId;

        string IndexSettings.zz() => DriverId;
        string IndexSettings.lq3() => LanguageName;
        Type IndexSettings.GetTokenTypeEnum() => TokenType;
        /// <summary>The colours of the token kinds are kept under the language's name.</summary>
        string IndexSettings.GetSettingsPrefix() => LanguageName;
        ISemanticOutlineParser IndexSettings.GetOutlineParser() => OutlineParser;
        IProjectItem IndexSettings.CreateServiceBackend(ProjectWorkspace.ProjectContext project, IModelSourceLookup session) => CreateScanner(project, session);
        ILanguageBackend IndexSettings.CreateBackend(IBackendHost host, IProjectItem projectBackend) => CreateSession(host, projectBackend);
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

        ILexer ILanguageBackend.Tokenizer => TokenSource;
        /// <summary>The session keeps no parsed snapshot of its own.</summary>
        DocumentSnapshot ILanguageBackend.Navigator => null;
        ILanguageRequestHandler ILanguageBackend.Annotator => Outline == null ? null : new OutlineRequestHandler(Outline);
        /// <summary>The session does no smart indentation: a new line stays as the editor made it.</summary>
        IndentationResult<BackendIndentationEdit> ILanguageBackend.GetCompletions(IEditorSelection document, SourceCoordinates position, string insertedText, EditingParameters parameters) => default(IndentationResult<BackendIndentationEdit>);
        void ILanguageBackend.ApplyChanges(IEditorSelection document, ChangeSource source, CoordinateChange change) => OnTextInserted(document, source, change);
        void ILanguageBackend.MarkDirty(IEditorSelection document, BackendNotificationEventArgs reason) => OnCommandIssued(document, reason);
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
    /// The base of a language driver whose text is coloured by a SimpleParser: it holds the
    /// language system's services for the driver's editors and names the token kinds of saved
    /// syntax (GetCompileSettings).
    /// </summary>
    public abstract class SimpleLanguageDriver : IDisposable
    {
        protected SimpleLanguageDriver(ISourceResolver resources)
        {
            Resources = resources;
        }

        /// <summary>The language system's services; null once the driver is disposed.</summary>
        protected ISourceResolver Resources { get; private set; }

        public CompileSettings GetCompileSettings() => SimpleParser.Settings;

        /// <summary>Lets go of the language system: the driver is no longer used.</summary>
        public virtual void Dispose()
        {
            Resources = null;
        }
    }
}
