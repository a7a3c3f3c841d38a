using System;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Debugging;

/// <summary>
/// The disassembly listing shown for the debugged program: an editor document whose lines are
/// the instructions around the location being shown. The listing's text comes from the debug
/// engine of the target; the document keeps the location, the target's snapshot and tells its
/// views when the location changes.
/// </summary>
public class DisassemblyDocument : EditorDocument5, IDisposable, System.ComponentModel.INotifyPropertyChanged
{
	AddressExpression _Location;

	public DisassemblyDocument(SystematicScope node, IDebugSessionHandle target, AddressExpression location, object processWaiter, DisassemblyArchitecture architecture)
		: base(null, new TextBuffer(null), true, null, null)
	{
		DocumentNode = node;
		Target = target;
		ProcessWaiter = processWaiter;
		Architecture = architecture;
		_Location = location;
	}

	/// <summary>The node that the listing's commands are registered on.</summary>
	public SystematicScope DocumentNode { get; }
	public new SystematicScope SystematicNode => DocumentNode;
	public IDebugSessionHandle Target { get; }
	public object ProcessWaiter { get; }
	public DisassemblyArchitecture Architecture { get; private set; }
	public AddressExpression Location => _Location;

	/// <summary>Raised with the target's state each time the listing is reloaded for a stop.</summary>
	public event Action<ExecutionState> SnapshotChanged;
	/// <summary>Raised when the listing moves to another location.</summary>
	public event EventHandler ViewChanged;

	public void AddSnapshotHandler(Action<ExecutionState> handler) => SnapshotChanged += handler;
	public void AddViewChangedHandler(EventHandler handler) => ViewChanged += handler;

	/// <summary>
	/// Moves the listing to the location; activate brings the caret there.
	/// </summary>
	public void ShowLocation(AddressExpression location, bool activate)
	{
		_Location = location;
		ViewChanged?.Invoke(this, EventArgs.Empty);
		if (Target is DebugSession2 session)
			LoadListing(session, location);
	}

	/// <summary>How many instructions around the location the listing shows.</summary>
	const int ListingLength = 100;

	/// <summary>
	/// Reads the instructions around the location from the session, then their source lines, and
	/// shows them; the instruction at the location becomes the selected one. Then the target's
	/// state (the listing, its location as the current instruction and the names of the
	/// registers) becomes the snapshot. A location shown meanwhile replaces this one.
	/// </summary>
	void LoadListing(DebugSession2 session, AddressExpression location)
	{
		ActiveTaskStatus = new StatusReport(StatusReportType.Information, "Reading disassembly...", null);
		session.ReadDisassembly(new DisassemblyRange(location, AddressSide.Current, ListingLength)).AddHandler(lines =>
		{
			if (_Location != location)
				return;
			session.LoadLineNumbers(lines?.Ranges ?? Array.Empty<SourceRange2>(), LineNumberOptions.None).AddHandler(instructions =>
			{
				if (_Location != location)
					return;
				SetListing(instructions);
				ulong? address = location.GetStartAddress() ?? instructions?.FirstOrDefault().address;
				SetSelectedInstruction(GetLineNumberOfAddress(address) is int line ? DebugExpressionHelper.GetPosition(GetLine(line)) : null);
				ActiveTaskStatus = null;
				session.EnqueueOperation("Reading registers...", (engine, operation) => engine.GetEvaluator().GetFrameDetails(engine.GetCurrentFrame().Handle, null, operation.Status)).AddHandler(details =>
				{
					if (_Location == location)
						SetSnapshot(new DisassemblyExecutionState(instructions, address, details?.RegisterSets.SelectMany(s => s.Registers).Select(r => r.Name)), session.GetPointerSize() is int size ? new DisassemblyArchitecture(size) : null);
				});
			});
		});
	}

	int? GetLineNumberOfAddress(ulong? address)
	{
		foreach (var pair in _LineAddresses)
			if (pair.Value == address)
				return pair.Key;
		return null;
	}

	/// <summary>
	/// Called with the target's state after a stop; the views read it through the snapshot.
	/// </summary>
	public void SetSnapshot(ExecutionState state, DisassemblyArchitecture architecture)
	{
		Architecture = architecture ?? Architecture;
		SnapshotChanged?.Invoke(state);
	}

