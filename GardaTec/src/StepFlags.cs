using System;

/// <summary>
/// What the debugger loads or does when the target stops or steps. The values are combined, so
/// each one is a separate bit.
/// </summary>
[Flags]
public enum StepFlags
{
	None = 0,
	Debug = 0x1,
	Threads = 0x2,
	/// <summary>0x80, so that the AI debug handler's ThreadFrames | StackFrames (640) asks for the frames of every thread and of the stop.</summary>
	ThreadFrames = 0x80,
	ThreadRegisters = 0x8,
	ThreadResolution = 0x10,
	StackFrames = 0x200,
	FrameDetails = 0x40,
	/// <summary>The threads window's name for the frames of every thread: the same flag as ThreadFrames.</summary>
	Frames = ThreadFrames,
	Location = 0x100,
	/// <summary>The call stack window's name for the frames of the stop: the same flag as StackFrames.</summary>
	FrameNames = StackFrames,
	FunctionArguments = 0x400,
	InlineFrames = 0x800,
	FullUnwind = 0x1000,
	/// <summary>The call stack window's name for unwinding past main: the same flag as FullUnwind.</summary>
	KeepDeepFrames = FullUnwind,
	HighlightInactiveFrames = 0x4000,
	ReloadAll = 0x8000,
	ReloadCurrentThread = 0x10000,
	ContinueOverHardwareBreakpoints = 0x20000,
}

/// <summary>
/// The parts of a stack frame that are loaded on demand.
/// </summary>
[Flags]
public enum FrameFlags
{
	None = 0,
	Frame = 0x1,
	StackOffset = 0x2,
	Details = 0x4,
	FrameStorage = 0x8,
	LiveRanges = 0x10,
	/// <summary>The registers window's name for the frame's details (its registers): the same flag as Details.</summary>
	LoadCPURegisters = Details,
}

/// <summary>
/// The state of a node in an expression tree. Error is 2, the value that readers of recorded
/// sessions use for an expression that cannot be evaluated.
/// </summary>
[Flags]
public enum NodeFlag
{
	None = 0,
	Available = 0x1,
	Error = 0x2,
	AddressOnly = 0x4,
	ReadAddress = 0x8,
	InitializedInMemory = 0x10,
	Evaluating = 0x20,
	Awaiting = 0x40,
	Outdated = 0x80,
	Removed = 0x100,
	ToplevelMarker = 0x200,
}

/// <summary>
/// The commands that the fallback documents (missing source, disassembly, exception without
/// context) offer while the debugger is stopped. The second names are the ones some pages use for
/// the same commands.
/// </summary>
public enum SessionCommand
{
	Continue,
	Stop,
	GoToCaller,
	ShowDisassembly,
	ViewSessionLog,
	ContinueDebugging = Continue,
	StopDebugging = Stop,
	ViewCallerFrame = GoToCaller,
	ViewDisassembly = ShowDisassembly,
	ViewFullDebugSessionSummary = ViewSessionLog,
}

/// <summary>
/// Requests that debugger views forward to the main window: showing a tool window or changing
/// what one of them shows.
/// </summary>
public enum DebuggerGuiCommand
{
	ShowCallStack,
	ShowThreads,
	ShowLocals,
	ShowAutoWatch,
	ShowExpressionSettings,
	Threads,
	LocalsFilter,
	AutosFilter,
	ExpressionSettings,
}

public enum UnmappedSourceCommand
{
	LocateFile,
	LocateManually,
	ConfigureMappings,
	ConfigurePathMappings,
	ShowDisassembly,
}

public enum SegmentKind
{
	Range,
	Ascending,
	Descending,
}

/// <summary>
/// Who selected trace events: the views of the recorded events tell their own selections from
/// those made elsewhere by it.
/// </summary>
public enum TraceSession
{
	Default,
	Initial,
	External,
	SelectedEvents,
	FilteredEvents,
	CurrentScope,
	StepEvent,
	TymelineHist,
}
