using System;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

/// <summary>
/// The debugger engine while the target is stopped: threads, frames, registers, memory and the
/// evaluation of expressions. Each call runs on the debugger's thread and may wait as long as
/// <see cref="WaitParameters"/> allow.
/// </summary>
public interface IDebugSession
{
	IDebugDataAccess GetDataAccess();
	Evaluator GetEvaluator();
	/// <summary>Resumes the target; <paramref name="target"/> is where to run to, or null to just run.</summary>
	void Resume(ResumeMode2 mode, AddressExpression target);
	IThread GetCurrentThread();
	int GetThreadId();
	FrameInfo GetCurrentFrame();
	ulong? GetInstructionPointer();
	StopReason GetStopReason();
	IThread[] GetThreads(WaitParameters status);
	IResolutionResult ResolveThread(IThread thread, WaitParameters status);
	IFrameEnumerator EnumerateFrames(WaitParameters status, IThread thread, FrameRequest request);
	IFrameVariables GetFrameVariables(WaitParameters status, object frameHandle, FrameFlags flags);
	IThreadRegisters GetRegisters(IThread thread, WaitParameters status);
	void SetInstructionPointer(IThread thread, AddressExpression address, WaitParameters status);
	DisassemblyLine Disassemble(DisassemblyRange range);
	AddressInfo ResolveAddress(AddressExpression address, bool includeAll);
	BreakpointInfo[] LoadLineNumbers(SourceRange2[] ranges, LineNumberOptions options);
	IMemoryResult ReadMemory(AddressExpression address, int size, ReadOptions options, WaitParameters status);
	/// <summary>Writes the data and returns the number of bytes written; <paramref name="resolved"/> receives the address written to.</summary>
	int WriteMemory(AddressExpression address, byte[] data, ReadOptions options, ref AddressInfo resolved, WaitParameters status);
	event EventHandler<DebugLifecycleEventArgs> DebugLifecycleEvent;
}

/// <summary>Reads and changes the parts of evaluated values through the handles the engine gave them.</summary>
public interface IDebugDataAccess
{
	ExpressionValue4 EvaluateExpression(WaitParameters status, IFrameSelector frame, string expression, ValueFormattingMode mode);
	string GetTypeName(object handle, WaitParameters status);
	ulong? GetSize(object handle, WaitParameters status);
	long? GetOffset(object handle, WaitParameters status);
	void SetValue(object handle, string newValue, WaitParameters status);
	IChildReader OpenChildren(object handle);
	DebuggerSourceLocation GetSourceLocation(object handle, WaitParameters status);
	T RunLoader<T>(DataLoader<T> loader, WaitParameters status);
}

/// <summary>Reads the children of a value: as a collection that is read by ranges, or in batches until none is left.</summary>
public interface IChildReader : IDisposable
{
	/// <summary>The value's elements when it is an array or a container, else null.</summary>
	CollectionAccessor GetCollection(WaitParameters status);
	/// <summary>The next batch of children; null or empty once all were read.</summary>
	ExpressionValue4[] ReadNext(WaitParameters status);
}

/// <summary>A debug engine: it starts the target, reports its state changes, and gives the stopped session.</summary>
public interface IDebugEngine
{
	int? ProcessId { get; }
	event TypedEventHandler<IDebugEngine, SessionEvent> StateChanged;
	/// <summary>The ID of the thread that is current in the engine, or null when there is none.</summary>
	int? GetCurrentThreadId();
	/// <summary>The size of a pointer of the target, in bytes; null while it is not known.</summary>
	int? GetPointerSize();
	DebuggerService CreateTarget();
	void RaiseStarted(bool resumed);
	void RaiseStopped(StopKind kind);
	IFrameCache ResolveBreakpoint(ResolutionFlags flags);
	/// <summary>Waits for the target to stop and returns the stopped session, or null when it did not stop.</summary>
	IDebugSession ReadMemory(ContinueToken token);
	DebugSessionInfo HandleException(Exception exception);
	void Suspend();
	void Terminate();
}

/// <summary>What a debug session is started with.</summary>
public struct DebugLaunchRequest
{
}
