/*
 * Service contracts in the global namespace through which the IDE's parts reach each other:
 * workspace and editor hosts, document windows and their dockable views, file handles, debugger
 * sessions, chat-completion drivers and clients, terminals and tool windows. Flag enums and shared
 * constants sit beside them. The contracts are layered. IDocumentWindowBase underlies document
 * presenters and hosts, and IDockableDocumentView underlies dockable project documents.
 * IChatServiceDriver creates the IChatCompletionClient that sends messages, and IDockableTab and
 * ITabFactory write and rebuild tabs through the same XmlElement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Building;
using ObroVex.Interfaces;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// Workspace-wide entry point that mixes lookups, factories and actions; because WorkspaceChanged
/// carries only EventArgs, a listener learns only that something changed and must query the members
/// again to see what.
/// </summary>
public interface IWorkspaceServices
{
	AugmentationRegistry AugmentationRegistry { get; }
	AnnotationFactories AnnotationFactories { get; }
	ITokenColors TokenColors { get; }
	event EventHandler WorkspaceChanged;
	/// <summary>
	/// Returns the regex host for a given path; CurrentMessageRegexesHostPath names the path in
	/// current use.
	/// </summary>
	IBuildMessageRegexHost GetBuildMessageRegexesHost(string path);
	string CurrentMessageRegexesHostPath { get; }
	LanguageOption[] GetKnownProgrammingLanguages();
	IStateProvider CreatePromptSuggestionDiscovery(FileInfoEntry file);
	void ResolveSymbolsFromWorkerThread(TaskContext context, TestSelection selection);
	void PublishChangedFilesFilter(FileFilterSource filter);
	FileSnapshot ProvideFileSnapshot(DocumentPath path, bool flag, DocumentPath relatedPath);
	/// <summary>
	/// state is optional and defaults to null, so a caller may pass only the outline root.
	/// </summary>
	StructuredEditingContext CreateStructuredEditingContext(DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode root, ConfigurationState state = null);
	DravidorDevTools.Parsing.SemanticOutline.CodeTrimmingSettings GetCodeTrimmingSettings(PreferenceStore<ObroVex.Settings.AIEditingPreferences> preferences);
	void ShowTutorials(ThreadState state);
	ActionableErrorSet[] GetActionableErrorSets(ActionableErrorRequest request, DocumentPath path);
	/// <summary>
	/// The controller is IDisposable, so the caller who begins control owns it and disposes it.
	/// </summary>
	IAISessionController BeginControllingIDE();
	/// <summary>The terms the user accepts before evaluation models are listed.</summary>
	ObroVex.GUI.DialogWindows.AgreementDialog.AgreementSummary EvaluationModelAgreement { get; }
}

public interface IDebugAddressResolver
{
	/// <summary>
	/// The nullable return lets an implementation report no address without throwing; callers must
	/// check HasValue before reading the value.
	/// </summary>
	ulong? ResolveAddress(DebuggerSourceLocation location);
}

public interface ICommandAttachmentProvider
{
	IChatCommandHandler CreateCommandAttachment(IProjectContext context);
}

public interface IDocumentPresenter : IDocumentWindowBase, IFocusAware, IDisposable
{
	void ApplyState(IWritableSource source);
	bool IsActive { get; }
}

/// <summary>
/// None is 0, so an unset field reads as None, not Primary.
/// </summary>
public enum PaneSlot
{
	None = 0,
	Primary = 1,
	Secondary = 2,
}

public interface IKeyPreviewHandler
{
	bool PreviewKeyPress(ICommandArgs args);
}

public interface IProjectLoader
{
	string DisplayName { get; }
	CommandBase CreateSession(BuildRequest request, ILogService log);
	IServices RunWithWaitHandle(ILogService log, System.Threading.EventWaitHandle waitHandle);
}

/// <summary>
/// A tab that the docking layout can host. GetDefinition describes it as an XmlElement through the
/// name registry, and ITabFactory.CreateTab rebuilds a tab from an id and such an element, so the
/// two must agree on the element's shape for a saved layout to come back.
/// </summary>
public interface IDockableTab
{
	object Control { get; }
	object Tooltip { get; }
	XmlElement GetDefinition(LayoutNameRegistry names);
	string TabText { get; }
	Enum Icon { get; }
	Enum StatusIcon { get; }
	void PopulateContextMenu(System.Windows.Controls.ContextMenu menu);
	/// <summary>
	/// The handler receives the tab and its new text, so the dock can update the header without
	/// polling TabText.
	/// </summary>
	event ValueChangedHandler<IDockableTab, string> TabTextChanged;
	string LongNameForTitle { get; }
	bool CanClose();
	void OnDockAction(DockPosition position);
	/// <summary>
	/// Spot is writable, so the docking code can move the tab to another tool window.
	/// </summary>
	IToolWindow Spot { get; set; }
}

/// <summary>
/// Created by IChatServiceDriver.CreateClient. SendMessages takes a model setup snapshot and the
/// message array and returns a reader for the exchange; toolSettings defaults to null, so a plain
/// chat passes no tool settings.
/// </summary>
public interface IChatCompletionClient : IDisposable
{
	ToolInvocationSet CreateSessionFor(IDocumentSource source);
	IExchangeReader SendMessages(ModelSetupSnapshot setup, ChatMessageBase[] messages, ChatToolSettings toolSettings = null);
}

/// <summary>
/// Editor service keyed by DocumentPath. GetCanonicalPath and ResolveRelativePath map paths before
/// use, and the latter takes an ErrorReporter2 for its problems.
/// </summary>
public interface IEditorHost
{
	IStreamPair CreateEditor(CommandTarget2 target);
	ISmartTerminalHost[] ContentTypes { get; }
	PreferenceStore<GardaTec.Terminal.GlobalSmartTerminalPreferences> TerminalPreferences { get; }
	event TypedEventHandler<IEditorHost, TerminalNotification> SelectionChanged;
	/// <summary>
	/// position defaults to null, so NavigateTo(path) passes no coordinate.
	/// </summary>
	void NavigateTo(DocumentPath path, SourceCoordinates? position = null);
	void RenameFile(string oldPath, string newPath);
	IDocumentStatus GetDocumentState(DocumentPath path);
	DocumentPath ActiveDocument { get; }
	IServices GetEditorSession(Executable executable, ILogService log);
	/// <summary>
	/// Each open document that matches the filter is pushed to the visitor callback instead of
	/// being returned in a list.
	/// </summary>
	void VisitDocuments(DocumentFilter filter, Action<OpenDocumentInfo> visitor);
	void SetDiagnostics(IProjectContext context, List<EditAction> actions);
	bool IsOpen(DocumentPath path);
	DocumentPath GetCanonicalPath(DocumentPath path);
	DocumentPath ResolveRelativePath(DocumentPath basePath, string relativePath, ErrorReporter2 reporter);
}

public interface IScopeProvider
{
	/// <summary>
	/// The scope lasts until the caller disposes the returned object, typically at the end of a
	/// using block.
	/// </summary>
	IDisposable BeginScope();
}

/// <summary>
/// Bit flags: MatchCase | WholeWord is 1 + 2 = 3, and None (0) means neither.
/// </summary>
[Flags]
public enum SearchOptions
{
	None = 0,
	MatchCase = 1,
	WholeWord = 2,
}

public interface ITracepointHost
{
	void ToggleTracepointOnLine(int line);
}

public interface IServiceLifecycle
{
	void Start();
	void Stop();
}

/// <summary>
/// Lists a job's states, from None through Queued, Running and Paused to the three outcomes
/// Completed, Failed and Cancelled; None (0) is also what a default-initialized field holds.
/// </summary>
public enum JobState2
{
	None = 0,
	Queued = 1,
	Running = 2,
	Paused = 3,
	Completed = 4,
	Failed = 5,
	Cancelled = 6,
}

public interface IHashableFile : IFileHandle, IDisposable
{
	/// <summary>
	/// Returns the hash as a raw byte array; the file's path, streams and disposal come from
	/// IFileHandle.
	/// </summary>
	byte[] ComputeHash();
	Enum Kind { get; }
}

/// <summary>
/// Each value is its own bit, so they combine: Regex | Wrap | Highlight is 4 + 8 + 16 = 28, and one
/// flag is tested with (flags &amp; SearchFlags.Regex) != 0 or HasFlag.
/// </summary>
[Flags]
public enum SearchFlags
{
	None = 0,
	Line = 1,
	Column = 2,
	Regex = 4,
	Wrap = 8,
	Highlight = 16,
	Recursive = 32,
	IncludeHidden = 64,
}

/// <summary>
/// Bit flags: Headers | Values | Comments is 1 + 2 + 4 = 7, and all five together make 31.
/// </summary>
[Flags]
public enum ExportFlags
{
	None = 0,
	Headers = 1,
	Values = 2,
	Comments = 4,
	Metadata = 8,
	Symbols = 16,
}

public interface IItemProvider : IItemProviderBase
{
	IDocumentContainer Items { get; }
	ProviderItem GetItem(int index);
}

/// <summary>
/// MaxItems is const, so its value 1000 is copied into each using assembly at compile time;
/// changing it means rebuilding those callers.
/// </summary>
public static class ItemLimits
{
	public const int MaxItems = 1000;
}

internal interface IPostprocessor
{
	ObroVex.Session.SavedAISession.PostprocessingResults Postprocess(string[] lines, TaskContext context, int offset);
}

/// <summary>
/// Expression options come either from a stack frame through ResolveByKey or by name through
/// ResolveByName. QueryResults then takes them with a frame selector and returns an IDeferredResult
/// instead of the DebugValue array itself. In Apply, items defaults to null.
/// </summary>
public interface ISessionManager
{
	DebugProcess Session { get; }
	ExpressionOptions ResolveByKey(IStackFrame frame);
	ExpressionOptions ResolveByName(string name);
	IDeferredResult<DebugValue[]> QueryResults(IFrameSelector selector, ExpressionOptions options);
	void Apply(EventReleaseRequest request, ItemsWithDuration items = null);
	void Reset();
	DebugEventArgs Settings { get; }
}

/// <summary>
/// Has only None, so every value of this type is 0 unless a cast sets another number.
/// </summary>
public enum ItemKind
{
	None = 0,
}

/// <summary>
/// Find reads a line's breakpoint state summary, and Resolve takes that summary back together with
/// the line to produce the debug item.
/// </summary>
public interface IDocumentResolver3
{
	event EventHandler Changed;
	IDebugItem Resolve(IDebugLine line, BreakpointStateSummary summary);
	BreakpointStateSummary Find(IDebugLine line);
}

public interface IStatusPresenter
{
	string Title { get; }
	Enum Kind { get; }
	string Subtitle { get; }
	void Apply(IDocumentHost3 host, DocumentOpenRequest request);
}

public interface IProjectHandle : IDocumentContainer, IDocumentProvider, IDisposable
{
	Dravidor.IDE.Interfaces.ProjectSystem.CommonProjectProperties GetProjectProperties();
	void Load();
}

/// <summary>
/// Disabled is 0, so a default-initialized value reads as Disabled.
/// </summary>
public enum TriggerState
{
	Disabled = 0,
	Enabled = 1,
}

public interface IJsonSettingsLoader : IDocumentSource
{
	void Populate(DravidorDevTools.FileFormats.JSONObject.Dictionary dictionary);
}

public interface ITabFactory
{
	/// <summary>
	/// Counterpart of IDockableTab.GetDefinition: it rebuilds a tab from its id and the XmlElement
	/// saved for it.
	/// </summary>
	IDockableTab CreateTab(string id, XmlElement definition);
}

public interface IBuildConfigurationHost
{
	/// <summary>
	/// Configurations is get-only and SelectedConfiguration is read-write, so through this
	/// interface only Refresh can change the list.
	/// </summary>
	IBuildableWorkspaceConfiguration[] Configurations { get; }
	IBuildableWorkspaceConfiguration SelectedConfiguration { get; set; }
	void Refresh();
}

public interface IPresenterItem : IIndexService
{
	/// <summary>
	/// Raised with the item and the new ISearchSession when ViewModel is replaced.
	/// </summary>
	event ValueChangedHandler<IPresenterItem, ISearchSession> ViewModelChanged;
	ISearchSession ViewModel { get; }
}

public interface IDockableDocumentView : IActivatable, IFocusAware, IDisposable
{
	IProjectDocument DocumentObject { get; }
	object DockableDocument { get; }
}

/// <summary>
/// Used by IFileHandle.Open; Read is 0, so a default value means Read.
/// </summary>
public enum FileAccessMode
{
	Read = 0,
	Write = 1,
}

internal interface ISnapshotSwapper : IDisposable
{
	DebugSessionHandler Current();
	DebugSessionHandler Replace(TaskContext context, DebugSessionHandler handler);
}

public interface IControlHost2
{
	object[] Controls { get; }
}

public enum MatchMode2
{
	Default = 0,
}

/// <summary>
/// IsSelected is the only writable member, so a view can tick references while name, hint, icon and
/// editability stay read-only.
/// </summary>
public interface IProjectReferenceItem
{
	string Name { get; }
	string PathHint { get; }
	GardaTec.Dialogs.ProjectReferenceIcon Icon { get; }
	bool IsSelected { get; set; }
	bool IsEditable { get; }
}

public interface IStatusItem
{
	Enum Icon { get; }
	Dravidor.Core.StatusReportType StatusIcon { get; }
	string Text { get; }
}

public interface INamed
{
	string DisplayName { get; }
}

/// <summary>
/// Keeping window names in consts puts every user on the same spelling; the strings differ in case
/// and spacing, such as "properties" and "File Tree".
/// </summary>
public static class WindowNames
{
	public const string PropertiesWindowName = "properties";
}

public static class ToolWindowNames
{
	public const string FileTreeWindowName = "File Tree";
}

/// <summary>
/// Handle to one file by DocumentPath. Open returns a Stream for the chosen FileAccessMode, and
/// Exists and IsReadOnly let a caller check first. UseNewPath takes a plain string for the new
/// location, and the handle itself is disposable.
/// </summary>
public interface IFileHandle : IDisposable
{
	DocumentPath Path { get; }
	Stream Open(FileAccessMode mode);
	void UseNewPath(string path);
	DateTime LastWriteTime { get; }
	bool Exists { get; }
	bool IsReadOnly { get; }
}

/// <summary>
/// Used by IModeSwitcher.SetMode; None is 0, the default.
/// </summary>
public enum LockMode
{
	None = 0,
	Shared = 1,
	Exclusive = 2,
}

/// <summary>
/// FindMatches returns the matches as strings. FindMatchesAsync takes an extra query and returns a
/// plain Task, so its Task carries no matches.
/// </summary>
public interface IAsyncSearcher
{
	string[] FindMatches(TestRunContext context);
	Task FindMatchesAsync(TestRunContext context, string query);
}

public interface ISnapshotQueue : IDisposable
{
	DocumentEntry[] DetachPendingSnapshots();
}

public interface IDebuggerSession : IDisposable
{
	/// <summary>
	/// Watches and breakpoints are placed by thread and frameIndex, so the index picks a frame on
	/// that thread.
	/// </summary>
	void AddWatches(DebugThread thread, int frameIndex, DebugValue[] values, WatchExpressionRequest request);
	void SetBreakpoint(DebugThread thread, int frameIndex, IFrameDetails details);
	void RemoveBreakpoint(IResultPayload payload);
	void RemoveWatches(ItemsWithDuration[] items);
	ExpressionValue2 EvaluateWatch(DebugValue value, FrameLocator locator);
	DebugSourceLocation GetSourceLocation(TypeInfo type);
	ExpressionValue2 ResolveVariables(TypeInfo type);
	DebugEventArgs Target { get; }
}

/// <summary>
/// Each value carries a VisibleCommand attribute with its menu text; the attribute is written with
/// its full namespace because Dravidor.ObjectSystem is not imported here.
/// </summary>
public enum TerminalMenuCommand
{
	[Dravidor.ObjectSystem.VisibleCommand("Terminal")]
	Terminal = 0,
	[Dravidor.ObjectSystem.VisibleCommand("Serial Port")]
	SerialPort = 1,
}

public enum OutputKind
{
	None = 0,
}

public interface ITerminalHost
{
	event EventHandler<TerminalEventArgs> HandleTerminalEvent;
	bool SendTerminalInput(byte[] data, InputSource source);
	/// <summary>
	/// TerminalSize is set-only, so the host is told the size but cannot be asked for it.
	/// </summary>
	TerminalDimensions TerminalSize { set; }
	string SearchString { get; set; }
}

public interface IFileTreeIconProvider
{
	Dravidor.IDE.Interfaces.GUI.FileTreeIcons Icon { get; }
}

/// <summary>
/// Base of document presenters and hosts: it links a project document to its dockable view, and
/// CreateWindow's flag chooses whether the new window is activated.
/// </summary>
public interface IDocumentWindowBase : IFocusAware, IDisposable
{
	IProjectDocument Document { get; }
	IDockableDocumentView View { get; }
	void Select(FocusState state);
	IDocumentView CreateWindow(bool activate);
}

public enum ProgressState
{
	Idle = 0,
	Running = 1,
	Done = 2,
}

/// <summary>
/// Save and Restore exchange a PersistentDocumentState. Restore takes it by ref, so the store can
/// read the saved struct and write changes back into the caller's variable.
/// </summary>
public interface IDocumentStateStore
{
	UnderlineProvider Layout { get; }
	ChangeReviewModel Context2 { get; }
	IDocumentReference CreateDocument(DocumentChangedEventArgs args);
	WatchRequestSink MapPosition(SourceCoordinates position);
	void Save(Dravidor.IDE.Framework.ProjectSystem.PersistentDocumentState state);
	void Restore(ref Dravidor.IDE.Framework.ProjectSystem.PersistentDocumentState state);
	/// <summary>Raised when the document has news for its views: a new outline, an edit's result.</summary>
	event ChangeEventHandler<IDocumentStateStore> HintsChanged;
}

public interface IDockableProjectDocument : IDockableDocumentView, IActivatable, IFocusAware, IDisposable
{
	EditorDocument5 Pane { get; }
}

/// <summary>
/// Obtained from IWorkspaceServices.BeginControllingIDE and disposable. Execute and GetStatus both
/// read a DocumentRegistryBase, and GetStatus looks at one entry by index.
/// </summary>
public interface IAISessionController : IDisposable
{
	ObroVex.Session.SavedAISession.PostprocessingResults.IDEControlSummary GetControlSummary(CallContextSnapshot snapshot);
	AnnotationCollection Execute(DocumentRegistryBase registry, ResolveOptions options);
	ExecutionSnapshot GetStatus(DocumentRegistryBase registry, int index);
	void Finish();
	void Apply(ExpressionParser parser, DocumentRegistry registry);
}

public interface IDockableDocumentHost : IDocumentWindowBase, IFocusAware, IDisposable
{
	TextBuffer Metadata { get; }
	IEditorLayout Layout { get; }
}

internal interface IWindowStateProvider
{
	/// <summary>
	/// Bounds is nullable, so a window with no rectangle reports null instead of an empty Rect.
	/// </summary>
	System.Windows.Rect? Bounds { get; }
	Dravidor.DockingFramework.DockLayout.SavedWindowState SaveState();
}

public interface IClickableItem
{
	string Text { get; }
	void HandleClick();
}

public interface IDocumentStatus
{
	bool IsReadOnly { get; }
	bool IsDirty { get; }
	SmartTerminalSuggestion[] GetSymbols(CommandContext context);
}

public interface IToolWindowContent : IToolWindow2, IFocusAware, IDisposable
{
	/// <summary>
	/// isVisible is a nullable bool, so callers may pass true, false or null.
	/// </summary>
	bool ShouldKeepForPerspective(DockPerspective perspective, bool? isVisible);
	bool DisposeOnClose { get; }
}

internal enum DockEdge
{
	None = 0,
	Left = 1,
	Top = 2,
	Right = 3,
}

/// <summary>
/// Base of the update prompts in Dravidor.IDE.Framework.Auxiliary; Dismiss is the one action they
/// all share.
/// </summary>
public interface IUpdatePrompt
{
	void Dismiss();
}

public interface IListInfo
{
	int ItemCount { get; }
	string[] Entries { get; }
}

/// <summary>
/// DefaultTimeoutMs is 1000 ms, or one second, and ExtendedTimeoutMs is 2000 ms, twice that;
/// MinimumValue is int.MinValue, -2147483648.
/// </summary>
public static class TimingConstants
{
	public const int MinimumValue = int.MinValue;
	public const int Zero = 0;
	public const int DefaultTimeoutMs = 1000;
	public const int ExtendedTimeoutMs = 2000;
}

public interface INavigationHistory
{
	bool CanGoBack { get; }
	bool CanGoForward { get; }
	void Reload();
}

/// <summary>
/// Bit flags: Visible | Pinned is 1 + 2 = 3, and None clears both.
/// </summary>
[Flags]
public enum ViewFlags
{
	None = 0,
	Visible = 1,
	Pinned = 2,
}

public interface IFileSystemService
{
	IFileHandle OpenFile(DocumentPath path);
	IItemsProvider2 GetFolder(DocumentPath path);
	void MoveFile(string sourcePath, string targetPath);
	/// <summary>
	/// mode defaults to LayoutMode.Default, so DeleteFile(path) uses that value.
	/// </summary>
	void DeleteFile(string path, LayoutMode mode = LayoutMode.Default);
	string ReadText(string path);
	bool Exists2(string path);
}

public interface IModelProviderInfo
{
	string ProviderName { get; }
	string BaseUrl { get; }
	string DefaultModel { get; }
	ModelConfigurationEntry[] Models { get; }
}

public interface IProjectTree
{
	IBinaryStore Root { get; }
}

public interface IDocumentSource
{
	TaskContext Owner { get; }
	void Write(string text, int position);
	Stream Open(HttpRequest request);
}

/// <summary>
/// Values rise with severity from None (0) to Error (3), so severities can be compared as numbers,
/// for example Warning &lt; Error.
/// </summary>
public enum MessageSeverity2
{
	None = 0,
	Info = 1,
	Warning = 2,
	Error = 3,
}

public interface IRendererFactory : GeometryNotifier, IGeometrySource
{
	IRenderable CreateRenderer(IGeometry geometry, RenderContext context, ValueRange range);
}

public interface IRenderable
{
	void Render(DrawingContext drawingContext);
	TimeSpan Duration { get; }
}

public interface IEditorCommands
{
	void Attach(IServices services);
	/// <summary>
	/// extra defaults to default(StringList), so Insert(text) passes nothing extra.
	/// </summary>
	void Insert(StringList text, StringList extra = default);
	void Undo();
	void Redo();
	void Cut();
	void Paste();
}

public interface IDebugLauncher
{
	IDebugEngine StartDebugSession(DebugLaunchRequest request, DebugSessionStartMode mode);
}

public interface IEditorContainer
{
	IControlHost2 Controls { get; }
	bool Validate();
	IContextMenu Parent { get; }
	ToggleMode Mode { get; }
	event TypedEventHandler<IEditorContainer, MessageEventArgs2> StateChanged;
}

/// <summary>
/// Bit flags: Bold | Underline is 1 + 4 = 5, and all three make 7.
/// </summary>
[Flags]
public enum RenderFlags
{
	None = 0,
	Bold = 1,
	Italic = 2,
	Underline = 4,
}

public interface IToolCallHolder
{
	DravidorDevTools.Tools.CallableTools.ToolCallBase CallObject { get; }
}

public static class CommandNames
{
	public const string GigatraceCommandName = "gigatrace";
	public const string DebugStopCommandName = "debugStop";
}

public interface IEditorMessage
{
	MessageTracker.IMessageBinding Owner { set; }
	string Text { get; }
	SourceRange Range { get; }
	BuildMessageKind Bounds { get; }
	/// <summary>
	/// Index is a nullable int, so a message may have no index.
	/// </summary>
	int? Index { get; }
}

public interface IMessageSink : IDisposable
{
	void Handle(IndexContext context);
	/// <summary>
	/// Closed is typed with the sink itself as sender.
	/// </summary>
	event TypedEventHandler<IMessageSink, EventArgs> Closed;
}

public interface IMessageHandler
{
	void Handle(IOptionHolder holder);
}

public interface ITreeNode
{
	string Label { get; }
	SearchFlags Flags { get; }
	DocumentPath Path { get; }
	ObjectPair Kind { get; }
	IFocusAware Owner { get; }
	/// <summary>
	/// Children are not held as a property; each call asks for them with the IProjectTree it is
	/// given.
	/// </summary>
	ITreeNode[] GetChildren(IProjectTree tree);
}

public interface IFormattingSettingsProvider
{
	Dravidor.Core.BinaryFiles.PortableValueFormattingOptions ValueFormatting { get; }
	FormattingOptions Options { get; }
}

/// <summary>
/// The values are not contiguous: after InvalidArgument 1 and NotFound 2 comes Unknown 15, so a
/// cast such as (ErrorCode)7 yields a value with no name.
/// </summary>
public enum ErrorCode
{
	None = 0,
	InvalidArgument = 1,
	NotFound = 2,
	Unknown = 15,
}

public static class LanguageIds
{
	public const string JavaScript = "javascript";
	public const string Css = "css";
	public const string Html = "html";
}

public enum OutputMode
{
	None = 0,
}

public interface IEditorContext : IEditorLayout
{
	IEditorSelection Settings { get; }
	object Context { get; }
}

public interface ICommandHandler : IDocumentBinding, IDisposable
{
	bool CanExecute();
	void Execute();
}

public interface IChatCommandHandler
{
	QuickActionList QuickActions { get; }
	MessageExtractionJob CreateMessageExtractionJob();
	void OnLinkClicked();
}

public interface IEditableItemHost
{
	Dravidor.IDE.Interfaces.ProjectSystem.IEditablePhysicalItem EditableItem { get; }
}

internal interface IReplaceable
{
	void OnReplacedWith(IReplaceable replacement);
}

public interface IFavoritableMatcher<T>
{
	bool IsFavorite { get; set; }
	DateTime GetTimestamp();
	/// <summary>
	/// IsMatch takes a MatchMode2, whose only named value is Default (0).
	/// </summary>
	bool IsMatch(T item, MatchMode2 mode);
}

internal interface IRunnableOperation : IDisposable
{
	WaitParameters Status { get; }
	bool IsCancelled { get; }
	void HandleError(Exception exception);
	void Report(string message);
	Dravidor.Core.Tasks.IRunningTask Task { get; }
}

public interface IEditingParametersSink : EditingParameterHolder<DravidorDevTools.Editor.Interfaces.EditingParameters>, PreferenceHolder<DravidorDevTools.Editor.Interfaces.EditingParameters>, IDisposable
{
	void ApplyLanguageSettings(Dravidor.IDE.Framework.LanguageSystemSettings.PerLanguageSettings settings);
}

public interface INamedReference : IDocumentReference
{
	string Description { get; }
}

public interface IExtendedProvider : ISearchResult
{
	CodeLocationInfo Items { get; }
}

public interface IDocumentHost3
{
	ErrorReporter2 Settings { get; }
	IPreferencesEngine Cache { get; }
	/// <summary>
	/// newPath defaults to default(DocumentPath), so Rename(path) passes no new path;
	/// GetService&lt;T&gt; looks a service up by type.
	/// </summary>
	void Rename(DocumentPath path, DocumentPath newPath = default);
	T GetService<T>();
}

public interface INodeProvider : IContextMenu
{
	SettingNode.NodeBase[] GetNodes();
}

public interface ISnapshotSource
{
	ExecutionState Snapshot { get; }
}

public interface IToolWindow2 : IFocusAware, IDisposable
{
	string Name { get; }
	object Icon { get; }
	object Control { get; }
	event EventHandler TitleChanged;
	event EventHandler RequestActivation;
	event EventHandler RequestClose;
	void OnFocusStateChanged(FocusState state);
}

/// <summary>
/// Disabled is 0, so a default-initialized value reads as Disabled.
/// </summary>
public enum ToggleMode
{
	Disabled = 0,
	Enabled = 1,
}

public interface IWatchEvaluator : DebugProcess
{
	string Label { get; }
	DebugValue Evaluate(WatchExpressionRequest request, WatchEvaluationOptions options, IResultProvider resultProvider);
	/// <summary>
	/// TryGetValue returns a nullable DebugSourceLocation, so null is its no-result case.
	/// </summary>
	DebugSourceLocation? TryGetValue(TypeInfo type);
}

/// <summary>
/// Values rise from Low (0) to High (2), so priorities can be compared as numbers.
/// </summary>
[SerializableEnum]
public enum PriorityLevel
{
	Low = 0,
	Medium = 1,
	High = 2,
}

/// <summary>
/// The constraint limits T to IDocumentWindowBase types, so CreatePresenter pairs a view with such
/// a window to make a dockable view.
/// </summary>
public interface IPresenterFactory<T> where T : IDocumentWindowBase
{
	IDockableDocumentView CreatePresenter(IDocumentView view, T window);
}

public struct SettingEntry
{
	public string Value;
}

public interface IProjectDocument : DocumentInfo2, IFocusAware, IDisposable
{
	IDocumentProvider OwningProject { get; }
	bool MustRenameOnSave { get; }
	/// <summary>
	/// path defaults to default(DocumentPath), so Save() passes no path.
	/// </summary>
	void Save(DocumentPath path = default);
	IBackgroundCheck PrepareForUpToDateCheckIfNotAlready();
}

public interface IWorkspaceContext
{
	ErrorReporter2 Owner { get; }
	WorkspaceServiceSet Services { get; }
	ProjectOwner Cache { get; }
	IToolWindow2 GetOrCreate<T>(T key, FeatureFlags flags);
	void Flush();
	/// <summary>
	/// Called as Open(path), it passes line and column -1, block null and activate false.
	/// </summary>
	IOpenedDocument Open(DocumentPath path, int line = -1, int column = -1, DisassemblyBlock block = null, bool activate = false);
	ProjectDocument CreateVirtualDocument(DravidorDevTools.Abstractions.VirtualDocumentRequest request);
	WorkspaceSettings Settings { get; }
	ITokenColors Preferences { get; }
	ITraceSession Tree { get; }
}

public interface IBuildMessageRegexHost
{
	string UserFriendlyName { get; }
	DravidorDevTools.RegularExpressions.RegularExpressionSheet BuildMessageRegexes { get; set; }
}

/// <summary>
/// The values run from 0 to 10 with no gaps.
/// </summary>
internal enum WindowAction
{
	None = 0,
	Open = 1,
	Close = 2,
	Minimize = 3,
	Maximize = 4,
	Restore = 5,
	Dock = 6,
	Float = 7,
	Pin = 8,
	Unpin = 9,
	Reset = 10,
}

public interface IModeSwitcher : IDocument, IFocusAware, IDisposable
{
	void SetMode(Executable executable, LockMode mode);
}

public interface IExternalChangeWatcher : IDisposable
{
	event TypedEventHandler<IExternalChangeWatcher, EmptyEventArgs> ChangedExternally;
	IDocumentWindowBase View { get; }
	Stream OpenForReading();
	void ReportDocumentChange(bool force = false);
}

/// <summary>
/// A driver names a chat service, gives its base and key-page URLs and flags, and creates the
/// matching IChatCompletionClient.
/// </summary>
public interface IChatServiceDriver
{
	string ServiceName { get; }
	string DisplayName { get; }
	string BaseUrl { get; }
	string ApiKeyUrl { get; }
	ChatCompletionServiceDriverFlags Flags { get; }
	/// <summary>
	/// The returned client is IDisposable, so the caller that creates it owns it and must dispose
	/// it.
	/// </summary>
	IChatCompletionClient CreateClient(ChatClientContext context, ChatCompletionServiceParameters parameters);
}
