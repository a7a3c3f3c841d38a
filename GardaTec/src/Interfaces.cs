/*
 * Declares the contracts that tie together documents, docking tool windows, debugging, tracing,
 * terminals and the workspace, with no implementation beyond two default interface methods. Most
 * contracts are keyed by DocumentPath: providers map a path to an index, status, details or item
 * provider, and the document service opens, creates, resolves and closes documents.
 * IDocumentContainer, IOperationHost, IProjectSession and IProjectSelector each extend
 * IDocumentProvider together with IDisposable, so one object can serve documents and is released
 * by its owner. ResultEntry and DocumentEntry carry plain values back to callers, and
 * IBackgroundCheck splits one check between a background run and a main-thread completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;
using DravidorDevTools.Documents;

/// <summary>
/// Exposes a current Position and a Reset; trackers of this type are handed to
/// IParserSink.Register.
/// </summary>
public interface IPositionTracker
{
    int Position { get; }
    void Reset();
}

/// <summary>
/// Produced by IViewFactory.CreateView; Attach links it to a dockable view, and Dispose releases
/// it.
/// </summary>
public interface IDocumentView : IDisposable
{
    IDocumentWindowBase Document { get; }
    void Attach(IDockableDocumentView view);
}

/// <summary>
/// Base contract for anything that serves documents by DocumentPath. IDocumentIndex,
/// IDocumentContainer, IOperationHost, IProjectSession and IProjectSelector all inherit it, so each
/// of them also offers Location, the index and status lookups and RegisterSource.
/// </summary>
public interface IDocumentProvider
{
    DocumentPath Location { get; }
    int GetDocumentIndex(DocumentPath path);
    StringList GetDocumentStatus(DocumentPath path);
    void RegisterSource(ItemSourceBase source);
}

/// <summary>
/// InstanceIDChanged is typed so that its sender is the IToolWindow2 whose identity changed.
/// </summary>
public interface IInstanceIdentity : IToolWindow2, IFocusAware, IDisposable
{
    event TypedEventHandler<IToolWindow2, ToolWindowEventArgs> InstanceIDChanged;
}

public interface IInfoProvider
{
    DocumentContextItem CreateSnapshot();
}

/// <summary>
/// EnsureDocumentIsFullyLoaded is a separate call, so callers that need the whole document make it
/// before using the document.
/// </summary>
public interface IFullyLoadableDocument : IDockableDocumentView, IActivatable, IFocusAware, IDisposable
{
    void EnsureDocumentIsFullyLoaded();
}

/// <summary>
/// PropertyChanged comes through INotifyPropertyChanged, so bindings can follow SelectedLayout;
/// ApplyLayout takes a SettingsTree to apply.
/// </summary>
public interface ILayoutSelector : INotifyPropertyChanged
{
    void ApplyLayout(SettingsTree settings);
    INamed[] OrderedLayouts { get; }
    INamed SelectedLayout { get; set; }
}

public interface IBackgroundCheck
{
    DocumentPath Path { get; }
    /// <summary>
    /// Runs off the UI thread; the result is passed back through CompleteFromMainThread, which runs
    /// on the main thread.
    /// </summary>
    void RunCheckFromBackgroundThread();
    /// <summary>
    /// CheckState has three values, Current, Outdated and Pending, so a caller can tell a check
    /// that is still under way from a finished one.
    /// </summary>
    CheckState OutdatedState { get; }
    /// <summary>
    /// A null result is allowed as well as true and false.
    /// </summary>
    void CompleteFromMainThread(bool? result);
}

/// <summary>
/// ApplyEdit takes and returns an ISearchSource, so the caller gets an object back instead of a
/// success flag.
/// </summary>
public interface IUndoableDocument : IDockableProjectDocument, IDockableDocumentView, IActivatable, IFocusAware, IDisposable
{
    DravidorDevTools.Editor.IUndoStateReference GetUndoStateReference();
    ISearchSource ApplyEdit(ISearchSource edit);
}

public interface IStateProvider : IDisposable
{
    event Action<SymbolReferences> StateChanged;
    /// <summary>
    /// The returned ResultEntry must be checked through HasValue before its Value is read; the
    /// CancelFlag gives the caller a way to stop the call.
    /// </summary>
    ResultEntry OpenSession(CancelFlag cancel);
}

/// <summary>
/// Combines the item list inherited from IItemsProvider with the caption, size text and scope
/// status a panel shows; Configurator exposes the reference scope options.
/// </summary>
public interface IAnalysisPanel : IItemsProvider
{
    string Caption { get; }
    void Refresh();
    IReferenceScopeOptions Configurator { get; }
    bool ShowPopupAutomatically { get; }
    StatusReport ScopeAnalysisStatus { get; }
    string TotalSizeText { get; }
}

/// <summary>
/// Source is read as StepFlags and Assign takes StepFlags, so values read from Source have the same
/// type that Assign sets; Target is the DebugProcess involved.
/// </summary>
public interface IDocumentBinding
{
    StepFlags Source { get; }
    void Assign(StepFlags flags);
    DebugProcess Target { get; }
}

public interface IErrorInfo
{
    string ErrorTitle { get; }
    string ErrorDetails { get; }
}

/// <summary>
/// Maps a DocumentPath to the IItemProvider for that document.
/// </summary>
public interface IDocumentResolver
{
    IItemProvider Resolve(DocumentPath path);
}

/// <summary>
/// ID and Name are separate strings, so two lines may share a Name and still be told apart by ID.
/// </summary>
public interface ISelectableLine
{
    string ID { get; }
    string Name { get; }
    DravidorDevTools.Debugging.ObservableLineExecutionState SelectionState { get; }
}

public interface ILinkInfo
{
    double LinkOpacity { get; }
    bool IsBuildingLink { get; }
    string LinkTargetText { get; }
}

/// <summary>
/// Query returns an IDeferredResult, so the DebugValue array arrives later rather than at the
/// moment of the call.
/// </summary>
public interface IResultProvider : IStackFrame
{
    IDeferredResult<DebugValue[]> Query(ExpressionOptions options);
}

/// <summary>
/// AttachContext takes the same IDocumentSession type that ISourceView.AttachSourceContext takes.
/// </summary>
public interface IDocumentHost : IDockableDocumentHost, IDocumentWindowBase, IFocusAware, IDisposable
{
    void AttachContext(IDocumentSession session);
}

public interface ILineDecorator
{
    /// <summary>
    /// May return null when the line has no information, as the TryGet name indicates.
    /// </summary>
    LogLineInfo TryGetLineInfo(int line);
    ITokenColors TokenColors { get; }
    Avalonia.Media.IBrush Foreground { get; }
    /// <summary>
    /// GoToLocation takes a SourceLocation rather than a line number, unlike TryGetLineInfo.
    /// </summary>
    void GoToLocation(SourceLocation location);
}

public interface IHostService
{
    MainWorkspace Status { get; }
    Version HostVersion { get; }
    void Start();
    /// <summary>
    /// Options default to None, so the document opens without activation or focus unless flags are
    /// given.
    /// </summary>
    IDockableDocumentView OpenDocument2(DocumentPath path, IDocumentContainer container, OpenOptions options = OpenOptions.None);
    /// <summary>
    /// Stop2 is the counterpart of Start in this contract.
    /// </summary>
    void Stop2();
}

public interface IToolWindow
{
    /// <summary>
    /// Defaults to Visible; returns whether the window could be shown.
    /// </summary>
    bool TryShow(VisibilityMode mode = VisibilityMode.Visible);
    bool IsVisible();
    SimpleToolWindowState State { get; }
    /// <summary>
    /// GetLocation takes an update flag along with the read, so a caller chooses whether the
    /// location is brought up to date.
    /// </summary>
    DockableObjectLocation GetLocation(bool update);
    /// <summary>Closes the tab, as its close button does.</summary>
    void Close();
}

/// <summary>
/// Handler is the current IStringHandler, and CreateHandler makes one by name. Apply is given a
/// perspective with both the old and the new ISaveable, so a change is applied knowing the value it
/// replaces.
/// </summary>
public interface IValueRegistry
{
    IStringHandler Handler { get; set; }
    IStringHandler CreateHandler(string name);
    ISaveable Transform(ISaveable value, bool flag);
    void Apply(DockPerspective perspective, ISaveable oldValue, ISaveable newValue);
    ISaveable Lookup(string name);
}

public interface IFileTreeNode
{
    Dravidor.IDE.Interfaces.GUI.FileTreeIcons Icon { get; }
}

/// <summary>
/// Icon is typed as Enum, so a member of any enum can serve as the icon.
/// </summary>
public interface IIconTextItem
{
    Enum Icon { get; }
    string Text { get; }
}

/// <summary>
/// Accepts answers whether the given TaskContext is taken on; Owner is the BuildRequest that holds
/// this acceptor.
/// </summary>
public interface IAcceptor
{
    BuildRequest Owner { get; }
    bool Accepts(TaskContext context);
}

public interface ITabGroup
{
    TabControlTheme Theme { get; }
    Dravidor.DockingFramework.Internal.ITabGroupDocumentWrapper[] Documents { get; }
    double MaxHeight { get; }
}

/// <summary>
/// Close sits beside Dispose from IDisposable, so owners have two calls that end a session;
/// GetSegment reads a SessionSegment by index.
/// </summary>
public interface IDocumentSession : IContextSource, IDisposable
{
    SessionContext Context4 { get; }
    void Bind(FocusState state);
    SessionSegment GetSegment(int index);
    void Close();
}

/// <summary>
/// Mode is settable and Modes enumerates the options, while Apply is a separate call that puts the
/// chosen mode into effect.
/// </summary>
public interface IModeSelector : IItemsProvider
{
    string ShortName { get; }
    ModeOption Mode { get; set; }
    IEnumerable<ModeOption> Modes { get; }
    void Apply();
}

public interface IFileBacked
{
    IFileHandle UnderlyingFile { get; }
}

public interface IBinaryStore
{
    bool IsEmpty { get; }
    int Count();
    /// <summary>
    /// OpenWriter takes the size of what will be written and hands back a BinaryWriter.
    /// </summary>
    System.IO.BinaryWriter OpenWriter(int size);
    /// <summary>
    /// created reports whether the chunk was newly made for this path and offset.
    /// </summary>
    MemoryChunk Resolve(DocumentPath path, int offset, out bool created);
}

/// <summary>
/// Owns the docking layout. Windows are created or added into it, the layout is read with GetLayout
/// and replaced with ApplyLayout or ResetLayout, and its events report key presses, closing, layout
/// changes and errors. SetLocationProvider installs a function that picks a location for each tab.
/// </summary>
public interface IDockingHost
{
    IToolWindow CreateWindow(IDockableTab tab, DockableObjectLocation location, VisibilityMode mode);
    IToolWindow AddWindow(DockableDocument document, VisibilityMode mode, DockableObjectLocation location = null);
    DockLayout GetLayout();
    /// <summary>
    /// apply defaults to true, so ApplyLayout applies the layout unless the caller passes false.
    /// </summary>
    void ApplyLayout(DockLayout layout, ITabFactory factory, bool apply = true);
    void ResetLayout();
    void SetLocationProvider(Func<IDockableTab, DockableObjectLocation> provider);
    IEnumerable<IDockableTab> GetContents();
    void Refresh();
    bool HasLayout();
    event Action<KeyRoutingInfo.KeyInfo> KeyPressed;
    event EventHandler<LayoutChangedEventArgs> Closing;
    event EventHandler<LayoutChangedEventArgs2> LayoutChanged;
    System.Windows.Window OwnerWindow { get; }
    object Tag { get; set; }
    ThemeHost Theme { get; }
    event EventHandler<ErrorEventArgs> ErrorRaised;
    IDockable MainPresentableContents { get; }
    /// <summary>Shows a tool window at the location (the slot's default when null).</summary>
    void ShowWindow(ToolWindowPanel window, DockableObjectLocation location, VisibilityMode mode);
    /// <summary>Lays out the windows shown since the layout started being restored, all at once.</summary>
    void CompleteLayout();
}

/// <summary>
/// Openers of this type are handed out by IWorkspace.OpenFileSystem; OpenFile returns an
/// ILogService for the path.
/// </summary>
public interface IFileOpener : IDisposable
{
    ILogService OpenFile(string path);
}

/// <summary>
/// Pairs an input and an output stream with CommandLine2 data; Initialize takes the terminal
/// dimensions.
/// </summary>
public interface IStreamPair : IDisposable
{
    CommandLine2 Data { get; }
    System.IO.Stream Input { get; }
    System.IO.Stream Output { get; }
    void Initialize(TerminalDimensions dimensions);
    /// <summary>
    /// Returns null when no length is available within the timeout.
    /// </summary>
    int? ReadLength(int timeout);
}

public interface IItemSource : IFilterSource
{
    /// <summary>
    /// Items is the TraceFilterController behind the list. The default GetText reads Items.Text
    /// through ?., so it yields null instead of throwing when Items is null.
    /// </summary>
    TraceFilterController Items { get; }
    /// <summary>The events the list shows once its filter is applied.</summary>
    System.Collections.Generic.IEnumerable<DravidorDevTools.FileFormats.TraceFiles.ITraceEvent> FinalEvents { get; }
    /// <summary>The text the list's events are filtered by.</summary>
    string GetText() => Items?.Text;
}

public interface IResolverHost
{
    /// <summary>
    /// Resolve produces an ICommandHandler for a session manager, and Release is its counterpart.
    /// </summary>
    ICommandHandler Resolve(ISessionManager manager);
    void Release();
}

public interface IParserSink : DebuggerUI
{
    /// <summary>
    /// Turns one XmlNode plus its geometry sources into a GeometryNotifier;
    /// IDocumentService.Pipeline exposes a sink of this type.
    /// </summary>
    GeometryNotifier ParseNode(System.Xml.XmlNode node, IGeometrySource[] sources);
    void Register(IPositionTracker tracker);
}

public interface IStringHandler
{
    void Handle(string text);
}

public interface IWritableSource
{
    System.IO.Stream OpenForWriting();
}

/// <summary>
/// Works on ISourceView documents: ProbeDocument yields an int and CreateView an IDocumentView for
/// the same document.
/// </summary>
public interface IViewFactory
{
    Type ViewType { get; }
    int ProbeDocument(ISourceView document);
    IDocumentView CreateView(ISourceView document, bool flag);
}

public interface IItemsProvider2 : IDisposable
{
    NamedFlags[] GetItems();
}

public interface IEvaluator
{
    CompletionSession Evaluate(SuffixMatcher matcher);
}

/// <summary>
/// Adds symbol resolution and per-path TargetInfo lookups on top of the IDocumentProvider members.
/// </summary>
public interface IDocumentIndex : IDocumentProvider
{
    DetectedLanguageDriver ResolveSymbol(IProjectDocument document);
    TargetInfo GetDocumentInfo(DocumentPath path);
}

public interface IProjectContext
{
    Executable Project { get; }
    ConnectionResult Connect();
    ProjectSessionInfo Session { get; }
}

public interface ITitled
{
    string Title { get; }
}

/// <summary>
/// Condition, HasCondition, IsRecording and RecordingJob are settable, and changes can be announced
/// through INotifyPropertyChanged; Apply is a separate call.
/// </summary>
public interface IBreakpointRecord : IDebugItem, INotifyPropertyChanged
{
    string PrimaryLine { get; }
    string Condition { get; set; }
    bool HasCondition { get; set; }
    void Apply();
    bool IsRecording { get; set; }
    string[] ExpressionSheetNames { get; }
    DravidorDevTools.Debugging.BasicBreakpointConfiguration.RecordingJob RecordingJob { get; set; }
}

/// <summary>
/// Serves as the value type of IValueRegistry, whose values are looked up, transformed and applied.
/// </summary>
public interface ISaveable
{
    void SaveToFile(string path);
}

public interface IDocumentLookup : IStatusPresenter
{
    MenuEntry GetDocumentDetails(DocumentPath path);
}

public interface IControlHost : IDisposable
{
    System.Windows.FrameworkElement Control { get; }
}

/// <summary>
/// Registration calls (Register, RegisterNamed, RegisterFactory) sit beside the calls that create,
/// open, resolve and close documents; Pipeline exposes the parser sink.
/// </summary>
public interface IDocumentService
{
    void Register(Type type);
    void RegisterNamed(Type type, string name);
    void RegisterFactory(DocumentFactoryBase factory);
    IDockableDocumentView CreateDocument(DocumentChangedEventArgs2 args);
    /// <summary>
    /// Line and column of -1 mean that no position is requested.
    /// </summary>
    OpenedDocument OpenDocument3(DocumentPath path, int line = -1, int column = -1, DisassemblyBlock block = null, bool flag = false);
    ProjectDocument CreateVirtualDocument(DravidorDevTools.Abstractions.VirtualDocumentRequest request);
    void ApplyProject(Executable executable);
    void ShowBuildMessages(PresentableBuildMessagesSource source, BuildMessage3 message);
    /// <summary>Asks the user a yes/no question; true for yes.</summary>
    bool AskYesNo(string question);
    void ShowCommand(ISearchSession session, IndexSource source);
    /// <summary>
    /// IsOpen and CloseDocument take a string path, not a DocumentPath; ResolvePath turns a string
    /// into a DocumentPath.
    /// </summary>
    bool IsOpen(string path);
    void CloseDocument(string path);
    /// <summary>
    /// extra1 and extra2 are optional and default to null.
    /// </summary>
    DocumentPath ResolvePath(string path, string baseDirectory, string extra1 = null, string extra2 = null);
    /// <summary>The control that lets the user pick which of the source's data a tracepoint records.</summary>
    object Execute(ITraceableModel source, TraceLease selectionHost);
    IParserSink Pipeline { get; }
}

public interface IBuildMessageSetup
{
    void SetupBuildMessageRegexesForProject(ProjectWorkspace.ActiveProjectInfo project, Executable executable, string[] arguments);
}

public interface IPlugin
{
    string Name { get; }
    void Initialize();
}

public interface IContextHost : IContextSource
{
    SemanticOutline2 Context3 { get; }
    ContextOwner Owner { get; }
    /// <summary>
    /// ContextChanged reports the host together with the new ContextOwner; CreateSession makes an
    /// IEditorExtension.
    /// </summary>
    event ValueChangedHandler<IContextHost, ContextOwner> ContextChanged;
    IEditorExtension CreateSession();
}

/// <summary>
/// Release sits beside Dispose from IDisposable.
/// </summary>
internal interface IReleasable : IDisposable
{
    void Release();
}

public interface ILoadLogger
{
    /// <summary>
    /// A progress of -1 means the stage has no progress value.
    /// </summary>
    void LogLoadingStage(string stage, int progress = -1);
}

public interface ISmartTerminalHost
{
    string Label { get; }
    DocumentPath Document { get; }
    GardaTec.Terminal.ProjectLevelSmartTerminalContext Terminal { get; }
    /// <summary>
    /// ContextChanged is typed so that its sender is the ISmartTerminalHost itself; Attach takes a
    /// ToggleOption, Disabled or Enabled.
    /// </summary>
    event TypedEventHandler<ISmartTerminalHost, TerminalEventArgs2> ContextChanged;
    void Start();
    void Stop();
    void Attach(ToggleOption option);
}

/// <summary>
/// Adds a completion flag and a Finish call to a document container that also serves documents.
/// </summary>
public interface IOperationHost : IDocumentContainer, IDocumentProvider, IDisposable
{
    bool IsComplete { get; }
    void Finish();
}

public interface IPathListener
{
    void Register(string[] paths);
}

public interface ITaskList
{
    void Add(IStatusItem item);
    IStatusItem[] Tasks { get; }
}

/// <summary>
/// Items lists launch targets, and Remove takes one of them out; GetPaths maps a debug location to
/// document paths.
/// </summary>
public interface IProjectSession : IDocumentContainer, IDocumentProvider, IDisposable, IDebugLauncher
{
    DocumentPath[] GetPaths(DebugLocationBase location);
    LaunchTarget[] Items { get; }
    string Source { get; }
    void Remove(LaunchTarget target);
    IPlugin[] Plugins { get; }
}

public interface ITraceSession
{
    TraceViewModel Session { get; }
    bool Enabled { get; set; }
    RunState State { get; }
    DravidorDevTools.Debugging.Tracing.ISimplifiedTraceViewingSession Viewer { get; }
    event EventHandler Updated;
    /// <summary>
    /// StateChanged carries a RunState (Idle, Running or Stopped), while Updated is a plain
    /// EventHandler with no payload.
    /// </summary>
    event ValueChangedHandler<ITraceSession, RunState> StateChanged;
    void Start();
    void Attach(LinkActivatedEventArgs args);
}

public interface ITimeFormatter : IHexEditable, ChunkedStreamBase, IDisposable
{
    /// <summary>
    /// FormatTime takes the time as a ulong and returns its text.
    /// </summary>
    string FormatTime(ulong time);
    void Close();
    bool Enabled { get; set; }
}

public interface IWindowFactory : DebuggerUI
{
    /// <summary>
    /// Builds one tool window for a given PortableDebugToolWindowType.
    /// </summary>
    IToolWindow2 CreateWindow(GardaTec.Debugging.ToolWindows.PortableDebugToolWindowType type);
}

/// <summary>
/// Hands out the document service, repositories, build locator, debugger and project list, resolves
/// paths against a base document and raises ProjectChanged. The default GetDocumentManager casts
/// DocumentHost with as, so it yields null when the host is not an IDocumentManager.
/// </summary>
public interface IWorkspace : ProjectOwner
{
    FileSystemDocumentProvider Projects { get; }
    WorkspaceServices Services { get; }
    IDocumentService Documents { get; }
    TypedServiceContainer Repositories { get; }
    ServiceLocator Build { get; }
    DebugSessionManager Debugger { get; }
    IBuildOptions Container { get; }
    DocumentPath ResolvePath(string path, DocumentPath baseDocument);
    void LoadProject(Executable executable);
    IndexSettings FindDocument(string name);
    IFileOpener OpenFileSystem(string path);
    event TypedEventHandler<IWorkspace, NotificationArgsBase> ProjectChanged;
    /// <summary>The documents the IDE has open (the workspace's document host).</summary>
    Dravidor.IDE.Interfaces.DocumentSystem.IDocumentManager GetDocumentManager() => DocumentHost as Dravidor.IDE.Interfaces.DocumentSystem.IDocumentManager;
}

public interface IViewLocator
{
    DockableObjectLocation Location { get; }
    ToolWindowPanel CreateView(ToolWindowDescriptor descriptor);
}

public interface IStreamSource
{
    System.IO.Stream OpenRead();
}

public interface IOverrideApplier
{
    void ApplyOverrides(Executable executable, string[] overrides);
}

public interface IFlushable : IDisposable
{
    void Flush();
}

/// <summary>
/// IOperationHost, IProjectSession and IProjectSelector list this interface together with
/// IDocumentProvider and IDisposable.
/// </summary>
public interface IDocumentContainer : IDocumentProvider, IDisposable
{
    ITreeNode Output { get; }
    IEditorCommands Navigation { get; }
    IProjectOwner Preferences { get; }
    IEditorHost2 Toolbar { get; }
}

public interface IResourceHandle : IDisposable
{
    ModelServerConnection Session { get; }
}

public interface IValueNotifier
{
    FocusState Current { get; }
    /// <summary>
    /// Current gives the present FocusState, and Changed passes a FocusState to subscribers.
    /// </summary>
    event Action<FocusState> Changed;
}

public interface IFlagsProvider
{
    DisplayFlags GetFlags(bool flag);
}

public interface ISelectionPrompt
{
    string Title { get; }
    string[] Choices { get; }
    string Selection { get; set; }
    /// <summary>
    /// Selection is settable while LastKnownValue is read-only, so the two can differ.
    /// </summary>
    string LastKnownValue { get; }
}

public interface IContextHolder : IContextSource
{
    ChangeReviewModel Context2 { get; }
}

public interface IAboutProvider
{
    AboutInfo GetAboutWindowSummary(ServiceHost host);
    event EventHandler SummaryChanged;
}

public interface IOptionHolder
{
    bool HasErrors { get; }
    bool HasWarnings { get; }
    DebugValue Payload { get; }
}

/// <summary>
/// Returned by IStateProvider.OpenSession.
/// </summary>
public struct ResultEntry
{
    /// <summary>
    /// Value should only be read when HasValue is true; a default entry has HasValue false.
    /// </summary>
    public bool HasValue;
    public SymbolReferences Value;
}

public interface IProjectSelector : IDocumentContainer, IDocumentProvider, IDisposable
{
    IProjectLoader Selected { get; set; }
    IProjectLoader[] Items { get; }
    event EventHandler SelectionChanged;
    /// <summary>
    /// Select returns bool?, so callers must handle true, false and null; SelectionChanged follows
    /// changes to Selected.
    /// </summary>
    bool? Select(bool flag);
    DravidorDevTools.Building.SimplifiedProjectReference[] ProjectReferences { get; }
    IConfigurationEditor GetAnalysis();
}

/// <summary>
/// The document type that IViewFactory probes and builds views for.
/// </summary>
public interface ISourceView : IProjectDocument, DocumentInfo2, IFocusAware, IDisposable
{
    void AttachSourceContext(IDocumentSession session);
    IExternalChangeWatcher CreateViewpoint(IDocumentPresenter presenter);
}

/// <summary>
/// Pairs a path with its window; a default instance has a null Content.
/// </summary>
public struct DocumentEntry
{
    public DocumentPath Location;
    public IDocumentWindowBase Content;
}

/// <summary>
/// IFullyLoadableDocument and IUndoableDocument inherit it, so Start and Finish come with every
/// such document.
/// </summary>
public interface IActivatable : IFocusAware, IDisposable
{
    void Start();
    void Finish();
}

public interface IResultHolder : IDisposable
{
    IFileSystemService Result { get; }
}

public interface IPathSource
{
    DocumentPath Location { get; }
    string GetText();
}
