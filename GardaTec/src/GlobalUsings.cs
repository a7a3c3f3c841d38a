// Types that the files name under more than one name: the name on the left is the files' other
// name for the type on the right.
global using DebugSessionGlobalConditions = DravidorDevTools.Debugging.DebugSessionState;
global using ErrorReporter2 = AppHost;
// The theme and settings service that the shell casts the host's themes to (GuiServiceProviderExtensions).
global using GuiServiceProvider = Dravidor.GUI.Portable.Theming.ThemeManager;
global using DisposeHelper = DisposableHelper;
global using UiDispatcher = Dravidor.GUI.Portable.Abstractions.ActionScheduler;
global using DispatchPriority = DispatcherPriorityValue;
global using DialogCloseArgs = CloseArgs;
global using StatusReport = Dravidor.Core.Tools.StatusReport;
global using ICommandArgs = Dravidor.ObjectSystem.ICommandArgs;
global using EditorLineContext = IEditorLineContext;
global using IEditorBar = IEditorAdornment;
// The smart terminal's interfaces (IdeInterfaces.cs IEditorHost, IChatCommandHandler; Interfaces.cs IProjectContext) name
// The terminal command model (src/TerminalCommandModel.cs) under these names.
global using DocumentFilter = CommandSet;
global using OpenDocumentInfo = LineRange;
global using QuickActionList = IQuickActionsHost;
global using MessageExtractionJob = XBuildScanningJobBase;
global using ConnectionResult = CachedLineList;
global using ProjectSessionInfo = IPostCompletionCommandSummaryAnalysis;
// A debugged type's source location, as the watch evaluator hands it out (ExpressionPath, FrameLocator.cs).
global using DebugSourceLocation = ExpressionPath;
// A document opened in an editor window, as the document service and the debugger's source views return it.
global using OpenedDocument = IOpenedDocument;
global using DocumentWindow = IOpenedDocument;
// The popup factories of code annotations (OutlineAugmenterHost.ElementSources).
global using AnnotationFactories = ElementSourceRegistry;
// An outline node's annotation is a data tag of its line (SemanticOutlineAnnotation); the label showing it is its host.
global using IOutlineLinkedCodeAnnotation = DravidorDevTools.Editor.Interfaces.DataTag;
global using IAnnotationController = DravidorDevTools.Editor.Interfaces.IAnnotationTagModel;
global using DocumentPresenter = Dravidor.IDE.GUI.Documents.Presenters.DocumentPresenter;
// The IDE's services as the Avalonia views and dialogs name them (Dravidor's AppHost, like ErrorReporter2).
global using GUIService = AppHost;
// The trace file engine's names (DravidorDevTools/FileFormats/TraceFiles): TraceModel is TraceModel,
// a saved trace's viewer is RecordedViewingSession, the schema without fields is the debug-stop
// events' (their data describes itself), the reader factory that the schemas decode events with
// is the expression index (IEvaluationOptions).
global using TraceModel = DravidorDevTools.FileFormats.TraceFiles.TraceModel;
global using TraceReaderFactory = DravidorDevTools.Debugging.IEvaluationOptions;
// Members of the workspace interfaces (IdeInterfaces.cs, Interfaces.cs) that their implementers (MainController,
// MainWorkspace, DebugSession, LinearRenderer) name by these types.
global using WorkspaceServices = IApplicationServices;
global using WorkspaceServiceSet = IMessageBus;
global using WorkspaceSettings = IStatusBar;
global using FormattingOptions = DravidorDevTools.Debugging.IEvaluationOptions;
global using RenderContext = ICoordinateMapping;
// The services built on a node of the command tree (SymbolIndexService, DocumentLanguageService,
// ProjectWorkspace, ProjectModelHub) derive the same base under this name: ctor(scope), SystematicNode, virtual Dispose.
global using SearchBase = DocumentHostBase;
// The project's per-service item (ProjectWorkspace.ProjectContext keeps them) and the workspace's
// command source, under the names the workspace interfaces (IdeInterfaces.cs, ProjectOwner) give them.
global using ProviderItem = IProjectItem;
global using CommandCollection = IWorkspaceCommandSource;
// How a session reaches the host it runs on: Dravidor's settings of a remote host (HostName, IsValid).
global using RemoteHostSettings = DravidorDevTools.Commands.RemoteHostSettings;
