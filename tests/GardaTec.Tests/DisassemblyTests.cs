using System;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using Xunit;

/// <summary>
/// The disassembly listing at a stop of the IDE's debugger (the GDB/MI engine on a C program built
/// with gcc, on x86-64 Linux): the state of the stop that it gives Auto-Watch, the breakpoints its
/// lines show in the breakpoint margin, and Toggle Breakpoint on its instructions.
/// </summary>
public class DisassemblyTests : IDisposable
{
	const string Source = @"int counter;

int scale(int a)
{
	int t = a * 2;
	counter += t;
	return t;
}

int main(void)
{
	return scale(3) == 6 ? 0 : 1;
}
";
	const int BreakpointLine = 6;
	readonly DebuggedFolder _Target = new DebuggedFolder();
	ExecutionState _State;

	public void Dispose() => _Target.Dispose();

	/// <summary>Stops at the breakpoint and shows the listing at the stop's frame, as the Disassembly document does when the debugger stops.</summary>
	DisassemblyDocument StopAndShowTheListing()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		var debugger = _Target.Ide.debugger;
		debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Path.Combine(_Target.Folder, "prog.c")), BreakpointLine) }, null);
		debugger.StartDebugging2(DebugStartKind.Regular);
		var location = new AddressExpression.AtAddress((AddressInfo)DebuggedFolder.WaitFor(() => debugger.GetActiveFrame()?.GetInfo().Block));

		var listing = new DisassemblyDocument(null, debugger.CurrentTarget, location, debugger, null);
		listing.AddSnapshotHandler(state => _State = state);
		listing.ShowLocation(location, true);
		DebuggedFolder.WaitFor(() => _State);
		return listing;
	}

	[AvaloniaFact]
	public void AutoWatchGetsTheRegistersAndSymbolsThatTheCodeAroundTheStopNamesWithTheirValues()
	{
		StopAndShowTheListing();
		// The current instruction is the first of the line: mov 0x...(%rip),%edx  # 0x... <counter>
		Assert.Equal(new[] { "$edx", "$rip", "counter" }, _State.GetReferencedNames(0).Order());
		// Within 64 bytes: all of scale().
		string[] names = _State.GetReferencedNames(64).Order().ToArray();
		Assert.Equal(new[] { "$eax", "$edi", "$edx", "$rbp", "$rip", "$rsp", "counter" }, names);

		// As Auto-Watch loads the names.
		var loading = _Target.Ide.debugger.LoadWatchValues(new ExpressionOptions.NamedExpressions(names));
		DebugValue[] values = DebuggedFolder.WaitFor(() => loading.IsCompleted ? loading.Result : null);
		Assert.Equal("0", Text(values.Single(v => v.Name == "counter")));
		Assert.Equal("6", Text(values.Single(v => v.Name == "$eax")));
	}

	[AvaloniaFact]
	public void TheBreakpointShowsAtTheLineOfItsInstructionAndToggleBreakpointSetsOneAtTheCaretsInstruction()
	{
		var listing = StopAndShowTheListing();
		var registry = _Target.Ide.debugger.DocumentLocator.Registry;
		ulong stop = _Target.Ide.debugger.GetActiveFrame().GetInfo().Address.Value;

		// What the breakpoint margin draws for each line of the listing.
		Func<bool[]> shown = () => listing.Lines.Select(line => registry.Find(line).Breakpoint != ObservableBreakpointState.None).ToArray();
		int breakpointLine = Array.IndexOf(shown(), true);
		Assert.Equal(1, shown().Count(b => b));
		Assert.Equal(stop, listing.GetLineAddress(breakpointLine));

		// Edit > Toggle Breakpoint on the next instruction, as the listing's commands are registered.
		listing.GetView().SetCaret(new DravidorDevTools.Editor.Coordinates.SourceCoordinates(breakpointLine + 1, 0));
		((IBreakpointCommands)_Target.Ide.debugger.Breakpoints.CreateDisassemblyCommands(listing)).ToggleBreakpoint(null);
		DebuggedFolder.WaitFor(() => shown()[breakpointLine + 1] ? "" : null);
		Assert.Equal(2, shown().Count(b => b));
	}

	[AvaloniaFact]
	public void TheLinesOfAListingShownAtAnotherLocationAreAtTheirNewInstructions()
	{
		var listing = StopAndShowTheListing();
		_State = null;
		// As an address typed into the listing's address bar.
		listing.PromptAddressChange(new AddressExpression.AddressText("main"), true);
		DebuggedFolder.WaitFor(() => _State);

		Assert.All(listing.Lines, line => Assert.Equal(listing.GetLineAddress(line.Index), ((AddressDebugLine)line).GetAddress()));
	}

	string Text(DebugValue value)
	{
		value.RequestedFields = FieldFlags.Value;
		return DebuggedFolder.WaitFor(() => value.Value?.Format(default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions)));
	}
}
