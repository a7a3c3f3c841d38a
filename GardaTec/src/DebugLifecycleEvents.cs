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

/// <summary>
/// The results that a stopped debug session publishes to its listeners (the memory views, the
/// disassembly views, the recording index) as they arrive.
/// </summary>
public abstract partial class IResultPayload
{
	/// <summary>Disassembled lines around an address.</summary>
	public class DisassemblyPayload : IResultPayload
	{
		public DisassemblyPayload(DisassemblyLine line) => Line = line;

		public DisassemblyLine Line { get; }
	}

	/// <summary>The instructions found for source line ranges.</summary>
	public class LineNumbersPayload : IResultPayload
	{
		public LineNumbersPayload(DravidorDevTools.Debugging.SourceRange2[] ranges, DravidorDevTools.Debugging.BreakpointInfo[] lines)
		{
			Ranges = ranges;
			Lines = lines;
		}

		public DravidorDevTools.Debugging.SourceRange2[] Ranges { get; }
		public DravidorDevTools.Debugging.BreakpointInfo[] Lines { get; }
	}

	/// <summary>Memory that was read (or written, IsWrite): where it is, its bytes, and how many bytes were asked for (or written).</summary>
	public class MemoryPayload : IResultPayload
	{
		public MemoryPayload(AddressInfo address, byte[] data, int size, bool isWrite)
		{
			Address = address;
			Data = data;
			Size = size;
			IsWrite = isWrite;
		}

		public AddressInfo Address { get; }
		public byte[] Data { get; }
		public int Size { get; }
		public bool IsWrite { get; }
	}
}
