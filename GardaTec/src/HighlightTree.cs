/*
 * Builds a tree of named categories whose nodes carry arrays of highlight setting nodes, tracks
 * unsaved edits across attached settings and counts search matches per node. A tree comes either
 * from the static Build, which splits registry keys on backslashes, or from a TreeBuilder fed path
 * arrays and finished with Complete. Both create nodes under a hidden root named "-", and the
 * root's children, sorted case-insensitively, become RootNodes. Every SearchTreeNode adds itself
 * to the tree's flat node list when constructed, and CountMatches walks that list. A change in any
 * attached setting marks the tree dirty; CommitChanges commits the dirty settings and clears the
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;

public class HighlightTree
{
    private bool _IsDirty;
    private SearchTreeNode[] _RootNodes;

    private void AttachSetting(SettingNode setting)
    {
        Items.Add(setting);
        setting.Changed += OnSettingChanged;
    }

    public bool IsDirty
    {
        get => _IsDirty;
        private set
        {
            // Changed fires only on a real transition, so repeated edits after the first raise it
            // once until the next commit.
            if (_IsDirty == value)
                return;
            _IsDirty = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Raised when the unsaved-changes state of the tree changes.
    /// </summary>
    public event Action Changed;

    public SearchTreeNode[] RootNodes
    {
        get => _RootNodes;
        private set => _RootNodes = value;
    }

    public void CommitChanges()
    {
        foreach (var setting in Items)
            if (setting.IsDirty)
                setting.Commit();
        // Set only after every dirty setting has committed; this raises Changed if the tree had
        // been dirty.
        IsDirty = false;
    }

    /// <summary>
    /// Sums the counts of every node, including nested ones and the unnamed root. Nodes with no
    /// highlights add nothing; an empty search makes the total null. Each node's cached count is
    /// refreshed even after the total has become null.
    /// </summary>
    public int? CountMatches(string searchText)
    {
        int? result = 0;
        // _AllNodes holds the hidden root and every nested node, not only RootNodes.
        foreach (var node in _AllNodes)
        {
            var count = node.UpdateMatchCount(searchText);
            // Example: with search "ab" and node counts 2, null and 3, the total is 5.
            if (result.HasValue && count.HasValue)
                result += count;
            else if (string.IsNullOrEmpty(searchText))
                result = null;
        }
        return result;
    }

    public SearchTreeNode FindNode(string[] path)
    {
        // An empty path leaves node null, so it yields null just as a null path does.
        SearchTreeNode node = null;
        if (path == null) return null;

        var nodes = RootNodes;
        foreach (var segment in path)
        {
            node = nodes?.FirstOrDefault(r => r.Name == segment);
            if (node == null)
                return null;
            // The next segment is matched only against this node's direct children.
            nodes = node.GetChildren().ToArray();
        }

        return node;
    }

    public void CollectNodes(ChildCollection<SettingNode.NodeBase> target)
    {
        foreach (var root in RootNodes)
            AddNodeTree(root, target);
    }

    private static void AddNodeTree(SearchTreeNode node, ChildCollection<SettingNode.NodeBase> target)
    {
        // Each search node is mirrored as a new category node, with its nested categories added
        // before its own highlight nodes.
        var category = new SettingNode.CategoryNode(node.Name);
        ((ICollection<SettingNode.NodeBase>)target).Add(category);

        var categoryChildren = category.GetChildren();
        foreach (var child in node.GetChildren())
            AddNodeTree(child, categoryChildren);

        var highlights = node.Highlights;
        if (highlights != null)
            categoryChildren.AddRange(highlights);
    }

    internal readonly List<SettingNode> Items = new List<SettingNode>();
    private readonly List<SearchTreeNode> _AllNodes = new List<SearchTreeNode>();

    private void OnSettingChanged(SettingNode sender, EventArgs e)
    {
        IsDirty = true;
    }

    public class SearchTreeNode : TreeNodeBase<SearchTreeNode>
    {
        private SettingNode.NodeBase[] _Highlights;
        private HighlightTree _Tree;
        private int? _MatchCount;
        private readonly SearchTreeNode _Parent;

        public SettingNode.NodeBase[] Highlights
        {
            get => _Highlights;
            private set => _Highlights = value;
        }

        public int? MatchCount
        {
            get => _MatchCount;
            private set => _MatchCount = value;
        }

        public SearchTreeNode Parent => _Parent;

        public void SetHighlights(SettingNode.NodeBase[] highlights)
        {
            // The first non-null array wins; later calls for the same node are ignored.
            if (Highlights != null)
                return;
            Highlights = highlights;
        }

        private Dictionary<string, SearchTreeNode> _PendingChildren = new Dictionary<string, SearchTreeNode>();

        public SearchTreeNode(HighlightTree tree, SearchTreeNode parent, string name) : base(name)
        {
            _Tree = tree;
            _Tree._AllNodes.Add(this);
            _Parent = parent;
        }

        internal void RegisterChild(SearchTreeNode child)
        {
            // Dictionary.Add throws on a duplicate name, which is why GetOrAddChild checks the
            // pending map first.
            _PendingChildren.Add(child.Name, child);
        }

        private void SortChildren()
        {
            var sorted = _PendingChildren
                .Select(kv => kv.Value)
                .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var child in sorted)
            {
                child.SortChildren();
                ((ICollection<SearchTreeNode>)GetChildren()).Add(child);
            }
            // Once sorted, the pending map is gone, so GetOrAddChild on this node would throw.
            // Every node must be added before TakeChildren runs.
            _PendingChildren = null;
        }

        internal SearchTreeNode[] TakeChildren()
        {
            SortChildren();
            var children = GetChildren().ToArray();
            ((ICollection<SearchTreeNode>)GetChildren()).Clear();
            return children;
        }

        internal SearchTreeNode GetOrAddChild(string name)
        {
            SearchTreeNode existing;
            if (_PendingChildren.TryGetValue(name, out existing))
                return existing;

            var child = new SearchTreeNode(_Tree, this, name);
            RegisterChild(child);
            return child;
        }

        public string[] GetPath()
        {
            var names = new List<string>();
            // The walk stops at the node whose Parent is null, so the hidden root's name is left
            // out and the result fits FindNode, which starts at RootNodes.
            for (var node = this; node.Parent != null; node = node.Parent)
                names.Add(node.Name);
            names.Reverse();
            return names.ToArray();
        }

        private int CountMatchingNodes(string searchText)
        {
            int count = 0;
            // Example: search "col" matching names "Color" and "Background color" gives 2, since
            // the test is a case-insensitive substring check.
            foreach (var highlight in Highlights ?? new SettingNode.NodeBase[0])
            {
                foreach (var node in highlight.GetAllNodes(true))
                {
                    var name = node.Name;
                    if (name != null && name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                        count++;
                }
            }
            return count;
        }

        internal int? UpdateMatchCount(string searchText)
        {
            if (string.IsNullOrEmpty(searchText) || Highlights == null)
                MatchCount = null;
            else
                MatchCount = CountMatchingNodes(searchText);

            // Raised on every update, because the count suffix shown in HighlightBlocks may have
            // changed.
            OnPropertyChanged("HighlightBlocks");
            return MatchCount;
        }

        public override ColoredTextBlockCollection HighlightBlocks
        {
            get
            {
                // Null and zero counts both fall through here, because the lifted comparison is
                // false for null.
                if (!(MatchCount > 0))
                    return base.HighlightBlocks;

                // Example: a node named Editor with MatchCount 3 shows "Editor (3)". When the base
                // has no blocks, one is built from the name.
                return (base.HighlightBlocks ?? new ColoredTextBlockCollection(typeof(TextHighlightKind), new[] { this.Name }))
                    .WithExtraBlocks(new[] { new ColoredTextBlock(string.Format(" ({0})", MatchCount), 0, 0) });
            }
        }

        public override FilterResult ApplyTextFilter(string filter)
        {
            // A node with any match passes the filter even if its own name does not match.
            if (MatchCount > 0)
                return FilterResult.FromKind(FilterMatchKind.Matched);
            return base.ApplyTextFilter(filter);
        }
    }

    public class TreeBuilder
    {
        private readonly HighlightTree _Tree;
        private SearchTreeNode _Root;

        /// <summary>
        /// Sets up the same hidden root as Build, but for adding entries one at a time with
        /// AddEntry.
        /// </summary>
        public TreeBuilder()
        {
            _Tree = new HighlightTree();
            _Root = new SearchTreeNode(_Tree, null, "-");
        }

        public static HighlightTree Build(List<SettingNode> settings, Dictionary<string, SettingsRegistry> registries)
        {
            var tree = new HighlightTree();
            var root = new SearchTreeNode(tree, null, "-");

            foreach (var entry in registries)
            {
                var nodes = entry.Value.GetNodes(false);
                // Registries with no nodes create no path, so no empty category appears for them.
                if (nodes.Length != 0)
                {
                    var path = entry.Key.Split('\\');
                    var node = root;
                    foreach (var segment in path)
                        node = node.GetOrAddChild(segment);
                    node.SetHighlights(nodes);
                }
            }

            // Every setting is attached whether or not a registry path refers to it.
            foreach (var setting in settings)
                tree.AttachSetting(setting);

            tree.RootNodes = root.TakeChildren();
            return tree;
        }

        public void AddEntry(string[] path, SettingNode setting, SettingNode.NodeBase[] nodes)
        {
            var node = _Root;
            foreach (var segment in path)
                node = node.GetOrAddChild(segment);
            node.SetHighlights(nodes);
            // Each call attaches the setting again, so passing one setting twice adds it to Items
            // twice and subscribes it twice.
            _Tree.AttachSetting(setting);
        }

        public HighlightTree Complete()
        {
            // Call this once, after all AddEntry calls, since sorting closes the root to new
            // children.
            _Tree.RootNodes = _Root.TakeChildren();
            return _Tree;
        }
    }
}
