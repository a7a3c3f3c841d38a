using System;
using Dravidor.Core.Tasks;

/// <summary>
/// A stopped debugged process as the debugger windows see it: why it stopped, its threads and
/// the current thread's stack, the task that loads them, and its symbols.
/// </summary>
public interface DebugProcess
{
	/// <summary>Why and where the process stopped.</summary>
	IControlStatus ModuleInfo { get; }
	/// <summary>The breakpoint the process stopped at, or null.</summary>
	BreakpointBinding Breakpoint { get; }
	IExpressionFilter ExpressionFilter { get; }
	/// <summary>The stack of the current thread.</summary>
	DebugThread Frames { get; }
	IThreadList Threads { get; }
	/// <summary>The task that is loading data from the process, or null.</summary>
	IRunningTask RunningTask { get; }
	IMemoryReader Symbols { get; }
	/// <summary>Raised when the running task or the loaded data changed.</summary>
	event EventHandler Changed;
	/// <summary>Tells the process which value the watch windows follow, or null for none.</summary>
	void Halt(DebugValue value);
	/// <summary>Tells the process the version of the debugger state, so that results of an older version can be told apart.</summary>
	void SetOperationId(int id);

	/// <summary>The target's timestamp of the stop, when the process reports one (a recorded event does); else null.</summary>
	ulong? TargetTimestamp => null;

	// The call forms that the session classes use for the members above.
	/// <summary>Why the process last stopped: a stop at its breakpoint, or null.</summary>
	BreakpointStopEvent GetLastStopEvent() => Breakpoint == null ? null : new BreakpointStopEvent(Breakpoint);
	DebugThread GetCurrentThread() => Frames;
	IThreadList GetThreadList() => Threads;
	BreakpointBinding GetStopBreakpoint() => Breakpoint;
	IExpressionFilter GetResolvedLocation() => ExpressionFilter;
}

/// <summary>The stack of one thread, loaded frame by frame.</summary>
public interface DebugThread
{
	IStackFrame[] StackFrames { get; }
	IThreadRegisters Registers { get; }
	IResolutionResult Resolution { get; }
	/// <summary>Counts the reloads of the stack.</summary>
	int Revision { get; }
	StatusReport Status { get; }
	event EventHandler<ChildrenEventArgs<IStackFrame>> FramesChanged;
	event EventHandler StatusChanged;
	/// <summary>Asks for the frames to be loaded again.</summary>
	void RequestRefresh();
	/// <summary>Sets what is loaded for each frame, by frame index.</summary>
	void SetFrameFlags(FrameFlags[] flags);
}

/// <summary>One frame of a thread's stack.</summary>
public interface IStackFrame
{
	FrameInfo Source { get; }
	/// <summary>The frame's variables, once resolved.</summary>
	IFrameVariables ResolvedFrame { get; }
	/// <summary>The size of the stack up to this frame, once known.</summary>
	int? StackOffset { get; }
	IFrameDetails Details { get; }
	event EventHandler<FrameChangedArgs> Changed;
}
