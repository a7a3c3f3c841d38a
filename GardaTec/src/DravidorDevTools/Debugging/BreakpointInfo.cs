namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// An instruction as the line-number lookups give it: its text, address and length, the source
	/// line it was compiled from (sourceLocation), and how far into its line's code it starts (Offset).
	/// </summary>
	public struct BreakpointInfo
	{
		public string text;
		public ulong address;
		public int length;
		public int offset;
		/// <summary>The source line of the instruction, once it is resolved.</summary>
		public DebuggerSourceLocation sourceLocation;

		public string Path => text;
		public ulong Address => address;
		public int Length => length;
		public int Offset => offset;
		public DebuggerSourceLocation Location => sourceLocation;
	}
}
