using System;
using System.Diagnostics;
using System.Linq;
using Avalonia.Headless.XUnit;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;
using Xunit;

/// <summary>
/// The debugger's windows that read a stop of a program run under gdb (the CPU registers of a
/// frame, the program's globals), and Attach to Running Code, through the IDE's own debugger and
/// the folder project that names the program.
/// </summary>
public class DebuggerWindowTests : IDisposable
{
	const string Source = @"#include <unistd.h>

int counter = 42;
struct point { int x; int y; } origin = { 6, 7 };

int main(void)
{
	while (counter == 42)
		sleep(1);
	return origin.x;
}
";
	readonly DebuggedFolder _Target = new DebuggedFolder();

	public void Dispose() => _Target.Dispose();

	[AvaloniaFact]
	public void TheRegistersWindowGetsTheRegistersOfTheStop()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.StepIntoMain);

		DebugFrame frame = null;
		// As the registers window asks for the registers of the active frame, and again when another frame becomes active (CPURegistersToolWindow.ModelImpl.SetActiveFrame).
		IFrameDetails registers = DebuggedFolder.WaitFor(() =>
		{
			if (_Target.Ide.debugger.GetActiveFrame() is DebugFrame active && active != frame)
				(frame = active).SetFlags(active.GetFlags() | FrameFlags.LoadCPURegisters);
			return frame?.GetCPURegisters();
		});
		Assert.Contains(registers.RegisterSets.SelectMany(s => s.Registers), r => r.Name == "rip" && r.Value == "0x" + frame.GetInfo().Address.Value.ToString("x"));
		_Target.Ide.debugger.StopSession();
		DebuggedFolder.WaitFor(() => _Target.Ended);
	}

	[AvaloniaFact]
	public void TheGlobalsWindowGetsTheProgramsGlobalsWithTheirValues()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.StepIntoMain);

		DebugValue[] globals = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GlobalsProvider.Values);
		Assert.Equal(new[] { "counter", "origin" }, globals.Select(v => v.Name).Order());
		DebugValue counter = globals.Single(v => v.Name == "counter");
		counter.RequestedFields = FieldFlags.Value;
		DebuggedFolder.WaitFor(() => Text(counter) == "42" ? counter : null);
		_Target.Ide.debugger.StopSession();
		DebuggedFolder.WaitFor(() => _Target.Ended);
	}

	[AvaloniaFact]
	public void AttachToRunningCodeAttachesToTheRunningProgramAndLeavesItRunning()
	{
		using (Process program = Process.Start(_Target.Build(Source)))
		{
			try
			{
				_Target.Open("prog");
				_Target.Ide.debugger.SetThreadsRequestedFields(_Target.Ide.debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
				_Target.Ide.debugger.StartDebugging2(DebugStartKind.Attach);

				DebugFrame[] frames = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GetCurrentThread()?.GetFrames() is DebugFrame[] f && f.Any(x => x.DisplayName == "main") ? f : null);
				Assert.Equal(9, frames.First(f => f.DisplayName == "main").SourceLocation.OneBasedLine);
				_Target.Ide.debugger.StopSession();
				DebuggedFolder.WaitFor(() => _Target.Ended);
				Assert.Empty(DebuggedFolder.GdbProcesses());
				Assert.False(program.HasExited);
			}
			finally
			{
				program.Kill();
			}
		}
	}

	[AvaloniaFact]
	public void AttachToRunningCodeEndsWithAnErrorWhenTheProgramDoesNotRun()
	{
		string program = _Target.Build(Source);
		_Target.Open("prog");
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.Attach);

		DebuggedFolder.WaitFor(() => _Target.Ended);
		Assert.Contains(program + " is not running", _Target.Ended.SessionInfo.DebugSessionSummaryText);
		Assert.False(_Target.Ide.debugger.IsActive);
		Assert.Empty(DebuggedFolder.GdbProcesses());
	}

	static string Text(DebugValue value) => value.Value?.Format(default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions));
}
