namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// One place the debugger bound a breakpoint to: its address, if known, and what the debugger
	/// reports about it (null until it reported).
	/// </summary>
	public class DebuggerBreakpointLocation
	{
		public DebuggerBreakpointLocation(ulong? address, BindingStatus status)
		{
			Address = address;
			Status = status;
		}

		public ulong? Address { get; }

		public BindingStatus Status { get; }

		public class BindingStatus
		{
			public BindingStatus(string locationText, bool enabled)
			{
				LocationText = locationText;
				Enabled = enabled;
			}

			/// <summary>Where the binding is, as the breakpoints window shows it ("main.c:12").</summary>
			public string LocationText { get; }

			public bool Enabled { get; }
		}
	}
}
