/*
 * Runs a symbol lookup against an index context and hands the resulting tree to a callback on the
 * UI dispatcher. With a query, it searches by short name and rebuilds the hierarchy with
 * SymbolTreeBuilder, creating any missing parents. Without a query, it lists the children of the
 * requested parent, sorted by name. In both cases it then expands nodes named in the request or
 * lying on the target's path, loading their children from the session. A cancel flag stops the
 * expansion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.SymbolIndexes;
using DravidorDevTools.Tools;

public class SymbolSearch : IMessageSink, IDisposable {
    private readonly UiDispatcher dispatcher;
    private readonly Action<SymbolSearchResultEventArgs> resultsCallback;
    private readonly LookupRequest request;
    private bool cancelled;
    private bool truncated;
    public LookupRequest Request => request;

    public SymbolSearch(UiDispatcher dispatcher, LookupRequest request, Action<SymbolSearchResultEventArgs> resultsCallback) {
        this.dispatcher = dispatcher;
        this.request = request;
        this.resultsCallback = resultsCallback;
    }

    /// <summary>
    /// Non-final contexts are handled only when the request has a query, and IsFinal is passed on
    /// to the callback. Truncation is flagged when the count reaches MaxResults, for example when
    /// MaxResults is 100 and 100 nodes come back.
    /// </summary>
    public void Handle(IndexContext context) {
        if (!context.IsFinal && !Request.HasQuery())
            return;
        string query = Request.Query;
        ReferenceNode[] referenceNodes;
        DiscoveredGlobalSymbolNodeBase[] results;
        if (query != null && query != "") {
            context.SetStatus(new StatusReport("Searching symbols...", -1));
            referenceNodes = context.operation.SearchByShortName(query, Request.MaxResults);
            IsTruncated = referenceNodes.Length >= Request.MaxResults;
            DiscoveredGlobalSymbolNodeBase[] symbols = referenceNodes.Select(node => new ISymbolNodePresenter(node, query)).ToArray();
            SymbolTreeBuilder treeBuilder = new SymbolTreeBuilder(symbols);
            results = treeBuilder.Roots.ToArray();
        } else {
            context.SetStatus(new StatusReport("Loading symbols...", -1));
            bool hasPrefix = Request.Parent?.IndexNode != null;
            // Only the top level is capped at MaxResults; children of a parent node are loaded
            // with no limit.
            referenceNodes = context.operation.GetChildren(Request.Parent?.IndexNode, !hasPrefix ? Request.MaxResults : int.MaxValue);
            IsTruncated = referenceNodes.Length >= Request.MaxResults;
            // Nodes whose name is not valid are left out, and the rest are ordered by Name,
            // ignoring case.
            ISymbolNodePresenter[] symbols = referenceNodes.Where(node => node.GetName().IsValid()).Select(node => new ISymbolNodePresenter(node, null)).ToArray();
            results = symbols.OrderBy(node => node.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        if (Request.ExpandedNodes != null || Request.GetTarget().IsValid()) {
            foreach (var child in results)
                ExpandMatchingNodes(context.operation, child, Request.ExpandedNodes, Request.GetTarget(), 0, true);
        }
        // Results are delivered through the dispatcher, so the callback runs there rather than on
        // the calling thread.
        dispatcher.Async(delegate {
            resultsCallback?.Invoke(new SymbolSearchResultEventArgs(this, results, context.IsFinal));
        }, default(DispatchPriority));
    }

    /// <summary>
    /// Depth-first walk from a result node. A node is expanded when its full name is in
    /// expandedNames, or when its name component at this depth matches the target. The target check
    /// applies only while every ancestor matched and stops short of the last component: for target
    /// A.B.C, depth 0 checks A, depth 1 checks B, and C is not expanded. An unexpanded node is
    /// expanded once, loads all its children with no limit and sorts them; the walk then continues
    /// into every child.
    /// </summary>
    private void ExpandMatchingNodes(IndexSession session, DiscoveredGlobalSymbolNodeBase node, HashSet<string> expandedNames, IndexableName prefix, int depth = 0, bool parentMatched = true) {
        if (IsCancelled) throw new OperationCanceledException();
        bool matchesPrefix = false;
        if (parentMatched && depth < prefix.UsedComponentCount - 1)
            matchesPrefix = node.GetIndexableName().ComponentMatches(prefix, depth);
        ChildCollectionAccess<DiscoveredGlobalSymbolNodeBase, TextHighlightKind> children = node;
        INamedNode<DiscoveredGlobalSymbolNodeBase> namedNode = node;
        ISymbolNodePresenter presenter = node as ISymbolNodePresenter;
        if (presenter != null && presenter.IndexNode != null) {
            if (((expandedNames?.Contains(node.FullName) ?? false) | matchesPrefix) && !namedNode.GetIsExpanded()) {
                namedNode.SetIsExpandedFromGUIThread(true, default(ExpandSource));
                foreach (ReferenceNode child in DataExtensions.EnsureNotNull<ReferenceNode>(session.GetChildren(presenter.IndexNode, int.MaxValue)))
                    ((ICollection<DiscoveredGlobalSymbolNodeBase>)children.GetChildren()).Add(new ISymbolNodePresenter(child, null));
                children.GetChildren().Sort(null);
            }
        }
        foreach (DiscoveredGlobalSymbolNodeBase child in (IEnumerable<DiscoveredGlobalSymbolNodeBase>)children.GetChildren())
            ExpandMatchingNodes(session, child, expandedNames, prefix, depth + 1, matchesPrefix);
    }

    public bool IsCancelled {
        get => cancelled;
        private set => cancelled = value;
    }
    public bool IsTruncated {
        get => truncated;
        private set => truncated = value;
    }

    /// <summary>
    /// Sets the flag read by ExpandMatchingNodes and raises Closed; Dispose sets the same flag
    /// without raising Closed.
    /// </summary>
    public void Cancel() {
        IsCancelled = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public event TypedEventHandler<IMessageSink, EventArgs> Closed;

    public void Dispose() => IsCancelled = true;

    public class SymbolSearchResultEventArgs {
        public readonly SymbolSearch Owner;
        public readonly DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase[] Symbols;
        public readonly bool IsFinal;
        public SymbolSearchResultEventArgs(SymbolSearch owner, DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase[] symbols, bool isFinal) {
            Owner = owner;
            Symbols = symbols;
            IsFinal = isFinal;
        }
    }
}
/// <summary>
/// Turns a flat list of matches into a tree by name components, creating GlobalSymbolNode parents
/// for levels that are not in the list. It then sorts the roots by Name, ignoring case, and sorts
/// every child list in its default order. When full names are duplicated, the lookup table keeps
/// the last node.
/// </summary>
public class SymbolTreeBuilder {
    public readonly List<DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase> Roots = new List<DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase>();
    public SymbolTreeBuilder(DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase[] symbols) {
        Dictionary<string, DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase> dictionary = new Dictionary<string, DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase>();
        foreach (DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase child in symbols)
            dictionary[child.FullName] = child;
        foreach (DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase symbol in symbols)
            AddToTree(dictionary, symbol);
        Roots.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name));
        foreach (DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase root in Roots)
            SortChildren(root);
    }

    private void SortChildren(DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase node) {
        ChildCollectionAccess<DiscoveredGlobalSymbolNodeBase, TextHighlightKind> children = node;
        children.GetChildren().Sort(null);
        foreach (DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase child in (IEnumerable<DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase>)children.GetChildren())
            SortChildren(child);
    }
    /// <summary>
    /// Dropping the last component gives the parent's name, and a node with one component becomes a
    /// root. A missing parent is created, stored under its key so later siblings share it, and
    /// attached recursively. For A.B.C with neither A.B nor A in the list, A.B and then A are
    /// created, A becomes a root, and C is added under A.B.
    /// </summary>
    private void AddToTree(Dictionary<string, DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase> nodesByKey, DravidorDevTools.SymbolIndexes.DiscoveredGlobalSymbolNodeBase node) {
        IndexableName name = node.GetIndexableName();
        if (--name.UsedComponentCount <= 0) {
            Roots.Add(node);
            return;
        }
        DiscoveredGlobalSymbolNodeBase parent;
        if (!nodesByKey.TryGetValue(name.GetKey(KeyFormat.FullName), out parent)) {
            string key = name.GetKey(KeyFormat.FullName);
            GlobalSymbolNode created = new GlobalSymbolNode(name);
            parent = created;
            nodesByKey[key] = created;
            AddToTree(nodesByKey, parent);
        }
        ((ICollection<DiscoveredGlobalSymbolNodeBase>)parent.GetChildren()).Add(node);
    }
}
