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
	public SourceRange2? Line => Ranges.Length == 0 ? null : Ranges[0];
}

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// A request for lines near an address: where to start (Start), on which side of it (Side) and
	/// how many lines (Count).
	/// </summary>
	public readonly struct DisassemblyRange
	{
		public DisassemblyRange(AddressExpression start, AddressSide side, int count)
		{
			Start = start;
			Side = side;
			Count = count;
		}

		public AddressExpression Start { get; }
		public AddressSide Side { get; }
		public int Count { get; }
	}
}
