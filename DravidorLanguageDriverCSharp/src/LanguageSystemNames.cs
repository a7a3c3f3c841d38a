// The driver is written against other names for the IDE's language system; each name here is the
// IDE's type (GardaTec) that does that job.

// The model a language driver is created from by the component registry.
global using EditorPluginFactory = NodeRegistration;
// The IDE's language driver.
global using IEditorLanguageDriver = IndexSettings;
// The text an outline parser is given, with the version of its document; and the parse's cancel flag.
global using SemanticOutlineRequest = ITraceSource;
global using SourceSnapshot = ITraceSource;
global using OutlineComputationContext = CancelFlag;
global using RebuildContext = CancelFlag;
// What a file given to a parser is.
global using OutlineInfo = ParseSourceInfo;
// The outline parser an editor session takes its outline from.
global using IOutlineProvider = ISemanticOutlineParser;
// How the language writes the names of its symbols (the key of its symbol index).
global using FileNameSchema = INameFormatter;
// The kind of a token, as the lexer hands it to the editor.
global using LexerToken = ChunkSource;
global using CharacterClassifier = CharClassifier;
// The document an editor session serves, and its editor.
global using IEditSession = IBackendHost;
global using IEditorView = IEditorSelection;
global using IUndoableEdit = ChangeSource;
global using TextInsertionInfo = CoordinateChange;
global using EditorCommand = BackendNotificationEventArgs;
// The project-wide backend of a language (a scanner of the project's sources), and what it is made from.
global using ISourceScanner = IProjectItem;
global using ScannerHost = ProjectWorkspace.ProjectContext;
global using ScannerSettings = IModelSourceLookup;
// The settings an outline parser runs with.
global using ParserOptions = DravidorDevTools.Parsing.SemanticOutline.ParserSettings;
// The backend that formats code, the completion source, and a completion list.
global using ISourceFormatter = IFormattingBackend;
global using ICodeCompleter = ICompletionProvider;
global using CodeSuggestionList = CompletionResult;