	StatusReport _ActiveTaskStatus;

	public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	/// <summary>Raised when the instruction at the caret changed.</summary>
	public event EventHandler SelectedInstructionChanged;

	/// <summary>The state of the loading of the listing (null when it is loaded).</summary>
	public StatusReport ActiveTaskStatus
	{
		get => _ActiveTaskStatus;
		set
		{
			_ActiveTaskStatus = value;
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ActiveTaskStatus)));
		}
	}

	/// <summary>The instruction at the caret (its function and scope), or null.</summary>
	public DebugExpressionHelper.DocumentPosition? SelectedInstruction { get; private set; }

	public void SetSelectedInstruction(DebugExpressionHelper.DocumentPosition? position)
	{
		SelectedInstruction = position;
		SelectedInstructionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Moves the listing to an address the user typed; activate brings the caret there.</summary>
	public void PromptAddressChange(AddressExpression location, bool activate) => ShowLocation(location, activate);

	readonly System.Collections.Generic.Dictionary<int, ulong> _LineAddresses = new System.Collections.Generic.Dictionary<int, ulong>();

	/// <summary>
	/// Replaces the listing: one line per instruction. Each line carries its instruction (address,
	/// text, length, source line) as an annotation, which the margins, commands and hover of the
	/// disassembly view read (DebugExpressionHelper.GetPosition).
	/// </summary>
	public void SetListing(BreakpointInfo[] instructions)
	{
		instructions = instructions ?? Array.Empty<BreakpointInfo>();
		_LineAddresses.Clear();
		GetBufferInterface().ReplaceAll(string.Join("\n", instructions.Select(i => i.text)));
		// The first line object stays across ReplaceAll: its instruction of the listing before goes.
		DetachAnnotations(0, a => a is DebugExpressionHelper.DocumentPosition);
		var scope = new DebugExpressionHelper.AddressScope { MinimumAddress = instructions.Length > 0 ? instructions[0].address : null };
		for (int line = 0; line < instructions.Length; line++)
		{
			var instruction = instructions[line];
			_LineAddresses[line] = instruction.address;
			var source = new DebugExpressionHelper.InstructionSource { SourceLocation = instruction.sourceLocation, OffsetWithinLine = instruction.offset };
			AttachAnnotation(line, new DebugExpressionHelper.DocumentPosition(instruction.address, instruction.text, instruction.length, source, scope));
		}
	}

	/// <summary>The address of the instruction on the line (zero-based), or null.</summary>
	public ulong? GetLineAddress(int line) => _LineAddresses.TryGetValue(line, out var address) ? address : null;

	/// <summary>The address of the line's instruction as the address bar shows it ("0x08000100"), or null for lines without one.</summary>
	public string GetLineAddressText(int line)
	{
		var address = GetLineAddress(line);
		if (address == null)
			return null;
		int digits = (Architecture?.GetAddressSize() ?? 4) * 2;
		return "0x" + address.Value.ToString("X" + digits);
	}

	/// <summary>The lines of the listing are instruction lines, which the breakpoint margin finds by their address.</summary>
	protected override TextLine CreateLine(string text) => new InstructionLine(text);

	/// <summary>A line of the listing, at the address of the instruction annotated on it.</summary>
	class InstructionLine : TextLine, AddressDebugLine
	{
		public InstructionLine(string text) : base(0, text)
		{
		}

		public ulong? GetAddress() => DebugExpressionHelper.GetPosition(this).Address;
	}

	public new void Dispose()
	{
		SnapshotChanged = null;
		ViewChanged = null;
		SelectedInstructionChanged = null;
		base.Dispose();
	}
}

/// <summary>
/// What the disassembly views need to know about the target's instruction set.
/// </summary>
public class DisassemblyArchitecture
{
	readonly int _AddressSize;

	public DisassemblyArchitecture(int addressSize) => _AddressSize = addressSize;

	/// <summary>The size of an address, in bytes.</summary>
	public int GetAddressSize() => _AddressSize;
}
