using System;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// Raised when an outline was rebuilt: the top-level nodes it holds now.
	/// </summary>
	public class OutlineUpdatedArgs : EventArgs
	{
		public OutlineUpdatedArgs(PresentableSemanticOutlineNode[] nodes)
		{
			Nodes = nodes;
		}

		public PresentableSemanticOutlineNode[] Nodes { get; }
	}

	/// <summary>
	/// A consistent view of an outline at one moment, as the outline diagnostics window walks it:
	/// nodes are opaque objects that the snapshot names, lists and locates.
	/// </summary>
	public interface IOutlineTransaction
	{
		object GetRoot();

		/// <summary>The child nodes, as an object[]; null for none.</summary>
		object GetChildren(object node);

		string GetName(object node);

		DravidorDevTools.Editor.Coordinates.SourceCoordinates GetLocation(object node);
	}
}
