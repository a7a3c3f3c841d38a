using System;
using System.Linq;

/// <summary>
/// What the AI assistant is told about the stopped program: the events recorded since the last
/// time it asked, and the state of the threads now.
/// </summary>
public class ExecutionSnapshot
{
	readonly IThreadView[] _Events;
	readonly DebugInfo.DebugMethodInfo _Info;

	public ExecutionSnapshot(IThreadView[] events, DebugInfo.DebugMethodInfo info)
	{
		_Events = events ?? Array.Empty<IThreadView>();
		_Info = info ?? new DebugInfo.DebugMethodInfo();
	}

	public IThreadView[] GetThreads() => _Events;
	public DebugInfo.DebugMethodInfo GetCurrentThread() => _Info;
	public DebugInfo.DebugMethodInfo GetDebugInfo() => _Info;

	/// <summary>
	/// The index of the first event that this snapshot does not hold; the next snapshot is asked
	/// for the events from there. 0 when it holds no event.
	/// </summary>
	public int GetGeneration() => _Events.Length == 0 ? 0 : _Events.Max(e => e.Index) + 1;

	/// <summary>
	/// A hash of the current stacks, so an unchanged stack is not sent again.
	/// </summary>
	public int ComputeContentHash() => _Info.ComputeContentHash();
}
