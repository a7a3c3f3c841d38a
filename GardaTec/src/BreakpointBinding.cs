using System;
using DravidorDevTools.Debugging;

/// <summary>
/// A breakpoint as its users hold it: the IDE's breakpoint list, the AI assistant's breakpoint
/// tools, the stop reason of a process. SetEnabled, Release, Deinit and AddListener are the call
/// forms that these users have for the breakpoint's own members.
/// </summary>
public interface BreakpointBinding
{
	bool IsEnabled { get; set; }
	IBreakpointListener Listener { get; set; }
	ObservableBreakpointState ObservableState { get; }
	DebuggerSourceLocation SourceLocation { get; }
	/// <summary>Removes the breakpoint from the list and from the debugged program.</summary>
	void Delete();
	/// <summary>The user's settings of the breakpoint (enabled, condition, recording).</summary>
	BasicBreakpointConfiguration EffectiveConfiguration { get; }
	void SetCondition(BasicBreakpointConfiguration.BreakpointCondition condition);
	/// <summary>The places the debugger bound the breakpoint to (null before it bound it).</summary>
	DebuggerBreakpointLocation[] KnownLocations { get; }
	/// <summary>How a breakpoint that is not on a source line is listed (a symbol, an address, a watched expression); null for a source breakpoint.</summary>
	string CustomLocation { get; }
	/// <summary>How often the program stopped at the breakpoint, as text; null when it never did.</summary>
	string HitCountDescription { get; }
	/// <summary>Whether the breakpoint is bound in the program being debugged now.</summary>
	bool IsInCurrentProcess { get; }
	/// <summary>Who created the breakpoint (an AI debug session's binding), told of its hits; null for the user's breakpoints.</summary>
	IBreakpointSink Scope { get; }

	DebuggerSourceLocation Location => SourceLocation;
	/// <summary>What the breakpoint records when hit instead of stopping; null when it only stops.</summary>
	BasicBreakpointConfiguration.RecordingJob GetRecordingJob() => EffectiveConfiguration.Recording;

	void SetEnabled(bool enabled) => IsEnabled = enabled;
	void Release() => Delete();
	void Deinit() => Delete();
	void AddListener(IBreakpointListener listener) => Listener = listener;
}

/// <summary>
/// A stop of the target at a breakpoint (DebugProcess.GetLastStopEvent): the breakpoint and the
/// sink it was created for.
/// </summary>
public class BreakpointStopEvent
{
	public BreakpointStopEvent(BreakpointBinding breakpoint) => Breakpoint = breakpoint;

	public BreakpointBinding Breakpoint { get; }

	public IBreakpointSink GetSink() => Breakpoint?.Scope;
}

/// <summary>
/// Is told when a breakpoint's state or bound locations change.
/// </summary>
public interface IBreakpointListener
{
	void InvalidateState(RefreshFlags flags);
}

/// <summary>
/// The IDE-side object that owns a breakpoint the debug engine created; the engine hands it back
/// with the breakpoint (IBreakpointObject.GetOwner) when it reports changes.
/// </summary>
public interface IBreakpointOwner
{
}

/// <summary>
/// Describes a breakpoint for the views that list breakpoints.
/// </summary>
public interface IBreakpointInfo
{
	string Description { get; }
	string ConditionText { get; }
}

/// <summary>
/// One place where the debug engine bound a breakpoint: its address and source line, whether it
/// is enabled there, and the error when binding failed.
/// </summary>
public interface IExpressionFilter
{
	AddressInfo GetLocation();
	bool IsEnabled();
	string GetError();
}

/// <summary>
/// The debug engine's handle of a breakpoint.
/// </summary>
public interface IBreakpointObject
{
	IBreakpointOwner GetOwner();
	object GetHandle();
	IExpressionFilter[] GetBindings();
}

/// <summary>
/// A bound location as the breakpoint's state keeps it. Two bound locations are equal when they
/// are at the same address with the same enabled state and error, so a rebind that changed
/// nothing is recognized.
/// </summary>
public readonly struct BoundLocation : IEquatable<BoundLocation>
{
	public BoundLocation(IExpressionFilter location)
	{
		Location = location;
		Address = location?.GetLocation()?.Address;
		IsEnabled = location?.IsEnabled() ?? false;
		Error = location?.GetError();
	}

	public IExpressionFilter Location { get; }
	public ulong? Address { get; }
	public bool IsEnabled { get; }
	public string Error { get; }

	public bool Equals(BoundLocation other) => Address == other.Address && IsEnabled == other.IsEnabled && Error == other.Error;
	public override bool Equals(object obj) => obj is BoundLocation other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(Address, IsEnabled, Error);
}

/// <summary>
/// A condition that must hold before a debug session starts or resumes.
/// </summary>
public interface ICondition
{
	/// <summary>Brings the condition about; false when it could not be.</summary>
	bool Apply();

	bool IsSatisfied() => Apply();
}

/// <summary>A breakpoint that names the timeline entry of a stop at it itself (instead of the stopped frame).</summary>
public interface BreakpointTracker
{
	Dravidor.Core.Tools.TraceEventInfo? GetStopEventInfo();
}
