using System;

/// <summary>What changed in a list of frames, children or values that is loaded in parts.</summary>
[Flags]
public enum FrameChangeKind
{
	None = 0,
	/// <summary>Items were added at a given index.</summary>
	Added = 1,
	/// <summary>Items were added at the end.</summary>
	Appended = 2,
	/// <summary>The list is loaded completely.</summary>
	Completed = 4,
	/// <summary>The register values of the frame changed.</summary>
	Registers = 8,
}

namespace DravidorDevTools.Debugging
{
	/// <summary>The icons of the items that load previews of debugged code (the status of a lookup of source locations).</summary>
	public enum DebugExpressionPreviewIcon
	{
		Script,
	}

	/// <summary>How a debug session starts the program.</summary>
	public enum DebugSessionStartMode
	{
		None,
		Regular,
		Attach,
		StepIntoProgram,
		StepIntoEntryPoint,
	}

	/// <summary>What a refresh of a thread's stack reloads.</summary>
	[Flags]
	public enum StackRefreshKind
	{
		None = 0,
		ThreadInfo = 1,
		FrameCount = 2,
		Frames = 4,
	}

	/// <summary>What is loaded with the frames of a stack.</summary>
	[Flags]
	public enum StackFrameFlags
	{
		None = 0,
		IncludeArguments = 1,
	}
}
