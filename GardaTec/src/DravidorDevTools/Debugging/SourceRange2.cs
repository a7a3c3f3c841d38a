namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// A range of source lines, or of code, that the debug engine is asked about: its first and
	/// last line as text ("file:line") and, when known, the address of its first instruction.
	/// </summary>
	public readonly struct SourceRange2
	{
		readonly KnownAddressInfo _Address;

		public SourceRange2(string first, string last, KnownAddressInfo address)
		{
			First = first;
			Last = last;
			_Address = address;
		}

		public string First { get; }
		public string Last { get; }

		/// <summary>The address of the range's first instruction, or null.</summary>
		public ulong? GetAddress() => ((object)_Address as AddressInfo)?.Address;
	}

	/// <summary>
	/// What line-number queries also return.
	/// </summary>
	[System.Flags]
	public enum LineNumberOptions
	{
		None = 0,
	}

	/// <summary>
	/// Disassembled code around an address, as the debug engine returns it.
	/// </summary>
	public interface DisassemblyResult
	{
		/// <summary>A one-line description of where the code is ("main + 0x1c in app.elf").</summary>
		string GetSummary();
		ulong? GetAddress();
		/// <summary>The name of the memory region the code is in, or null.</summary>
		string GetMemoryRegion();
	}
}
