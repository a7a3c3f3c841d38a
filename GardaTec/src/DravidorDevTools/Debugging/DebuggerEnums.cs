using System;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// How the debugged program is resumed. Reset restarts it from the beginning.
	/// </summary>
	public enum ResumeMode2
	{
		Continue,
		StepInto,
		StepOver,
		StepOut,
		StepIntoInstruction,
		StepOverInstruction,
		Reset,
	}

	public enum StopKind
	{
		Break,
		Terminate,
	}

	public enum LocalsRecordModeEnum
	{
		TopLevelFrameOnly,
		StoppingThreadOnly,
		AllThreads,
	}

	public enum StackFrameRecordModeEnum
	{
		OnlyMainThread,
		AllThreads,
	}

	public enum InternalExpandRequestReason
	{
		InitialState,
		ExpandedByUser,
	}

	[Flags]
	public enum ResolutionFlags
	{
		None = 0,
		Immediate = 1,
	}

	[Flags]
	public enum WatchEvaluationFlags
	{
		None = 0,
		AllowWithoutSession = 1,
		RequireFrame = 2,
		/// <summary>The watch is evaluated in the background, for a graph or a live view, and is not shown in a watch window.</summary>
		Background = 4,
	}

	/// <summary>
	/// What a breakpoint's listeners must refresh: its state, or the locations it is bound to
	/// (LocationChanged is the name the breakpoint views use for Bindings).
	/// </summary>
	/// <summary>
	/// The columns that the tracepoint list sorts by.
	/// </summary>
	public enum CommonColumnSortKey
	{
		Name,
		Location,
		Address,
		Number,
		Expression,
		EventCount,
	}

	[Flags]
	public enum CallStackNotificationFlags
	{
		None = 0,
		Frames = 1,
	}

	[Flags]
	public enum RefreshFlags
	{
		None = 0,
		State = 1,
		Bindings = 2,
		LocationChanged = Bindings,
	}
}
