using System;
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
		_Target.Ide.debugger.SetThreadsRequestedFields(_Target.Ide.debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.StepIntoMain);

		DebugFrame frame = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GetActiveFrame());
		// As the registers window asks for the registers of the frame it shows (CPURegistersToolWindow.ModelImpl.SetActiveFrame).
		frame.SetFlags(frame.GetFlags() | FrameFlags.LoadCPURegisters);
		IFrameDetails registers = DebuggedFolder.WaitFor(() => frame.GetCPURegisters());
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

	static string Text(DebugValue value) => value.Value?.Format(default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions));
}
