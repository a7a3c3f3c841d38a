// Debugger types that the files name under more than one name: the name on the left is the
// files' other name for the type on the right.
global using PollingTimer = StartableDispatcherTimer;
global using AddressBarBase = LineNumberMarginBase;
global using LayoutPassCompletedArgs = ILayoutPassResult;
global using RenderedLine = ILineSegment;
global using IBarLayout = ILayoutPassListener;
global using RegisterSetList = DravidorDevTools.Debugging.RegisterSetServices;
global using WatchCreationMode = DravidorDevTools.Debugging.WatchEvaluationFlags;
global using DebugValueChangedEventArgs = NodeChangedEventArgs;
// The portable debugger windows' names for the IDE's services, as the workbench hands them over
// (ToolWindowManager: `new X.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), ...)`):
// the IDE context, the command node of the window, the live watch settings, the graph sheets.
global using IDebugToolWindowHost = IWorkspaceContext;
global using IPortableWorkbenchHost = IWorkspaceContext;
global using IServiceLocator = IWorkspaceContext;
global using ToolWindowParticipant = SystematicScope;
global using IObjectWithMutableMetadata = SystematicScope;
global using OperationIdentifier = SystematicScope;
global using QuickWatchContext = LiveWatchExpression;
global using LiveExecutionScheduler = RecordManager;
global using PortableGUIToolkit = AppHost;
global using FrameActivationFlags = DravidorDevTools.Debugging.FrameActivationKind;
global using TraceEventIcon = DravidorDevTools.FileFormats.TraceFiles.TraceEventIcon;
