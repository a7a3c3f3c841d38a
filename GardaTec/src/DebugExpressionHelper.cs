using System.Linq;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Debugging;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// Reads the lines of a disassembly listing: each instruction line carries a DocumentPosition (its
/// address, text, the symbol and source line it belongs to) as an annotation, which the
/// disassembly document attaches when it fills the listing (TextDocument.AttachAnnotation), so
/// the margins, commands and hover of the disassembly view find it from the line alone.
/// </summary>
public static class DebugExpressionHelper
{
	/// <summary>Where an instruction comes from: its source line and its place in its function.</summary>
	public class InstructionSource
	{
		/// <summary>The source line the instruction was compiled from; invalid when unknown.</summary>
		public DebuggerSourceLocation SourceLocation;
		/// <summary>How many bytes of the line's code come before the instruction (0 for the line's first instruction).</summary>
		public int OffsetWithinLine;
		/// <summary>The function (symbol) that holds the instruction, or null.</summary>
		public string SymbolName;
		/// <summary>The instruction's offset from the start of the symbol ("main + 0x1c").</summary>
		public ulong SymbolOffset;
	}

	/// <summary>The address range of the code an instruction lies in (its function or block).</summary>
	public class AddressScope
	{
		public ulong? MinimumAddress;
	}

	/// <summary>An instruction line of a disassembly listing; the default value stands for a line without an instruction.</summary>
	public struct DocumentPosition
	{
		public DocumentPosition(ulong address, string text, int length, InstructionSource sourceLocation, AddressScope scope)
		{
			Address = address;
			Text = text;
			Length = length;
			SourceLocation = sourceLocation;
			Scope = scope;
		}

		public ulong? Address { get; }
		public string Text { get; }
		public int Length { get; }
		public InstructionSource SourceLocation { get; }
		public AddressScope Scope { get; }

		/// <summary>The instruction's address, or null for a line without an instruction.</summary>
		public AddressInfo GetRange() => Address.HasValue ? new KnownAddressInfo(Address) : null;

		/// <summary>Where the instruction comes from, or null when that is not known.</summary>
		public InstructionSource GetBreakpointInfo() => Address.HasValue ? SourceLocation : null;

		/// <summary>The instruction as the line-number lookups give it, or null for a line without an instruction.</summary>
		public BreakpointInfo? FindBreakpoint()
		{
			if (!Address.HasValue)
				return null;
			return new BreakpointInfo
			{
				text = Text,
				address = Address.Value,
				length = Length,
				offset = SourceLocation?.OffsetWithinLine ?? 0,
				sourceLocation = SourceLocation?.SourceLocation ?? default,
			};
		}
	}

	/// <summary>The instruction of a line of a disassembly listing (default when the line has none).</summary>
	public static DocumentPosition GetPosition(TextLine line)
		=> line?.GetAnnotations(true).OfType<DocumentPosition>().FirstOrDefault() ?? default;

	/// <summary>
	/// The operand under the mouse that the debugger can evaluate: the register, symbol or number
	/// at the position in its line ("r0", "sp", "0x20000000"); null between words.
	/// </summary>
	public static string HoverPositionAsDebugExpression(ReviewMarker position)
	{
		string text = (position?.Source as TextLine)?.Text;
		int offset = position?.Offset ?? -1;
		if (text == null || offset < 0 || offset >= text.Length || !IsWordChar(text[offset]))
			return null;
		int start = offset, end = offset;
		while (start > 0 && IsWordChar(text[start - 1]))
			start--;
		while (end < text.Length && IsWordChar(text[end]))
			end++;
		return text.Substring(start, end - start);
	}

	static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
