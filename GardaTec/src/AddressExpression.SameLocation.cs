/// <summary>The comparison of two places the disassembly view is asked to show.</summary>
public abstract partial class AddressExpression
{
	/// <summary>Whether the other expression names the same place: the same known address, expression text or source line.</summary>
	public bool IsSameLocation(AddressExpression other)
	{
		if (other == null)
			return false;
		if (GetStartAddress() is ulong address)
			return address == other.GetStartAddress();
		return (this, other) switch
		{
			(AddressText a, AddressText b) => a.Text == b.Text,
			(AtSourceLine a, AtSourceLine b) => a.File == b.File && a.ZeroBasedLine == b.ZeroBasedLine,
			_ => false,
		};
	}
}
