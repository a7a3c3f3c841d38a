using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;

namespace DravidorDevTools.SymbolIndexes
{
	/// <summary>
	/// A symbol of the global symbol tree: named by its indexable name, keyed by the full name so
	/// that a later search can find the same node again. Its default order is by name, ignoring case.
	/// </summary>
	public abstract class DiscoveredGlobalSymbolNodeBase : TreeNodeBase<DiscoveredGlobalSymbolNodeBase>, IComparable<DiscoveredGlobalSymbolNodeBase>
	{
		readonly IndexableName _Name;

		protected DiscoveredGlobalSymbolNodeBase(IndexableName name)
			: base(name.GetShortName())
		{
			_Name = name;
			FullName = name.GetKey(KeyFormat.FullName);
		}

		/// <summary>
		/// A node that stands for no symbol (a note in the list), shown with the given text.
		/// </summary>
		protected DiscoveredGlobalSymbolNodeBase(string text)
			: base(text)
		{
			FullName = text ?? "";
		}

		/// <summary>
		/// The full name of the symbol, which identifies the node across searches.
		/// </summary>
		public readonly string FullName;

		/// <summary>
		/// Set for nodes made up only to hold the children of a name, with no symbol of their own.
		/// </summary>
		public bool UntypedSpeculativeNameTarget { get; protected set; }

		/// <summary>
		/// The indexable name (a copy: callers shorten it to walk up to the parent names).
		/// </summary>
		public IndexableName GetIndexableName() => _Name;

		public override bool HasChildren => GetChildren().Count > 0;

		public int CompareTo(DiscoveredGlobalSymbolNodeBase other) => StringComparer.OrdinalIgnoreCase.Compare(Name, other?.Name);
	}

	/// <summary>
	/// The last entry of a list of symbols that was cut at the most results a query may return:
	/// it tells the user that more symbols exist and that a filter finds them.
	/// </summary>
	public class PlaceholderNode : DiscoveredGlobalSymbolNodeBase
	{
		public PlaceholderNode()
			: base("More symbols exist; type a filter to find them")
		{
		}

		public override bool HasChildren => false;
	}

	/// <summary>
	/// Told when the user expands or collapses a symbol; Initial is set for the first expansion,
	/// when the children still have to be searched for.
	/// </summary>
	public interface INodeExpansionObserver
	{
		void OnExpansionChanged(ISymbolNodePresenter node, bool expanded, bool initial);
	}

	/// <summary>
	/// A symbol found in the index. Its children are searched for when the user first expands it,
	/// through the observer attached by the symbol window.
	/// </summary>
	public class ISymbolNodePresenter : DiscoveredGlobalSymbolNodeBase
	{
		INodeExpansionObserver _Observer;
		bool _ChildrenRequested;

		public ISymbolNodePresenter(ReferenceNode node, string query)
			: base(node.GetName())
		{
			IndexNode = node;
			Query = query;
		}

		/// <summary>
		/// The index node, from which the index lists the children.
		/// </summary>
		public readonly ReferenceNode IndexNode;

		/// <summary>
		/// The text searched for when the node was found, or null when browsing.
		/// </summary>
		public string Query { get; }

		public override bool HasChildren => true;

		public void SetObserver(INodeExpansionObserver observer) => _Observer = observer;

		public override void SetIsExpandedFromGUIThread(bool expanded, ExpandSource source)
		{
			bool wasExpanded = IsExpanded;
			base.SetIsExpandedFromGUIThread(expanded, source);
			if (wasExpanded == expanded)
				return;
			bool initial = expanded && !_ChildrenRequested && GetChildren().Count == 0;
			if (initial)
				_ChildrenRequested = true;
			_Observer?.OnExpansionChanged(this, expanded, initial);
		}
	}

	/// <summary>
	/// What a symbol search asks the index for: symbols matching a text, the children of one node,
	/// or the top level with the nodes the user expanded before.
	/// </summary>
	public class LookupRequest
	{
		IndexableName _Target;

		public LookupRequest(string query)
		{
			Query = query;
		}

		public LookupRequest(HashSet<string> expandedNodes)
		{
			ExpandedNodes = expandedNodes;
		}

		public LookupRequest(ISymbolNodePresenter parent)
		{
			Parent = parent;
		}

		/// <summary>The text to search for; null or empty lists symbols instead.</summary>
		public readonly string Query;

		/// <summary>The node whose children are listed, or null for the top level.</summary>
		public readonly ISymbolNodePresenter Parent;

		/// <summary>Full names of the nodes to expand in the results.</summary>
		public readonly HashSet<string> ExpandedNodes;

		/// <summary>The most results to return.</summary>
		public int MaxResults = int.MaxValue;

		/// <summary>The name of the symbol to select in the results.</summary>
		public IndexableName GetTarget() => _Target;

		public void SetTarget(IndexableName target) => _Target = target;

		/// <summary>
		/// Whether the search may already run on an index that is still being built: only a text
		/// search, which the user waits for.
		/// </summary>
		public bool HasQuery() => !string.IsNullOrEmpty(Query);
	}
}
