// Types that the files name under more than one name: the name on the left is the files' other
// name for the type on the right.
global using DebugSessionGlobalConditions = DravidorDevTools.Debugging.DebugSessionState;
global using ErrorReporter2 = AppHost;
global using UiDispatcher = Dravidor.GUI.Portable.Abstractions.ActionScheduler;
global using DispatchPriority = DispatcherPriorityValue;
global using DialogCloseArgs = CloseArgs;
global using StatusReport = Dravidor.Core.Tools.StatusReport;
global using ICommandArgs = Dravidor.ObjectSystem.ICommandArgs;
global using EditorLineContext = IEditorLineContext;
global using IEditorBar = IEditorAdornment;
