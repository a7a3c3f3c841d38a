using System;

public abstract partial class DebugLifecycleEventArgs
{
	/// <summary>
	/// A debug session has started.
	/// </summary>
	public sealed class DebugStartedEvent : DebugLifecycleEventArgs
	{
	}

	/// <summary>
	/// The debugged program stopped; Service is the debug engine's target for this stop, or null.
	/// </summary>
	public sealed class DebugStoppedEvent : DebugLifecycleEventArgs
	{
		public readonly DebuggerService Service;

		public DebugStoppedEvent(DebuggerService service) => Service = service;
	}

	/// <summary>
	/// The debug engine reported an error that no stop carries.
	/// </summary>
	public sealed class ErrorOccurred : DebugLifecycleEventArgs
	{
		public readonly Exception Error;

		public ErrorOccurred(Exception error) => Error = error;
	}

	/// <summary>
	/// The views' debug target was replaced by another (a recording being replayed), or given
	/// back.
	/// </summary>
	public sealed class TargetAttached : DebugLifecycleEventArgs
	{
	}

	public sealed class TargetDetached : DebugLifecycleEventArgs
	{
	}

	/// <summary>
	/// Data shown for the stopped program changed without the program running.
	/// </summary>
	public sealed class DataChanged : DebugLifecycleEventArgs
	{
	}

	/// <summary>
	/// The context of the stop (threads, frames) was read again.
	/// </summary>
	public sealed class ContextRefreshed : DebugLifecycleEventArgs
	{
	}
}

public abstract partial class DisassemblyStateArgs
{
	/// <summary>
	/// The target stopped; the windows that follow execution show the new location.
	/// </summary>
	public class Stopped : DisassemblyStateArgs
	{
	}

	/// <summary>
	/// The debug session ended.
	/// </summary>
	public class SessionStopped : DisassemblyStateArgs
	{
	}

	/// <summary>
	/// Watches must be evaluated again; with Invalidate, the values read before are stale.
	/// </summary>
	public class RefreshRequested : DisassemblyStateArgs
	{
		public readonly bool Invalidate;

		public RefreshRequested(bool invalidate) => Invalidate = invalidate;
	}

	/// <summary>
	/// Another session became the current one, so everything read before is stale.
	/// </summary>
	public class SessionChanged : RefreshRequested
	{
		public SessionChanged() : base(true)
		{
		}
	}

	/// <summary>
	/// Another frame or thread became the current one; IsCurrent tells whether it is the frame the
	/// target stopped in.
	/// </summary>
	public class FrameChangeContext : DisassemblyStateArgs
	{
		public readonly bool IsCurrent;

		public FrameChangeContext(bool isCurrent) => IsCurrent = isCurrent;
	}

	/// <summary>
	/// A frame's context (its registers, its locals) was activated for the views.
	/// </summary>
	public class ContextActivated : DisassemblyStateArgs
	{
	}

	/// <summary>
	/// The selected thread changed.
	/// </summary>
	public class SelectionChanged : DisassemblyStateArgs
	{
	}
}
