using System.Collections.Generic;
/// <summary>
/// Where a frame keeps its data on the target's stack.
/// </summary>
public class FrameStorageInfo
{
	public FrameStorageInfo(ulong? stackPointer, ulong? frameBase)
	{
		StackPointer = stackPointer;
		FrameBase = frameBase;
	}

	public ulong? StackPointer { get; }
	public ulong? FrameBase { get; }
}

/// <summary>
/// The parts of a stack frame that the debug engine resolves on request (FrameFlags): for now,
/// where the frame lives on the stack.
/// </summary>
public interface IFrameVariables
{
	FrameStorageInfo Location { get; }

	/// <summary>
	/// Combines what was resolved before with what a later request resolved; the later parts win
	/// where both have them.
	/// </summary>
	static IFrameVariables Merge(IFrameVariables loaded, IFrameVariables added)
	{
		if (loaded == null)
			return added;
		if (added == null)
			return loaded;
		return new MergedFrameVariables(added.Location ?? loaded.Location);
	}

	private class MergedFrameVariables : IFrameVariables
	{
		public MergedFrameVariables(FrameStorageInfo location)
		{
			Location = location;
		}

		public FrameStorageInfo Location { get; }
	}
}

/// <summary>
/// The registers and other details of one frame, as the debug engine read them. Register
/// analyzers (IRegisterAnalyzer) turn them into a readable snapshot.
/// </summary>
public interface IFrameDetails
{
	/// <summary>The register groups of the frame.</summary>
	IEnumerable<RegisterGroupData> RegisterSets { get; }
	/// <summary>The stack memory the frame takes, or null when the engine did not report it.</summary>
	StackExtent Extent { get; }
}

/// <summary>
/// The stack memory of a frame: from Start up to End; Size is their distance in bytes.
/// </summary>
public class StackExtent
{
	public StackExtent(ulong? start, ulong? end)
	{
		Start = start;
		End = end;
	}

	public ulong? Start { get; }
	public ulong? End { get; }
	public int? Size => Start.HasValue && End.HasValue ? (int)(End.Value > Start.Value ? End.Value - Start.Value : Start.Value - End.Value) : null;
}
