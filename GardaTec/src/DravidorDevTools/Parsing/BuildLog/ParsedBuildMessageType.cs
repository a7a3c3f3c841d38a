namespace DravidorDevTools.Parsing.BuildLog
{
	/// <summary>The severity of a message parsed from a build log.</summary>
	public enum ParsedBuildMessageType
	{
		Message,
		Note,
		Warning,
		Error,
	}
}
