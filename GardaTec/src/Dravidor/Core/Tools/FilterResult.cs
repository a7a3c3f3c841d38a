using System;

namespace Dravidor.Core.Tools
{
	/// <summary>How a tree node fares against a filter.</summary>
	public enum FilterMatchKind
	{
		/// <summary>No filter applies to the node: it is shown as it is.</summary>
		Default,
		NoFilter = Default,
		/// <summary>The node matches the filter.</summary>
		Match,
		Matched = Match,
		/// <summary>The node does not match; it stays only as the parent of a child that does.</summary>
		NoMatch,
		/// <summary>The node is hidden.</summary>
		Hide,
		Hidden = Hide,
		/// <summary>The node is shown whatever the other filters say.</summary>
		ShowAlways,
		Show = ShowAlways,
		/// <summary>The node is shown only while its own filter is off.</summary>
		LimitedToFilter,
		/// <summary>The node is shown only while the filter of its owner is off.</summary>
		LimitedToOwnerFilter,
		/// <summary>The filter named an entity ID that is not this node's.</summary>
		EntityIdNotMatched,
		/// <summary>The filter matched an ID of one of the node's children.</summary>
		ChildIdMatch,
	}

	/// <summary>Further qualifiers of a filter result.</summary>
	[Flags]
	public enum FilterFlags2
	{
		None = 0,
		/// <summary>The node passes the result of its parent's filter on to its children.</summary>
		TransparentToBaseFilter = 1,
		/// <summary>The node is shown only while its parent is.</summary>
		LimitedToParentFilter = 2,
		/// <summary>The node is the body of its parent.</summary>
		LimitedToBody = 4,
	}

	/// <summary>The outcome of applying a filter to a tree node.</summary>
	public struct FilterResult
	{
		public FilterMatchKind Kind;
		public FilterFlags2 Flags;

		public FilterResult(FilterMatchKind kind, FilterFlags2 flags)
		{
			Kind = kind;
			Flags = flags;
		}

		public static FilterResult FromKind(FilterMatchKind kind) => new FilterResult(kind, FilterFlags2.None);

		/// <summary>False for a node the filter hides, or one that does not match it.</summary>
		public bool IsVisible => Kind != FilterMatchKind.Hide && Kind != FilterMatchKind.NoMatch && Kind != FilterMatchKind.EntityIdNotMatched;

		public override string ToString() => Flags == FilterFlags2.None ? Kind.ToString() : Kind + " (" + Flags + ")";
	}
}
