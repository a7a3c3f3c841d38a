using System.Linq;

/// <summary>
/// A frame of a stopped program by position: the index of its thread in the thread list and its
/// index in that thread's stack (0 is the innermost frame).
/// </summary>
public readonly struct FrameLocator : System.IEquatable<FrameLocator>
{
	public FrameLocator(int threadIndex, int frameIndex)
	{
		ThreadIndex = threadIndex;
		FrameIndex = frameIndex;
	}

	public int ThreadIndex { get; }
	public int FrameIndex { get; }

	public int GetIndex() => FrameIndex;

	public bool Equals(FrameLocator other) => ThreadIndex == other.ThreadIndex && FrameIndex == other.FrameIndex;
	public override bool Equals(object obj) => obj is FrameLocator other && Equals(other);
	public override int GetHashCode() => ThreadIndex * 397 ^ FrameIndex;
}

/// <summary>
/// Where a recorded expression came from: the frame it was evaluated in, the name of the
/// expression at the root, and the member names that lead from the root to it.
/// </summary>
public struct ExpressionPath
{
	public FrameLocator Locator;
	public string RootName;
	public string[] Members;

	public bool IsValid => RootName != null;

	/// <summary>
	/// The path as an expression, such as "a.b.c".
	/// </summary>
	public override string ToString() => RootName == null ? null : string.Join(".", new[] { RootName }.Concat(Members ?? System.Array.Empty<string>()));
}
