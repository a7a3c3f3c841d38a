namespace DravidorDevTools.Tools
{
	/// <summary>
	/// The kind of a symbol or item as its icon shows it. Callers also cast stored numbers to it,
	/// so the values keep their numbers.
	/// </summary>
	public enum GeneralizedSymbolType
	{
		Unknown = 0,
		Namespace = 1,
		Function = 2,
		Array = 3,
		File = 4,
		BreakOrTracePoint = 5,
		WarningTask = 6,
	}
}
