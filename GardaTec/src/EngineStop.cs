using System;
using DravidorDevTools.Debugging;

/// <summary>
/// Why the debug engine stopped the program, as it reports it. The control status describes the
/// stop (a breakpoint that could not be resolved, an exception) for the views.
/// </summary>
public abstract class StopReason
{
	readonly IControlStatus _Status;

	protected StopReason(IControlStatus status) => _Status = status;

	public IControlStatus GetControlStatus() => _Status;

	/// <summary>Stopped for a reason the engine does not describe further (a pause, a step).</summary>
	public class Plain : StopReason
	{
		public Plain(IControlStatus status) : base(status)
		{
		}
	}

	/// <summary>Stopped at a breakpoint: the engine's breakpoint object, and the location filter it was bound with.</summary>
	public class ExtendedFrame : StopReason
	{
		readonly IBreakpointObject _Breakpoint;
		readonly IExpressionFilter _Filter;

		public ExtendedFrame(IControlStatus status, IBreakpointObject breakpoint, IExpressionFilter filter) : base(status)
		{
			_Breakpoint = breakpoint;
			_Filter = filter;
		}

		public IBreakpointObject GetBreakpoint() => _Breakpoint;
		public IExpressionFilter GetExpressionFilter() => _Filter;
	}
}

/// <summary>
/// How far the engine unwinds the stack.
/// </summary>
public enum UnwindMode
{
	/// <summary>As far as the engine unwinds by default.</summary>
	Default,
	/// <summary>Through every frame it can find, also past frames without debug information.</summary>
	Full,
}

/// <summary>
/// What a stack enumeration asks for: how far to unwind, and whether inlined functions get their
/// own frames.
/// </summary>
public readonly struct FrameRequest
{
	public FrameRequest(UnwindMode mode, bool inlineFrames)
	{
		Mode = mode;
		InlineFrames = inlineFrames;
	}

	public UnwindMode Mode { get; }
	public bool InlineFrames { get; }
}

/// <summary>
/// Reads the frames of a thread's stack in batches, from the innermost out.
/// </summary>
public interface IFrameEnumerator : IDisposable
{
	bool IsFinished();
	/// <summary>Up to <paramref name="count"/> more frames; empty at the end.</summary>
	FrameInfo[] Next(int count);
}

/// <summary>
/// How the engine formats an evaluated value.
/// </summary>
public enum ValueFormattingMode
{
	/// <summary>As the user's settings say.</summary>
	Default,
	/// <summary>Numbers in hexadecimal.</summary>
	Hexadecimal,
	/// <summary>Numbers in decimal.</summary>
	Decimal,
}

/// <summary>
/// The control status of a stop at the start of a session, at a breakpoint the engine placed
/// itself before the user's breakpoints were resolved (the entry point of a "step into program"
/// start): the start conditions are checked there.
/// </summary>
public class UnresolvedBreakpoint : IControlStatus
{
	public Enum Icon => null;
	public string Summary => "Stopped at the start of the program";
}
