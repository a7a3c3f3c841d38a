using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.Debugging;

/// <summary>
/// The state of the target at a stop as the disassembly listing read it: the instructions around
/// the current one, which one is current, and the names of the target's registers. The names its
/// code refers to are what Auto-Watch shows while the listing is the active document.
/// </summary>
public class DisassemblyExecutionState : ExecutionState
{
	/// <summary>A symbol as gdb names it after an address ("&lt;counter&gt;", "&lt;main+40&gt;"), or a word of the instruction ("%eax" in x86's AT&amp;T syntax, "r3" in ARM's).</summary>
	static readonly Regex Operand = new Regex(@"<(?<symbol>[A-Za-z_][\w.]*)[^>]*>|%?(?<word>[A-Za-z_]\w*)");

	readonly BreakpointInfo[] _Instructions;
	readonly ulong? _Current;
	readonly HashSet<string> _Registers;

	public DisassemblyExecutionState(BreakpointInfo[] instructions, ulong? current, IEnumerable<string> registers)
	{
		_Instructions = instructions ?? Array.Empty<BreakpointInfo>();
		_Current = current;
		_Registers = new HashSet<string>(registers ?? Enumerable.Empty<string>());
	}

	/// <summary>
	/// The registers (as "$eax", the way the debugger evaluates them) and the symbols that the
	/// instructions within searchDistance bytes of the current one name; none while no instruction
	/// is current.
	/// </summary>
	public IEnumerable<string> GetReferencedNames(int searchDistance)
	{
		var names = new HashSet<string>();
		if (_Current is not ulong current)
			return names;
		foreach (var instruction in _Instructions)
		{
			if (instruction.address + (ulong)searchDistance < current || instruction.address > current + (ulong)searchDistance)
				continue;
			foreach (Match match in Operand.Matches(instruction.text ?? ""))
			{
				if (match.Groups["symbol"].Success)
					names.Add(match.Groups["symbol"].Value);
				else if (_Registers.Contains(match.Groups["word"].Value))
					names.Add("$" + match.Groups["word"].Value);
			}
		}
		return names;
	}
}
