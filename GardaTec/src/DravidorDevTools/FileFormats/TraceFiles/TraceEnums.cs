namespace DravidorDevTools.FileFormats.TraceFiles
{
	[System.Flags]
	public enum TraceEventFlags
	{
		None = 0,
		Annotated = 1,
	}

	/// <summary>
	/// The icon of an event in a trace. Events store it as a number, so the values are fixed:
	/// 5 marks any other resume, 6 a plain event and 9 a recorded one.
	/// </summary>
	public enum TraceEventIcon
	{
		None = 0,
		LeftArrow = 1,
		RightHollowArrow = 2,
		RightArrow = 3,
		BlueFlag = 7,
	}

	/// <summary>
	/// The direction in which a trace reader moves.
	/// </summary>
	public enum ReadMode
	{
		Normal,
		Forward,
		Backward,
	}

	public enum RequestTarget
	{
		View,
		EventList,
	}

	public enum RequestSpecificity
	{
		Unspecified,
		Specified,
	}

	public enum TraceStreamKind
	{
		DebugEvents,
		ExpressionIndex,
		/// <summary>The values of the live watches recorded during the session.</summary>
		Variables,
	}
}
