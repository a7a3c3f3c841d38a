/*
 * Presents editable snippet sheets as a sortable, observable tree of group and leaf nodes.
 * SnippetTreeBuilder loads sheet groups into nodes, merging same-named entries per child
 * collection. Add, remove and move operations keep the owner's Changed event and the group-first
 * ordering up to date. Saving goes the other way: each SnippetNodeBase writes itself into a
 * SnippetSheetBuilder for one scope, and empty groups are left out. Subclasses supply the title,
 * node creation and the leaf node type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using ObroVex.GUI.Models;
using Dravidor.Core.Trees.Presentable;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;
using System.Windows;

public abstract partial class SnippetTreeViewModel : NotifyPropertyChangedImpl
{
	private readonly ObservableTree<SnippetTreeNode> _Tree = new ObservableTree<SnippetTreeNode>(true);
	private readonly AIEditingEngine _ctx;
	private readonly LanguageOption[] _LanguageFilters;
	private readonly bool _HasWorkspace;
	public abstract string Title { get; }
	public SnippetTreeViewModel(AIEditingEngine ctx)
	{
		_ctx = ctx;
		// The sorted known languages are preceded by an "All languages" option whose value is
		// null, so index 0 always stands for no filter.
		_LanguageFilters = (ctx.WorkspaceServices.GetKnownProgrammingLanguages().OrderBy(x => x.DisplayName.ToUpper())).PrependSlow(new LanguageOption(null, "All languages")).ToArray();
		_HasWorkspace = ctx.UserDataFolder.Workspace != null;
	}

	public ObservableTree<SnippetTreeNode> Tree { get => _Tree; }

	/// <summary>
	/// Orders a child collection with group nodes ahead of other nodes, then by name ignoring case;
	/// for example "b", a group "Z" and "A" become "Z", "A", "b".
	/// </summary>
	public void SortChildren(ChildCollection<SnippetTreeNode> items, bool sortGroupsFirst)
	{
		items.Sort((a, b) => 
		{
			if (a is IGroupNode && !(b is IGroupNode))
				return -1;
			if (!(a is IGroupNode) && b is IGroupNode)
				return 1;
			return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
		});
		// When the flag is true, sorting recurses into every child that has more than one child of
		// its own; otherwise only this level is sorted.
		if (sortGroupsFirst)
		{
			foreach (var i in items)
			{
				if (i.GetChildren().Count > 1)
					SortChildren(i.GetChildren(), sortGroupsFirst);
			}
		}
	}

	public event EventHandler Changed;

	public void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

	public virtual void OnInitialized()
	{
	}
	/// <summary>
	/// New nodes go into the group nearest to the selection, or at the root when nothing is
	/// selected or no group lies above the selected node.
	/// </summary>
	public void AddItem(ItemType2 ItemType)
	{
		var sel = Tree.GetSelectedItem();
		// Climbs from a selected leaf to its nearest group ancestor; a selected group is used as
		// it is.
		while (sel != null && !(sel is IGroupNode))
			sel = sel.GetParent();
		using (Tree.DeferUpdates(false))
		{
			SnippetTreeNode item = CreateNode(ItemType, sel);
			item.NotifyIfContextMenuContentMightHaveChanged();
			RaiseChanged();

			// A null group means the root collection, so the new node becomes a top-level entry.
			var list = sel?.GetChildren() ?? Tree.Nodes;
			list.Add(item);
			// Only this level is re-sorted, which places the new node among its siblings before it
			// is selected.
			SortChildren(list, false);
			item.OnDocumentChanged(NodeState.Default);
			Tree.Select(item);
		}
	}

	protected abstract SnippetTreeNode CreateNode(ItemType2 itemType, SnippetTreeNode selectedItem);

	protected EditableSnippetScope GetEditScope()
	{
		if (HasWorkspace)
			return EditableSnippetScope.Global;
		return EditableSnippetScope.Global;
	}

	public LanguageOption[] LanguageFilters2 => _LanguageFilters;
	public bool HasWorkspace => _HasWorkspace;
	protected virtual void OnNodeStateChanged(SnippetTreeNode item, bool? newEnabledValue, bool isLoading)
	{

	}

	public class SnippetTreeNode : TreeNodeBase3<SnippetTreeNode, TextHighlightKind>, IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
	{
		private readonly SnippetTreeViewModel _owner;

		public SnippetTreeNode(string Name, SnippetTreeViewModel inv, SnippetTreeNode Parent = null) : base(TextHighlightKind.Name, Name, Parent)
		{
			_owner = inv;
		}
		protected override void OnCheckStateChanged(bool? newEnabledValue, bool isLoading)
		{
			_owner.OnNodeStateChanged(this, newEnabledValue, isLoading);
		}
		/// <summary>
		/// Detaches the node from its parent's children, or from the root collection for a
		/// top-level node, then clears its parent link.
		/// </summary>
		public override void Remove2()
		{
			if (GetParent() != null)
				GetParent().GetChildren().Remove(this);
			else
				_owner.Tree.Nodes.Remove(this);
			_owner.RaiseChanged();
			base.SetParent(null);
		}
		/// <summary>
		/// Moves this node into the group that holds the target, or into the target itself if it is
		/// a group.
		/// </summary>
		public override void MoveTo(IEditableTreeNode node)
		{
			SnippetTreeNode parentGroup = null;
			SnippetTreeNode firstItemUp = null;
			// Returns without change when the target is this node or one of its descendants, since
			// that move would make the node its own ancestor.
			for (var n = node as SnippetTreeNode; n != null; n = n.GetParent())
				if (n == this)
					return;
			// Walks up from the target: parentGroup becomes the first group met, and firstItemUp
			// the last non-group node passed, which is the ancestor lying directly inside
			// parentGroup. Dropping on technique T in group G gives G and T.
			for (var n = node as SnippetTreeNode; n != null; n = n.GetParent())
			{
				if (n is IGroupNode)
				{
					parentGroup = n;
					break;
				}
				firstItemUp = n;
			}
			var list = parentGroup?.GetChildren() ?? _owner.Tree.Nodes;

			int index = -1;
			if (firstItemUp != null)
				index = list.IndexOf(firstItemUp);
			// With no sibling to insert before, for example when the target is a group,
			// int.MaxValue is passed as the insert position.
			if (index < 0)
				index = int.MaxValue;
			using (_owner.Tree.DeferUpdates(false))
			{

				Remove2();
				list.Insert(index, this);
				base.SetParent(parentGroup);
				_owner.RaiseChanged();
				// The list is re-sorted after insertion, so the final position follows the
				// group-first name order.
				_owner.SortChildren(list, false);
			}

		}
	}

	/// <summary>
	/// Gathers the child groups and leaf items written for one group during a save; Build stores
	/// them as arrays on the group and returns it.
	/// </summary>
	protected class SnippetSheetBuilder<T> 
	{
		private AISnippetSheet<T>.Group _group;
		public readonly EditableSnippetScope scope;
		public List<AISnippetSheet<T>.Group> nestedGroups = new List<AISnippetSheet<T>.Group>();
		public List<AISnippetSheet<T>.LeafItem> leafItems = new List<AISnippetSheet<T>.LeafItem>();
		public SnippetSheetBuilder(AISnippetSheet<T>.Group group, EditableSnippetScope scope)
		{
			_group = group;
			this.scope = scope;
		}
		public AISnippetSheet<T>.Group Build()
		{
			var group = _group;
			group.NestedGroups = nestedGroups.ToArray();
			group.Items = leafItems.ToArray();
			return group;
		}
	}

	protected abstract class SnippetNodeBase<T> : SnippetTreeNode
	{
		public abstract void WriteBack(SnippetSheetBuilder<T> itemBuilder);

		public SnippetNodeBase(string Name, SnippetTreeViewModel ctx, SnippetTreeNode parent) : base(Name, ctx, parent)
		{
		}

		/// <summary>
		/// Depth-first search through this node's children of the same sheet type; it returns the
		/// first non-null match, or null when no descendant matches.
		/// </summary>
		public virtual SnippetTreeNode FindNode(SnippetTreeNode item)
		{
			foreach (var i in GetChildren().OfType<SnippetNodeBase<T>>())
			{
				var result = i.FindNode(item);
				if (result != null)
					return result;
			}
			return null;
		}
	}

	/// <summary>Marks the group nodes of the tree (of any sheet type), which sort before the entries.</summary>
	protected interface IGroupNode
	{
	}

	protected class SnippetGroupNode<T> : SnippetNodeBase<T>, IGroupNode
	{
		private AISnippetSheet<T>.Group _group;
		public SnippetGroupNode(SnippetTreeViewModel ctx, AISnippetSheet<T>.Group group, SnippetTreeNode parent) : base(group.Name ?? "", ctx, parent)
		{
			_group = group;
		}
		public override object Icon => AISnippetIcons.Folder;

		/// <summary>
		/// Writes the group's children into a new builder that uses the same scope; a group with
		/// nothing written for that scope is left out, so a group holding only workspace techniques
		/// is not saved to the global sheet.
		/// </summary>
		public override void WriteBack(SnippetSheetBuilder<T> itemBuilder)
		{
			_group.Name = Name;
			var newGroupBuilder = new SnippetSheetBuilder<T>(_group, itemBuilder.scope);

			foreach (var i in GetChildren())
			{
				if (i is SnippetNodeBase<T> editableNode)
					editableNode.WriteBack(newGroupBuilder);
			}
			if (newGroupBuilder.nestedGroups.Count == 0 && newGroupBuilder.leafItems.Count == 0)
				return;
			itemBuilder.nestedGroups.Add(newGroupBuilder.Build());
		}
	}


	protected abstract class SnippetTreeBuilder<T>
	{
		private readonly SnippetTreeViewModel ctx;
		private readonly string contextLanguage;
		/// <summary>
		/// One dictionary holds groups and the other holds leaves, each keyed first by child
		/// collection and then by name, with null names stored as "".
		/// </summary>
		private Dictionary<ChildCollection<SnippetTreeNode>, Dictionary<string, SnippetTreeNode>> _dict1, _dict2;

		public SnippetTreeBuilder(SnippetTreeViewModel ctx, string contextLanguage)
		{
			this.ctx = ctx;
			this.contextLanguage = contextLanguage;
			_dict1 = new Dictionary<ChildCollection<SnippetTreeNode>, Dictionary<string, SnippetTreeNode>>();
			_dict2 = new Dictionary<ChildCollection<SnippetTreeNode>, Dictionary<string, SnippetTreeNode>>();
		}
		protected abstract SnippetTreeNode CreateLeafNode(SnippetTreeNode selectedItem, AISnippetSheet<T>.LeafItem item, EditableSnippetScope scope);
		protected SnippetGroupNode<T> CreateGroupNode(SnippetTreeNode selectedItem, AISnippetSheet<T>.Group group) => new SnippetGroupNode<T>(ctx, group, selectedItem);

		/// <summary>
		/// Repeated names within one collection reuse the first node, so populating from a second
		/// sheet merges its groups into existing ones of the same name.
		/// </summary>
		private SnippetTreeNode AppendNewEditableGroup(ChildCollection<SnippetTreeNode> items, AISnippetSheet<T>.Group templateNode, SnippetTreeNode selectedItem, EditableSnippetScope scope)
		{
			var dict = _dict1.GetOrInsertNew(items);
			if (dict.TryGetValue(templateNode.Name ?? "", out var node))
				return node;
			node = CreateGroupNode(selectedItem, templateNode);
			dict[templateNode.Name ?? ""] = node;
			items.Add(node);
			return node;
		}
		/// <summary>
		/// A leaf whose name already exists in the same collection is not added again; the first
		/// one populated keeps its node and its scope.
		/// </summary>
		private SnippetTreeNode AppendNewEditableItem(ChildCollection<SnippetTreeNode> items, AISnippetSheet<T>.LeafItem templateNode, SnippetTreeNode selectedItem, EditableSnippetScope scope)
		{
			var dict = _dict2.GetOrInsertNew(items);
			if (dict.TryGetValue(templateNode.Name ?? "", out var node))
				return node;
			node = CreateLeafNode(selectedItem, templateNode, scope);
			dict[templateNode.Name ?? ""] = node;
			items.Add(node);
			return node;
		}
		/// <summary>
		/// Leaves come before nested groups; a leaf is kept when no context language is set, when
		/// it has no language filter, or when its filter equals the context language.
		/// </summary>
		public void Populate(ChildCollection<SnippetTreeNode> items, AISnippetSheet<T>.Group group, SnippetTreeNode selectedItem, EditableSnippetScope scope)
		{
			foreach (var l in group.Items.EnsureNotNull())
			{
				if (contextLanguage == null || string.IsNullOrEmpty(l.LanguageFilter) || l.LanguageFilter == contextLanguage)
					AppendNewEditableItem(items!, l, selectedItem, scope);
			}
			foreach (var g in group.NestedGroups.EnsureNotNull())
			{
				var gg = AppendNewEditableGroup(items, g, selectedItem, scope);
				Populate(gg.GetChildren(), g, gg, scope);
			}
		}
	}

	public enum ItemType2
	{
		Group,
		Technique,
	}
}
