/// <summary>
/// The stack frame found for a request (a type of a recorded event), and what to tell the user
/// about it (null when nothing).
/// </summary>
public class FrameLookupResult
{
	public FrameLocator Frame;
	public string Description;
}

/// <summary>
/// The frames of a thread's stack as they were when the thread stopped.
/// </summary>
public class ThreadSnapshot
{
	readonly DebugFrame[] _Frames;

	public ThreadSnapshot(DebugFrame[] frames)
	{
		_Frames = frames ?? new DebugFrame[0];
	}

	public DebugFrame[] GetFrames() => _Frames;
}
