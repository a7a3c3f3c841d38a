namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// How a source line relates to the execution of the debugged program: the margin, the line
	/// highlight and the thread and timeline views pick their glyph and colour from it.
	/// </summary>
	public enum ObservableLineExecutionState
	{
		None,
		Default,
		Normal,
		ActiveLine,
		ReplayedLine,
		TemporaryStopLine,
		ParentFrame,
		StackFrame,
		CurrentStatement,
		HistoricalStatement,
		ReplayedStatement,
		SelectedFrame,
		InactiveFrame,
		OtherThreadFrame,
		OtherThreadStatement,
		HasCurrentExecutionPoint,
		HasInactiveExecutionPoint,
		HasCallerPoint,
		HasInactiveCallerPoint,
		CurrentIPPointer,
		CallIPPointer,
		RedirectedInstructionPointer,
		CalledInstructionPointer,
		CurrentPhysical,
		Drill,
	}

	/// <summary>
	/// The breakpoint glyph of a line. Trace and Untrace are the enabled and disabled states of a
	/// breakpoint that records data instead of stopping.
	/// </summary>
	public enum ObservableBreakpointState
	{
		None,
		Enabled,
		Disabled,
		Trace,
		Untrace,
		Pending,
		Error,
		Hit,
	}

	public enum ObservableTracepointState
	{
		None,
		Enabled,
		Disabled,
		INeitherKnowNorCareIfTheTracepointHasbeenCompiled,
	}
}
