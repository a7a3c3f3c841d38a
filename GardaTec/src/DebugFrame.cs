using System;
using DravidorDevTools.Debugging;

/// <summary>
/// A frame of the call stack as the debugger's views show it. The Get/Set forms and Select are
/// the views' call forms for the frame's own members.
/// </summary>
public interface DebugFrame : System.ComponentModel.INotifyPropertyChanged
{
	string DisplayName { get; }
	/// <summary>How the frame's line is marked (the current statement, a caller, another thread's frame).</summary>
	ObservableLineExecutionState SelectionState { get; }
	/// <summary>What the frame is, as the debug engine reported it (its function, arguments, language).</summary>
	FrameInfo GetInfo();
	DebuggerSourceLocation SourceLocation { get; }
	/// <summary>What is loaded for the frame.</summary>
	FrameFlags Flags { get; set; }
	IFrameDetails Details { get; }
	event EventHandler RegistersChanged;
	bool IsSameFrame(DebugFrame other);
	/// <summary>Makes the frame the current one and shows its location.</summary>
	void Activate(FrameActivationKind kind = FrameActivationKind.Automatic);

	string GetText() => DisplayName;
	string GetDecoratedName() => DisplayName;
	/// <summary>The frame's function name, which the threads window's filter matches; null when the engine gave none.</summary>
	string GetTextForFunctionMatching() => GetInfo().FunctionName;
	ObservableLineExecutionState GetSelectionState() => SelectionState;
	DebuggerSourceLocation GetLocation() => SourceLocation;
	bool IsSameScope(DebugFrame other) => IsSameFrame(other);
	FrameFlags GetDetailFlags() => Flags;
	void SetDetailFlags(FrameFlags flags) => Flags = flags;
	FrameFlags GetFlags() => Flags;
	void SetFlags(FrameFlags flags) => Flags = flags;
	void Select(FrameActivationKind kind) => Activate(kind);
	/// <summary>Runs one of the call stack window's commands on the frame.</summary>
	void ExecuteCommand(FrameCommand command)
	{
		switch (command)
		{
			case FrameCommand.GoToSource:
				Activate(FrameActivationKind.Source);
				break;
			case FrameCommand.GoToDisassembly:
				Activate(FrameActivationKind.Disassembly);
				break;
			default:
				Activate(FrameActivationKind.Automatic);
				break;
		}
	}

	/// <summary>The frame's registers (loaded once FrameFlags.LoadCPURegisters is set); null until then.</summary>
	IFrameDetails GetCPURegisters() => Details;

	event EventHandler CPURegistersLoaded
	{
		add => RegistersChanged += value;
		remove => RegistersChanged -= value;
	}
}

/// <summary>
/// What the call stack window does with a frame: make it the current one (the watch, locals and
/// registers follow it, and its location is shown), or show its source or its disassembly.
/// </summary>
public enum FrameCommand
{
	SetCurrentFrame,
	GoToSource,
	GoToDisassembly,
}

/// <summary>
/// The debug engine's handle of a thread.
/// </summary>
public interface IThread
{
	bool IsSameAs(IThread other);
}

[Flags]
public enum ReadOptions
{
	None = 0,
}

/// <summary>
/// Reads and writes the memory of the debugged program.
/// </summary>
public interface IMemoryReader
{
	IDeferredResult<IMemoryResult> ReadMemory(AddressExpression address, int size, ReadOptions options);
	IDeferredResult<int> WriteMemory(AddressExpression address, byte[] data, ReadOptions options);
	/// <summary>Finds out what code is at the address (its symbol, source line and memory region).</summary>
	IDeferredResult<DravidorDevTools.Debugging.DisassemblyResult> BeginDisassembly(AddressExpression address, DisassemblyContents contents);
}

/// <summary>
/// What a disassembly request reads.
/// </summary>
[Flags]
public enum DisassemblyContents
{
	/// <summary>Where the code is: its symbol, source line and memory region.</summary>
	Summary = 1,
	/// <summary>The instructions.</summary>
	Instructions = 2,
	All = Summary | Instructions,
}

/// <summary>
/// Memory read from the debugged program: where it was asked for, where it was found, and the
/// bytes.
/// </summary>
public interface IMemoryResult
{
	AddressExpression GetRequest();
	AddressInfo GetAddress();
	byte[] GetData();

	byte[] GetRawData() => GetData();
	byte[] GetBytes() => GetData();
}

/// <summary>
/// Resolves addresses of the debugged program, or of a recorded trace.
/// </summary>
public interface DebuggerEvaluator
{
	IDeferredResult<AddressInfo> ResolveAddress(AddressExpression address, bool includeAll = false);
	/// <summary>The size of a pointer on the target, in bytes; null when not known.</summary>
	int? GetPointerSize();
}
