namespace Dravidor.Core.Tools
{
	/// <summary>
	/// A tree node that knows the node it is listed under, so a view can walk up from it (null at
	/// the top).
	/// </summary>
	public interface IExpandableParent
	{
		IExpandableParent ParentExpandableNode { get; }
	}
}
