namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// What activating a stack frame shows: its source line, its disassembly, or (Automatic, the
	/// default) whichever the session prefers at the moment.
	/// </summary>
	public enum FrameActivationKind
	{
		Automatic = 0,
		Default = Automatic,
		Source,
		Disassembly,
	}
}
