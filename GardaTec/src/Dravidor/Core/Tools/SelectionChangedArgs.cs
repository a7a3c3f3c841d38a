using System;

namespace Dravidor.Core.Tools
{
	/// <summary>What the selection of a tree was changed from and to, and who changed it (null for the user).</summary>
	public class SelectionChangedArgs<T, TOrigin> : EventArgs
	{
		public readonly T Old;
		public readonly T New;
		public readonly TOrigin Origin;

		public SelectionChangedArgs(T oldItem, T newItem, TOrigin origin)
		{
			Old = oldItem;
			New = newItem;
			Origin = origin;
		}
	}

	/// <summary>The party that changed a selection, so that it can tell its own changes from others'.</summary>
	public interface ISelectionContext
	{
	}

	/// <summary>A filter that a tree applies to each of its nodes; FilterChanged makes the tree apply it again.</summary>
	public interface FilterableRoot<T>
	{
		/// <summary>True while the filter would show every node, so the tree need not ask.</summary>
		bool ShowAllNodes { get; }
		event EventHandler FilterChanged;
		FilterResult ApplyFilterToNode(T node);
	}
}
