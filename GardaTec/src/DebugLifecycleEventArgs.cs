using System;

/// <summary>A change in the life of a debug session: started, stopped at a point, ended...</summary>
public abstract partial class DebugLifecycleEventArgs : EventArgs
{
	/// <summary>The debug session ended.</summary>
	public sealed class DebugStopped : DebugLifecycleEventArgs
	{
		public readonly DebugSessionInfo SessionInfo;

		public DebugStopped(DebugSessionInfo sessionInfo) => SessionInfo = sessionInfo;
	}
}

/// <summary>A change of the debugger's execution state that the windows showing it follow.</summary>
public abstract partial class DisassemblyStateArgs : EventArgs
{
}

/// <summary>The result of a debugger operation, published to the windows that wait for it.</summary>
public abstract partial class IResultPayload
{
}

public abstract partial class IResultPayload
{
	/// <summary>The places of the data that a recording collects: each data point's address, and the file and function it belongs to.</summary>
	public class DataCollection : IResultPayload
	{
		public DataPointSet collectedDataPoints;

		public class DataPointSet
		{
			public DataPoint[] pointTypes;
		}

		public class DataPoint : AddressInfo
		{
			public ulong? Address { get; set; }
			public ulong? GetAddress() => Address;
			public string FileName;
			public string FunctionName;
		}
	}

	/// <summary>The instructions that a recording ran: their addresses and, pairwise, what each instruction is.</summary>
	public class InstructionRecording : IResultPayload
	{
		public AddressInfo[] instructionAddresses;
		public RecordedInstruction[] instructions;

		/// <summary>An instruction's text, address and length, the source line it was compiled from, and the folder the compiler named that file relative to.</summary>
		public struct RecordedInstruction
		{
			public string text;
			public ulong address;
			public uint length;
			public DravidorDevTools.Debugging.DebuggerSourceLocation location;
			public string directoryHint;
		}
	}
}
