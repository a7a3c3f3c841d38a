namespace Dravidor.Core.Tools
{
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
