namespace DravidorDevTools.Editor
{
	/// <summary>
	/// The kinds of change an editor document reports to its change log.
	/// </summary>
	public enum DocumentChange
	{
		None,
	}
}
