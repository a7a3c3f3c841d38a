namespace Dravidor.Core.Tools
{
	/// <summary>
	/// The order in which subscribers of a change notification are called: Late handlers run
	/// after all Normal ones.
	/// </summary>
	public enum HandlerPriority
	{
		Normal,
		Late,
	}

	/// <summary>
	/// How a highlight added to an editor is shown. Activity highlights mark a place the program
	/// is working on rather than a static range.
	/// </summary>
	public enum HighlightMode
	{
		Normal,
		Activity,
	}
}
