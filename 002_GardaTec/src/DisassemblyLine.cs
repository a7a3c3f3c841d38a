using System.Linq;
using DravidorDevTools.Debugging;

/// <summary>
/// Lines of a disassembly listing near an address, as a recorded trace gives them: one source
/// range per instruction, in address order.
/// </summary>
public class DisassemblyLine
{
	public DisassemblyLine(SourceRange2[] ranges)
	{
		Ranges = ranges ?? new SourceRange2[0];
	}

	public SourceRange2[] Ranges { get; }

	/// <summary>The first line, or null when there is none.</summary>
	public SourceRange2? Line => Ranges.Length == 0 ? (SourceRange2?)null : Ranges[0];
}

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// A request for lines near an address: where to start (az9), on which side of it (y561) and
	/// how many lines (i8t1).
	/// </summary>
	public readonly struct DisassemblyRange
	{
		public DisassemblyRange(AddressExpression start, bzt2 side, int count)
		{
			az9 = start;
			y561 = side;
			i8t1 = count;
		}

		public AddressExpression az9 { get; }
		public bzt2 y561 { get; }
		public int i8t1 { get; }
	}
}
