/*
 * Pairs a parent dock element with a dock context, and yields ancestors from that parent upward
 * through each DockPoint.Parent until one is null.
 */
using System.Collections.Generic;
using Dravidor.DockingFramework.Internal;

internal readonly struct DockLocation
{
	public DockElement Parent { get; }
	public DockContext Context { get; }

	public DockLocation(DockElement parent, DockContext context)
	{
		Parent = parent;
		Context = context;
	}

	public override string ToString() => $"{Parent} [{Context}]";

	public IEnumerable<DockElement> GetAncestors()
	{
		var p = Parent;
		while (p != null)
		{
			yield return p;
			p = p.DockPoint.Parent;
		}
	}
}
