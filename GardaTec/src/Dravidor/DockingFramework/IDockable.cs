namespace Dravidor.DockingFramework
{
	/// <summary>
	/// An element of the dock tree (a tab group, a split or a host) as the work area presents it.
	/// </summary>
	public interface IDockable
	{
	}
}
