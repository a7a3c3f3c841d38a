using System;

/// <summary>The frames of one thread's stack, as the stack views and the disassembly follow them.</summary>
public interface IThreadStack
{
}

/// <summary>What was added to and removed from a collection (e.g. the threads' stacks after a stop).</summary>
public abstract class CollectionDeltaArgs<T> : EventArgs
{
	public class Delta : CollectionDeltaArgs<T>
	{
		/// <param name="added">The items added, or null.</param>
		/// <param name="removed">The items removed, or null.</param>
		public Delta(T[] added, T[] removed)
		{
			Added = added;
			Removed = removed;
		}

		public T[] Added { get; }
		public T[] Removed { get; }
	}
}

/// <summary>Asks the owner of a thread's stack to reload what Kind names.</summary>
public class StackRefreshEventArgs : EventArgs
{
	public StackRefreshEventArgs(DravidorDevTools.Debugging.StackRefreshKind kind)
	{
		Kind = kind;
	}

	public DravidorDevTools.Debugging.StackRefreshKind Kind { get; }
}

/// <summary>A process that replays a recorded event rather than a live stop.</summary>
public interface IReplaySource
{
	/// <summary>The annotation recorded with the replayed event, shown at its line; or null.</summary>
	AnnotationContent GetAnnotation();
}

/// <summary>The state of the target at a stop, as the disassembly views read it.</summary>
public interface ExecutionState
{
	/// <summary>
	/// The names (registers, symbols) that the code within searchDistance bytes around the current
	/// instruction refers to; the auto watches show them.
	/// </summary>
	System.Collections.Generic.IEnumerable<string> GetReferencedNames(int searchDistance);
}

namespace DravidorDevTools.Debugging
{
	/// <summary>On which side of an address the lines near it are asked for.</summary>
	public enum AddressSide
	{
		Before,
		Current,
		After,
	}

	/// <summary>An address that is already known, as an AddressInfo.</summary>
	public class KnownAddressInfo : AddressInfo
	{
		public KnownAddressInfo(ulong? address)
		{
			Address = address;
		}

		public ulong? Address { get; }
	}
}
