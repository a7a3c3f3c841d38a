/*
 * Provides C# support for an editor. The driver registers for the csharp content type and .cs
 * files, and builds one lexer and one outline parser that every session it creates shares. The
 * outline parser parses text with Roslyn. CSharpOutline then walks the top-level syntax nodes into
 * outline nodes and pushes the collected highlight spans back onto the source. Rebuilds go through
 * OutlineRebuilder, which reparses a captured snapshot and wraps the outline in a result whose
 * Build reports function definitions. Editor sessions hand out the driver's lexer and parser and
 * leave the completion, typing and command hooks empty.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Parsing;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Dravidor.LanguageDriver.CSharp
{
    [ContentTypeID("csharp", "CSharp", "C#", true)]
    [FileExtension(".cs", 1000)]
    public class CSharpLanguageDriver : SimpleLanguageDriver, IEditorLanguageModule, IEditorLanguageDriver, IDisposable
    {
        private const string CSharpDriverID = "csharp";

        /// <summary>
        /// Field initializers run before this body, so Lexer already exists when the parser is
        /// built from it below.
        /// </summary>
        public CSharpLanguageDriver(EditorPluginFactory factory) : base(factory.EditorResources)
        {
            factory.RegisterAssemblyForRemoting("System.Runtime.CompilerServices.Unsafe");
            // The parser receives this driver too, and keeps the driver id that GetDriverId
            // returns at this point.
            this.Parser = new CSharpOutlineParser(this.Lexer, this);
        }

        /// <summary>
        /// Parser and OutlineParser are the same instance, seen through its concrete and its
        /// interface type.
        /// </summary>
        public readonly CSharpOutlineParser Parser;
        public ISemanticOutlineParser OutlineParser => Parser;
        public ISourceFormatter Formatter => null;
        public Type TokenType => typeof(CSharpTokenType);
        public readonly SimpleParser Lexer = new SimpleParser();
        public string LanguageName => "C#";
        public string DriverId => CSharpDriverID;
        /// <summary>
        /// No scanner is produced, so callers get null here.
        /// </summary>
        public ISourceScanner CreateScanner(ScannerHost host, ScannerSettings settings) => null;
        /// <summary>
        /// Each call makes a new session, but all sessions share this driver's Lexer and Parser.
        /// </summary>
        public IDocumentationEditor CreateSession(IEditSession session, ISourceScanner scanner) => new CSharpEditorSession(this, session, scanner);
        public string GetDriverId() => DriverId;

        /// <summary>
        /// These explicit members route to the public properties, so both views report the same id,
        /// name and token enum.
        /// </summary>
        string IndexSettings.GetLanguageID() => DriverId;
        string IndexSettings.GetLanguageName() => LanguageName;
        Type IndexSettings.GetTokenTypeEnum() => TokenType;
        /// <summary>The colours of the token kinds are kept under the language's name.</summary>
        string IndexSettings.GetSettingsPrefix() => LanguageName;
        ISemanticOutlineParser IndexSettings.GetOutlineParser() => OutlineParser;
        IProjectItem IndexSettings.CreateServiceBackend(ProjectWorkspace.ProjectContext project, IModelSourceLookup session) => CreateScanner(project, session);
        ILanguageBackend IndexSettings.CreateBackend(IBackendHost host, IProjectItem projectBackend) => CreateSession(host, projectBackend);
    }

    public class CSharpOutline : ReconstructedSemanticOutlineBase, IReconstructedSemanticOutline
    {
        CompilationUnitSyntax _tree;
        SourceCode _source;
        readonly ISemanticOutlineNode[] _TopLevelNodes;
        readonly ISemanticOutlineParser Service;
        readonly int _sourceVersion;
        /// <summary>
        /// GetEntries projects this list, and this constructor adds nothing to it directly.
        /// </summary>
        internal List<ReconstructedCSharpOutlineNode> Entries = new List<ReconstructedCSharpOutlineNode>();
        public CSharpOutline(CompilationUnitSyntax tree, SourceCode source, CSharpOutlineParser service, int snapshotVersion)
        {
            _tree = tree;
            _source = source;
            Service = service;
            _sourceVersion = snapshotVersion;
            // One span list is shared by every TryCreate call, so spans from all top-level nodes
            // build up here and are applied once at the end.
            var highlightingSpans = new List<HighlightSpan>();
            var nodes = new List<ReconstructedCSharpOutlineNode>();
            foreach (var c in tree.ChildNodes())
            {
                // Top-level statements arrive wrapped in GlobalStatementSyntax. For instance, a
                // top-level call statement yields its ExpressionStatementSyntax as the child
                // passed on, rather than the wrapper.
                if (c is GlobalStatementSyntax g)
                {
                    foreach (var s in g.ChildNodes())
                    {
                        // A null parent marks a top-level node. A null result means no node was
                        // made for that syntax, and it is skipped.
                        var t = ReconstructedCSharpOutlineNode.TryCreate(this, null, s, highlightingSpans);
                        if (t != null)
                            nodes.Add(t);
                    }
                }
                else
                {
                    var t = ReconstructedCSharpOutlineNode.TryCreate(this, null, c, highlightingSpans);
                    if (t != null)
                        nodes.Add(t);
                }
            }
            ISemanticOutlineNode[] tlns = nodes.ToArray();
            // The predicate picks AutoExpandingOutlineNode entries, and the factory wraps each
            // group it is given in a TopLevelOutlineNode owned by this outline.
            _TopLevelNodes = GroupNodes(tlns, null);
            // Spans are applied only after every node has been created, tagged as coming from the
            // semantic outline.
            source.SetHighlightingSpans(highlightingSpans, HighlightingSource.SemanticOutline);
        }
        internal ISemanticOutlineNode[] GroupNodes(ISemanticOutlineNode[] nodes, ISemanticOutlineNode Parent)
        {
            return OutlineNodeGrouping.GroupConsecutive<ISemanticOutlineNode>(nodes, n => n is AutoExpandingOutlineNode, group => new TopLevelOutlineNode(this, Parent, group));
        }
        public ISemanticOutlineNode[] TopLevelNodes => _TopLevelNodes;
        public ISemanticOutlineParser Parser => Service;
        public string AILanguageHint => "csharp";
        public int SourceVersion => _sourceVersion;
        public CSFunctionDetails[] GetEntries()
        {
            // Every call builds a new array, keeping only the details that report themselves as
            // function definitions.
            return Entries.Select(n => n.GetFunctionDetails()).Where(f => f.IsFunctionDefinition()).ToArray();
        }

        /// <summary>
        /// Returns null when the span does not fit the text. For text of length 10, a span starting
        /// at 8 with length 5 ends at 13 and gives null. A zero-length span at 10 gives an empty
        /// string.
        /// </summary>
        internal string GetSpanText(TextSpan span)
        {
            var text = _source.SourceText;
            if (span.Start > text.Length || span.End > text.Length || span.End < span.Start)
                return null;
            return text.Substring(span.Start, span.Length);
        }
    }
    
    public class CSharpOutlineParser : SemanticOutlineParserBase, ISemanticOutlineProvider, ISemanticOutlineParser
    {
        SimpleParser _p;
        readonly string DriverIDs;
        public CSharpOutlineParser(SimpleParser p, IEditorLanguageModule d)
        {
            _p = p;
            // The module may be null, in which case DriverID stays null.
            DriverIDs = d?.GetDriverId();
        }

        readonly FileNameSchema FileNameSchema = new SimpleFileNameSchema("csharp", ".");

        public ParserOptions Options => default(ParserOptions);
        public FileNameSchema Settings => FileNameSchema;
        public string DriverID => DriverIDs;

        public override IFuture<OutlineRebuild.ISemanticOutlinePortion> CreateOutlineRebuilder(OutlineRebuild.ParsedSourceProcessingSession session) => new OutlineRebuilder(this, session);

        protected override ILexer GetLexer() => _p;

        /// <summary>
        /// Accepts only tokens from SimpleParser whose type is Identifier and whose text is
        /// non-empty. The first character must not be a digit and must pass the classifier's
        /// start-character test. For instance, "1abc" is rejected by the digit test.
        /// </summary>
        protected override bool IsValidIdentifier(LexerToken token, string text)
        {
            if ((token as SimpleParser.Token)?.TokenType != CSharpTokenType.Identifier)
                return false;
            if (string.IsNullOrEmpty(text))
                return false;
            if (char.IsDigit(text[0]))
                return false;
            if (!CharacterClassifier.IsIdentifierStartChar(text[0]))
                return false;
            return true;
        }

        public IReconstructedSemanticOutline ComputeSemanticOutline(SemanticOutlineRequest request, OutlineComputationContext context)
        {
            var source = new SourceCode(request.GetSourceText());
            // Every request reparses the whole text from scratch, with no encoding and a SHA-1
            // checksum.
            var tree = CSharpSyntaxTree.ParseText(SourceText.From(source.SourceText, null, SourceHashAlgorithm.Sha1));
            return new CSharpOutline(tree.GetCompilationUnitRoot(), source, this, request.GetSnapshotVersion());
        }

        /// <summary>
        /// The snapshot is captured at construction, so Rebuild parses that version even if the
        /// text changes later, and the outline reports that snapshot's version.
        /// </summary>
        class OutlineRebuilder : IFuture<OutlineRebuild.ISemanticOutlinePortion>
        {
            SourceSnapshot _snapshot;
            CSharpOutlineParser _parser;
            public OutlineRebuilder(CSharpOutlineParser parser, OutlineRebuild.ParsedSourceProcessingSession session)
            {
                _snapshot = session.GetSourceSnapshot();
                _parser = parser;
            }

            public OutlineRebuild.ISemanticOutlinePortion Rebuild(RebuildContext context)
            {
                // Parses the snapshot's formatted text, whereas ComputeSemanticOutline uses the
                // request's text.
                var source = new SourceCode(_snapshot.FormattedSourceText);
                var tree = CSharpSyntaxTree.ParseText(SourceText.From(source.SourceText, null, SourceHashAlgorithm.Sha1));
                var root = tree.GetCompilationUnitRoot();
                var outline = new CSharpOutline(root, source, _parser, _snapshot.SnapshotVersion);
                // The result keeps the root alongside the outline built from it.
                return new ParsedOutlineResult(root, outline);
            }
        }

        class ParsedOutlineResult : OutlineRebuild.ISemanticOutlinePortion
        {
            private CompilationUnitSyntax _tree;
            private readonly CSharpOutline _outline;
            private readonly OutlineInfo _info;

            public OutlineInfo Info => _info;
            public ReconstructedSemanticOutlineBase Outline => _outline;

            public ParsedOutlineResult(CompilationUnitSyntax tree, CSharpOutline outline)
            {
                _tree = tree;
                _outline = outline;
            }

            public OutlineBuildResult Build(OutlineBuildRequest request)
            {
                // The request is not consulted, and each call recomputes the entries from the
                // outline.
                return new OutlineBuildResult { Functions = _outline.GetEntries() };
            }
        }
    }

    public class CSharpEditorSession : IDocumentationEditor, IDisposable
    {
        private readonly CSharpLanguageDriver _driver;
        private IEditSession _session;
        private ISourceScanner _scanner;

        public CSharpEditorSession(CSharpLanguageDriver driver, IEditSession session, ISourceScanner scanner)
        {
            _driver = driver;
            _session = session;
            _scanner = scanner;
        }

        public ILexer TokenSource => _driver.Lexer;
        public ICodeCompleter Completer => null;
        public IOutlineProvider Outline => _driver.Parser;
        /// <summary>
        /// The session holds nothing it must release.
        /// </summary>
        public void Dispose() { }
        public IPendingResult<CodeSuggestionList> ResolveCompletions(IEditorView view, SourceCoordinates position, string prefix, EditingParameters parameters)
        {
            // Default of an interface type is null, so no pending completion result is returned.
            return default(IPendingResult<CodeSuggestionList>);
        }

        /// <summary>
        /// Typing, insertion and command notifications are accepted and ignored.
        /// </summary>
        public void OnCharTyped(IEditorView view, char c)
        {
        }

        public void OnTextInserted(IEditorView view, IUndoableEdit edit, TextInsertionInfo insertion)
        {
        }

        public void OnCommandIssued(IEditorView view, EditorCommand command)
        {
        }

        ILexer ILanguageBackend.Tokenizer => TokenSource;
        /// <summary>The session keeps no parsed snapshot of its own.</summary>
        DocumentSnapshot ILanguageBackend.Navigator => null;
        /// <summary>
        /// Each access creates a new handler over the driver's shared parser.
        /// </summary>
        ILanguageRequestHandler ILanguageBackend.Annotator => new OutlineRequestHandler(Outline);
        /// <summary>The session does no smart indentation: a new line stays as the editor made it.</summary>
        IndentationResult<BackendIndentationEdit> ILanguageBackend.GetCompletions(IEditorSelection document, SourceCoordinates position, string insertedText, EditingParameters parameters) => default(IndentationResult<BackendIndentationEdit>);
        /// <summary>
        /// Both backend notifications forward to hooks that do nothing, so they have no effect.
        /// </summary>
        void ILanguageBackend.ApplyChanges(IEditorSelection document, ChangeSource source, CoordinateChange change) => OnTextInserted(document, source, change);
        void ILanguageBackend.MarkDirty(IEditorSelection document, BackendNotificationEventArgs reason) => OnCommandIssued(document, reason);
    }
}
