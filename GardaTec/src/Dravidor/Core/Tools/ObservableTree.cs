using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Trees;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// A node that an ObservableTree shows: the tree tells it which tree model lays it out, and
	/// walks its children.
	/// </summary>
	public interface ObservableTreeMember
	{
		TreeModel Tree { get; set; }
		IEnumerable<object> Children { get; }
	}

	/// <summary>
	/// The model of a tree view: its root nodes, the selected nodes, the filters that decide which
	/// nodes are shown, and batches of changes that the view sees as one. The tree controls lay it
	/// out as a TreeModel; the layout is redone when the roots or the children of a node laid out
	/// change, when a filter changes and when a batch ends, through RunThrottled, which a derived
	/// tree may throttle.
	/// </summary>
	public class TreeControl<T> : TreeModel where T : class
	{
		readonly bool _MultiSelect;
		readonly List<FilterableRoot<T>> _Filters = new List<FilterableRoot<T>>();
		int _DeferDepth;
		bool _RebuildPending;
		T _LastSelected;
		// The child lists of the nodes laid out, watched for nodes added or removed below the roots.
		readonly ConditionalWeakTable<INotifyCollectionChanged, object> _Watched = new ConditionalWeakTable<INotifyCollectionChanged, object>();

		public TreeControl()
			: this(false)
		{
		}

		/// <param name="multiSelect">The view may select several nodes at once.</param>
		public TreeControl(bool multiSelect)
			: this(new ChildCollection<T>(), multiSelect)
		{
		}

		TreeControl(ChildCollection<T> roots, bool multiSelect)
			: base(new LiveRoots(roots))
		{
			_MultiSelect = multiSelect;
			Nodes = roots;
			Nodes.CollectionChanged += (s, e) => Refresh();
		}

		/// <summary>The root nodes.</summary>
		public ChildCollection<T> Nodes { get; }

		public event EventHandler<SelectionChangedArgs<T, ISelectionContext>> SelectionChanged;

		/// <summary>Raised when the filters changed and the view must show other nodes.</summary>
		public event EventHandler FiltersChanged;

		/// <summary>The node being renamed in place, set by StartEditing; the view ends the edit by clearing it.</summary>
		public T EditedNode { get; set; }

		public new T GetSelectedItem() => SelectedNode as T;

		/// <summary>Selects <paramref name="node"/>, telling SelectionChanged's handlers who did it.</summary>
		public void Select(T node, ISelectionContext origin = null)
		{
			var old = GetSelectedItem();
			if (ReferenceEquals(old, node))
				return;
			_Origin = origin;
			try
			{
				SelectedNode = node;
			}
			finally
			{
				_Origin = null;
			}
		}

		ISelectionContext _Origin;

		protected override void OnPropertyChanged(string propertyName = null)
		{
			if (propertyName == nameof(SelectedNode))
			{
				var old = _LastSelected;
				_LastSelected = GetSelectedItem();
				base.OnPropertyChanged(propertyName);
				SelectionChanged?.Invoke(this, new SelectionChangedArgs<T, ISelectionContext>(old, _LastSelected, _Origin));
				return;
			}
			base.OnPropertyChanged(propertyName);
		}

		/// <summary>
		/// The node that the keyboard moves through while the focus stays elsewhere (the text box
		/// of a lookup dialog); the view shows it as the selection.
		/// </summary>
		public T GetHighlighted() => GetSelectedItem();

		public void Highlight(T node) => Select(node);

		/// <summary>Moves the highlight by <paramref name="offset"/> shown nodes (down for positive), stopping at the first and last.</summary>
		public void HighlightByOffset(int offset)
		{
			var shown = LinearNodeCollection.OfType<T>().Where(IsShown).ToList();
			if (shown.Count == 0)
				return;
			int index = shown.IndexOf(GetHighlighted());
			int next = index < 0 ? (offset > 0 ? 0 : shown.Count - 1) : Math.Clamp(index + offset, 0, shown.Count - 1);
			Highlight(shown[next]);
		}

		/// <summary>The selected nodes in the order the view reports them; only the selected node unless the tree is multi-select.</summary>
		public T[] GetAllSelectedItems()
		{
			var selected = GetSelectedItem();
			if (!_MultiSelect || SelectedItems == null || SelectedItems.Count == 0)
				return selected == null ? new T[0] : new[] { selected };
			return SelectedItems.OfType<T>().ToArray();
		}

		/// <summary>The node selected last, the one that has the focus.</summary>
		public T GetLastSelectedItem() => GetSelectedItem() ?? GetAllSelectedItems().LastOrDefault();

		/// <summary>Selects <paramref name="node"/> and starts renaming it in place.</summary>
		public void StartEditing(T node)
		{
			Select(node);
			EditedNode = node;
			OnPropertyChanged(nameof(EditedNode));
		}

		public void AddFilter(FilterableRoot<T> filter)
		{
			_Filters.Add(filter);
			filter.FilterChanged += (s, e) => OnFiltersChanged();
			OnFiltersChanged();
		}

		void OnFiltersChanged()
		{
			FiltersChanged?.Invoke(this, EventArgs.Empty);
			Refresh();
		}

		/// <summary>
		/// What the filters make of <paramref name="node"/>: the first result that hides it or
		/// shows it always, else the first that matches; Default when no filter has a say.
		/// </summary>
		public FilterResult ApplyFilters(T node)
		{
			var result = FilterResult.FromKind(FilterMatchKind.Default);
			foreach (var filter in _Filters)
			{
				if (filter.ShowAllNodes)
					continue;
				var r = filter.ApplyFilterToNode(node);
				if (!r.IsVisible || r.Kind == FilterMatchKind.ShowAlways)
					return r;
				if (result.Kind == FilterMatchKind.Default)
					result = r;
			}
			return result;
		}

		public bool IsShown(T node) => ApplyFilters(node).IsVisible;

		/// <summary>
		/// Holds back the layout of the tree while the returned scope is open; when the outermost
		/// scope closes, the tree is laid out once, unless <paramref name="skipRefresh"/> is set.
		/// </summary>
		public IDisposable DeferUpdates(bool skipRefresh)
		{
			_DeferDepth++;
			return new DeferScope(this, skipRefresh);
		}

		/// <summary>The nodes that were expanded at some time, or null if none was.</summary>
		/// <summary>True while the tree's contents are being (re)built; the views show the tree as loading.</summary>
		public bool IsBusy { get; private set; }

		public void SetBusy(bool busy)
		{
			if (IsBusy == busy)
				return;
			IsBusy = busy;
			OnPropertyChanged(nameof(IsBusy));
		}

		public T[] GetEverExpandedNodes()
		{
			var result = Walk(Nodes).OfType<INamedNode<T>>().Where(n => n.WasEverExpanded).OfType<T>().ToArray();
			return result.Length == 0 ? null : result;
		}

		/// <summary>Lays the tree out again, now or when the open update batch ends.</summary>
		public void Refresh()
		{
			if (_DeferDepth > 0)
			{
				_RebuildPending = true;
				return;
			}
			_RebuildPending = false;
			RunThrottled();
		}

		/// <summary>Lays the tree out again now; a derived tree may hold this back while changes come quickly.</summary>
		protected virtual void RunThrottled()
		{
			foreach (var member in Walk(Nodes).OfType<ObservableTreeMember>())
			{
				member.Tree = this;
				if (member.Children is INotifyCollectionChanged children && _Watched.TryAdd(children, null))
					children.CollectionChanged += (s, e) => Refresh();
			}
			Rebuild();
		}

		/// <summary>The first node, depth first, that has no children: the first message of a tree of grouped messages.</summary>
		public T GetFirstMessage() => Walk(Nodes).OfType<T>().FirstOrDefault(n => !(n is TreeNode tn && tn.HasChildren));

		static IEnumerable<object> Walk(IEnumerable<T> nodes)
		{
			foreach (var node in nodes.ToArray())
			{
				yield return node;
				if (node is ObservableTreeMember m)
					foreach (var c in Walk(m.Children.OfType<T>()))
						yield return c;
			}
		}

		sealed class DeferScope : IDisposable
		{
			TreeControl<T> _Tree;
			readonly bool _SkipRefresh;

			public DeferScope(TreeControl<T> tree, bool skipRefresh)
			{
				_Tree = tree;
				_SkipRefresh = skipRefresh;
			}

			public void Dispose()
			{
				var tree = _Tree;
				_Tree = null;
				if (tree == null)
					return;
				if (--tree._DeferDepth == 0 && tree._RebuildPending && !_SkipRefresh)
					tree.Refresh();
			}
		}

		/// <summary>The roots as the tree model enumerates them: the nodes the filters show, as they are now.</summary>
		sealed class LiveRoots : IEnumerable<TreeNode>
		{
			readonly ChildCollection<T> _Roots;

			public LiveRoots(ChildCollection<T> roots) => _Roots = roots;

			public IEnumerator<TreeNode> GetEnumerator() => _Roots.OfType<TreeNode>().GetEnumerator();

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		}
	}

	/// <summary>The tree model that the tool windows make with `new ObservableTree&lt;T&gt;(multiSelect)`.</summary>
	public class ObservableTree<T> : TreeControl<T> where T : class
	{
		public ObservableTree(bool multiSelect)
			: base(multiSelect)
		{
		}
	}
}
