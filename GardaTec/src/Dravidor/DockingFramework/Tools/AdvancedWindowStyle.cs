namespace Dravidor.DockingFramework.Tools
{
	/// <summary>
	/// The frame of a floating dock window: a normal window, a tool window, or no frame while it
	/// follows the mouse.
	/// </summary>
	public enum AdvancedWindowStyle
	{
		Normal,
		Borderless,
		ToolWindow,
	}
}
