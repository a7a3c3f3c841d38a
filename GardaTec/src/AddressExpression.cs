using System;
using DravidorDevTools.Documents;

/// <summary>
/// A place in the target's memory as the user or a window names it: a number, a text the
/// debugger evaluates, a source line, or a resolved address. The debugger turns it into an address.
/// </summary>
public abstract partial class AddressExpression
{
	/// <summary>The address the expression starts at when it is known without asking the debugger; null otherwise.</summary>
	public virtual ulong? GetStartAddress() => this switch
	{
		AbsoluteAddress a => a.Address,
		AtAddress at => at.Resolved?.Address,
		_ => null,
	};

	/// <summary>A fixed address.</summary>
	public sealed class AbsoluteAddress : AddressExpression
	{
		public readonly ulong Address;

		public AbsoluteAddress(ulong address) => Address = address;

		public override string ToString() => "0x" + Address.ToString("x");
	}

	/// <summary>An expression the debugger evaluates to an address.</summary>
	public sealed class AddressText : AddressExpression
	{
		public readonly string Text;

		public AddressText(string text) => Text = text;

		public override string ToString() => Text;
	}

	/// <summary>The code of a line of a source file.</summary>
	public sealed class AtSourceLine : AddressExpression
	{
		public readonly DocumentPath File;
		/// <summary>The zero-based line.</summary>
		public readonly int ZeroBasedLine;

		public AtSourceLine(DocumentPath file, int zeroBasedLine)
		{
			File = file;
			ZeroBasedLine = zeroBasedLine;
		}

		public override string ToString() => File.FileName + ":" + (ZeroBasedLine + 1);
	}

	/// <summary>An address that was resolved before (a frame, a block of disassembly).</summary>
	public sealed class AtAddress : AddressExpression
	{
		public readonly AddressInfo Resolved;

		public AtAddress(AddressInfo address) => Resolved = address;

		public override string ToString() => Resolved?.Address is ulong a ? "0x" + a.ToString("x") : "(unresolved)";
	}
}

/// <summary>Something located at an address of the target, if the address is known.</summary>
public interface AddressInfo
{
	ulong? Address { get; }

	ulong? GetAddress() => Address;
}

/// <summary>Something that belongs to a line of source code (a frame, a block of disassembly).</summary>
public interface DisassemblyBlock
{
	DravidorDevTools.Debugging.DebuggerSourceLocation Location { get; }
}

/// <summary>A debugger location whose file was not found where the debugger said; the user may give its path.</summary>
public interface DebugLocationBase
{
	void UpdatePath(DocumentPath newPath);
}

