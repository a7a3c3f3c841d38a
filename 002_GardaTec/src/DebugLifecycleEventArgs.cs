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
