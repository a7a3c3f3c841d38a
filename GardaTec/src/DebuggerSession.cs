using System;
using DravidorDevTools.Debugging;
using Dravidor.IDE.Framework.Debugging;

/// <summary>
/// The debugger as the memory, disassembly and tracepoint views use it. The Get*, Add* and
/// Remove* methods are those views' call forms for the session's own members.
/// </summary>
public interface DebuggerSession
{
	IMemoryReader RegisterProvider { get; }
	DebuggerUI Navigator { get; }
	DebuggerService[] Frames { get; }
	IDebugSessionHandle CurrentTarget { get; }
	event EventHandler<DisassemblyStateArgs> ExecutionStateChanged;
	/// <summary>Raised when a session starts, stops or changes its target.</summary>
	event EventHandler<DebugLifecycleEventArgs> StateChanged;
	/// <summary>The background work of the debugger (loading values, running to a location).</summary>
	BackgroundTasks Scheduler { get; }
	/// <summary>The threads of the current stop, or null.</summary>
	JointStopInfoModel GetStopModel();
	/// <summary>What the debugger loads for the threads at each stop.</summary>
	StepFlags GetThreadsRequestedFields();
	void SetThreadsRequestedFields(StepFlags flags);
	/// <summary>The selected frame of the selected thread of the current stop; null while the program runs.</summary>
	DebugFrame GetActiveFrame();
	/// <summary>The current thread of the current stop, as the call stack window shows it; null while no session is stopped.</summary>
	DebugThread2 GetCurrentThread();
	/// <summary>The register sets of the current target (which optional sets are shown).</summary>
	RegisterSetServices GetCurrentRegisterSets();
	/// <summary>Writes a register of the current frame; the result tells whether the engine accepted the value.</summary>
	IDeferredResult<bool> TrySetMemoryRangeValue(RegisterRef? register, string value);
	/// <summary>Finds the address an expression (a number, a symbol, an expression) stands for; null without a session.</summary>
	IDeferredResult<AddressInfo> ResolveAddress(AddressExpression address);
	/// <summary>Marks a source location with a note (what points there), as the editor shows it.</summary>
	void SetSourceLocation(DebuggerSourceLocation location, AnnotationContent note);

	IMemoryReader GetReader() => RegisterProvider;
	DebuggerUI GetDebuggerGUI() => Navigator;
	DebuggerService[] GetServices() => Frames;
	IDebugSessionHandle GetActiveTarget() => CurrentTarget;
	void AddStateHandler(EventHandler<DisassemblyStateArgs> handler) => ExecutionStateChanged += handler;
	void RemoveStateHandler(EventHandler<DisassemblyStateArgs> handler) => ExecutionStateChanged -= handler;
	event EventHandler<DebugLifecycleEventArgs> DebugLifecycleEvent
	{
		add => StateChanged += value;
		remove => StateChanged -= value;
	}
	BackgroundTasks ContinueJob => Scheduler;
	DebuggerService[] DebugEngines => Frames;
	DebuggerUI GUIContext => Navigator;

	/// <summary>The debugger's state for the current stop (the session itself).</summary>
	DebuggerSession GetDebugContext() => this;
	void AddDebugContextEventHandler(EventHandler<DisassemblyStateArgs> handler) => ExecutionStateChanged += handler;
	void RemoveDebugContextEventHandler(EventHandler<DisassemblyStateArgs> handler) => ExecutionStateChanged -= handler;
	/// <summary>The views of the stop (the call stack window among them).</summary>
	DebuggerUI GetStackTrace() => Navigator;
	/// <summary>The debugger's window commands (what a detail popup's buttons run).</summary>
	DebuggerUI Window() => Navigator;
}

/// <summary>
/// Starts, stops and steers a debug session.
/// </summary>
public interface IDebugSessionController
{
	bool IsActive { get; }
	void StopSession(Action onStopped = null);
	void RestartSession();
	void BreakNow();
	void ResumeSession(DebugResumeKind kind, bool? atDebugBreak = null);
}

/// <summary>
/// A model of a page shown in place of source code while the debugger is stopped; its buttons
/// run session commands and debugger window commands through it.
/// </summary>
public interface ICommandTarget
{
	void ExecuteAction(SessionCommand command);
	void ForwardMessage(DebuggerGuiCommand command);

	/// <summary>Whether the page may be replaced by the source location page when the program stops (or resumes).</summary>
	bool CanExecute(bool isDefault, bool isTerminating);

	void RunSessionCommand(SessionCommand command) => ExecuteAction(command);
	void RunDebuggerGuiCommand(DebuggerGuiCommand command) => ForwardMessage(command);
	bool ShouldLocationPresenterBeReplaced(bool isCurrent, bool isActive) => CanExecute(isCurrent, isActive);
}
