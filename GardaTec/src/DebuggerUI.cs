using System;
using DravidorDevTools.Debugging;

/// <summary>
/// What the debugger asks of the main window: show a tool window, source, disassembly or
/// memory, add a watch or a graph. The short forms below the members are the call forms that
/// the debugger's views use for the same requests.
/// </summary>
public interface DebuggerUI
{
	void ExecuteCommand(DebuggerGuiCommand command);
	void ShowDisassembly(AddressExpression address, bool activate);
	void ShowMemory(ulong address, long size, string expression);
	void CreateDataBreakpoint(ulong address, int size);
	IOpenedDocument GoToSource(DebuggerSourceLocation location, DisassemblyBlock block = null, bool noActivate = false);
	void AddToWatch(WatchExpressionRequest request, string engineId, WatchRequestSink sink);
	void PlotExpression(WatchExpressionRequest request, string engineId);
	/// <summary>Shows where the given process stopped.</summary>
	void OnTargetStopped(DebugProcess process);
	/// <summary>Keeps the main window in front until the returned object is disposed.</summary>
	IDisposable BringToForeground();

	void ShowToolWindow(DebuggerGuiCommand command) => ExecuteCommand(command);
	/// <summary>Shows the view the command names (the call stack) for the current thread.</summary>
	void ActivateThread(DebuggerGuiCommand command) => ExecuteCommand(command);
	void RunCommand(DebuggerGuiCommand command) => ExecuteCommand(command);
	IOpenedDocument GetDocumentEditor(DebuggerSourceLocation location, DisassemblyBlock block, bool noActivate) => GoToSource(location, block, noActivate);
	void AddWatch(WatchExpressionRequest request, string engineId, WatchRequestSink sink) => AddToWatch(request, engineId, sink);
	void AddToGraph(WatchExpressionRequest request, string engineId) => PlotExpression(request, engineId);
	void ShowTarget(DebugProcess process) => OnTargetStopped(process);
	IDisposable AcquireLock() => BringToForeground();

	/// <summary>Runs the button of an expression's detail popup (show the string, open the memory, add to the graph window).</summary>
	void OpenDetail(DetailWrapperBase detail);
	void ExecuteCommandSync(ExpressionDetailWrapper command) => OpenDetail(command);
}

/// <summary>
/// A service that a debug engine offers for the current stop (its globals, its register sets,
/// its session log...). The IDE finds what a service can do by the interfaces it implements.
/// </summary>
public interface DebuggerService
{
}

/// <summary>
/// The service of a session run by GDB: its log of the GDB/MI exchange, and the mapping of the
/// source paths GDB reports to files on this machine.
/// </summary>
public interface IGdbSessionService : DebuggerService
{
	/// <summary>Shows the session's GDB log.</summary>
	void ShowSessionLog();

	/// <summary>Lets the user edit how the paths GDB reports map to local files.</summary>
	void ConfigurePathMappings();
}

/// <summary>
/// An entry that the timeline shows after the recorded events, such as the current location of
/// a live session.
/// </summary>
public interface IPresenterHost
{
}

/// <summary>
/// Supplies the entry shown after the recorded events and tells when it changes. The Trailing*
/// forms are the timeline's call forms for the same node and event.
/// </summary>
public interface PseudoEventProvider
{
	IPresenterHost CurrentNode { get; }
	event EventHandler NodeChanged;

	IPresenterHost GetTrailingPseudoEvent() => CurrentNode;
	void AddTrailingEventHandler(EventHandler handler) => NodeChanged += handler;
	void RemoveTrailingEventHandler(EventHandler handler) => NodeChanged -= handler;
}
