using System;
using DravidorDevTools.Debugging;

/// <summary>What the shell, the editors and the language service ask of the debugger.</summary>
public partial class DebugSessionManager
{
	/// <summary>GDB evaluates the expressions of the embedded programs in C/C++: the language whose settings a driver that names none keeps.</summary>
	public string DefaultLanguage => "C/C++";

	/// <summary>The text a new tracepoint starts with; null when the session supplies none (no debug engine of this build does), so the language's default is written.</summary>
	public Func<string> GetTracepointTextProvider() => null;

	/// <summary>The stack of the selected thread of the current stop; null while no session is stopped.</summary>
	public DebugThread2 ActiveThread => GetCurrentThread();

	/// <summary>
	/// The frame of the active thread where a value of the type was recorded at the current stop
	/// (the first frame when none was), with what the value is.
	/// </summary>
	public FrameLookupResult FindFrameForType(TypeInfo type)
		=> (_TargetSession?.Recorder as DebugSession.ITypeFrameLookup)?.FindFrameForType(type) ?? new FrameLookupResult { Frame = new FrameLocator(0, 0) };
}
