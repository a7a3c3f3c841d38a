namespace Dravidor.DockingFramework
{
	/// <summary>
	/// The look of a tab header strip (TabHeaderTheme is the one the dock manager's theme holds).
	/// </summary>
	public interface ITabHeaderStyle
	{
	}
}
