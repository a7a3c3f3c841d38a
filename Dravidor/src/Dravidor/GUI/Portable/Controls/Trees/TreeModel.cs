using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Controls.Trees
{
    /// <summary>
    /// A tree as the tree controls show it: the nodes in display order (the children of expanded
    /// nodes follow their parent), the selected node, and where each node stands for drawing the
    /// tree lines. The display order is rebuilt when a node raises PropertyChanged for IsExpanded.
    /// </summary>
    public class TreeModel : NotifyPropertyChangedImpl
    {
        readonly IEnumerable<TreeNode> _roots;
        readonly ObservableCollection<object> _linear = new ObservableCollection<object>();
        readonly Dictionary<TreeNode, TreeHierarchyItemLayout> _layouts = new Dictionary<TreeNode, TreeHierarchyItemLayout>();
        readonly HashSet<INotifyPropertyChanged> _observed = new HashSet<INotifyPropertyChanged>();
        object _selectedNode;

        /// <summary>The roots are read again at each Rebuild, so a live collection may be passed.</summary>
        public TreeModel(IEnumerable<TreeNode> roots)
        {
            _roots = roots ?? Enumerable.Empty<TreeNode>();
            Rebuild();
        }

        public IEnumerable LinearNodeCollection => _linear;

        public object SelectedNode
        {
            get => _selectedNode;
            set
            {
                _selectedNode = value;
                OnPropertyChanged();
            }
        }

        public IList SelectedItems { get; private set; } = new object[0];

        public object GetSelectedItem() => SelectedNode;

        /// <summary>Called by the controls when the user changed the selection.</summary>
        public void NotifySelectionChanged(IList selectedItems)
        {
            SelectedItems = selectedItems?.Cast<object>().ToArray() ?? new object[0];
            OnPropertyChanged(nameof(SelectedItems));
        }

        /// <summary>Where <paramref name="node"/> stands in the tree as it is shown now.</summary>
        public TreeHierarchyItemLayout GetLayout(TreeNode node) => _layouts.TryGetValue(node, out var l) ? l : default;

        /// <summary>Lays the tree out again, after nodes were added, removed, expanded or collapsed.</summary>
        public void Rebuild()
        {
            foreach (var o in _observed)
                o.PropertyChanged -= OnNodeChanged;
            _observed.Clear();
            _layouts.Clear();
            var order = new List<object>();
            AddLevel(_roots.ToList(), 0, 0, order, true);
            _linear.Clear();
            foreach (var n in order)
                _linear.Add(n);
        }

        void AddLevel(IList<TreeNode> nodes, int depth, long continuing, List<object> order, bool isTop)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                bool last = i == nodes.Count - 1, first = isTop && i == 0;
                var kind = last ? (first ? TreeHierarchyItemLayout.TreeMarginElementKind.Blank : TreeHierarchyItemLayout.TreeMarginElementKind.UpperHalfStanding)
                                : (first ? TreeHierarchyItemLayout.TreeMarginElementKind.LowerHalfStanding : TreeHierarchyItemLayout.TreeMarginElementKind.StraightLine);
                _layouts[node] = new TreeHierarchyItemLayout { TreeDepth = depth, Kind = kind, HasChildren = node.HasChildren, HasInboundLine = !first, ContinuingDepthMask = continuing };
                order.Add(node);
                if (node is INotifyPropertyChanged npc && _observed.Add(npc))
                    npc.PropertyChanged += OnNodeChanged;
                if (node.HasChildren && node is IExpandable e && e.GetIsExpanded())
                    AddLevel(node.Children?.ToList() ?? new List<TreeNode>(), depth + 1, last ? continuing : continuing | (1L << depth), order, false);
            }
        }

        void OnNodeChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IExpandable.IsExpanded))
                Rebuild();
        }
    }
}
