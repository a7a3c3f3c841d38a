using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Trees;

/// <summary>
/// A named tree node that can be expanded. The tree that shows it (an ObservableTree) tells it
/// where it stands, for drawing the tree lines.
/// </summary>
public abstract class INamedNode<T> : NotifyPropertyChangedImpl, TreeNode, IExpandable, ObservableTreeMember where T : class
{
	string _Name;
	bool _IsExpanded;

	protected INamedNode(string name)
	{
		_Name = name;
	}

	public virtual string Name
	{
		get => _Name;
		set => Rename(value);
	}

	/// <summary>Renames the node.</summary>
	public void Rename(string name)
	{
		_Name = name;
		OnPropertyChanged(nameof(Name));
	}

	public virtual bool HasChildren => false;

	IEnumerable<TreeNode> TreeNode.Children => ChildNodes.OfType<TreeNode>();

	/// <summary>The children the tree shows below this node; none for a leaf.</summary>
	protected virtual IEnumerable<T> ChildNodes => Enumerable.Empty<T>();

	public bool IsExpanded => _IsExpanded;

	/// <summary>True once the node was expanded, even if it was collapsed since.</summary>
	public bool WasEverExpanded { get; private set; }

	public bool GetIsExpanded() => _IsExpanded;

	public virtual void SetIsExpandedFromGUIThread(bool expanded, ExpandSource source)
	{
		if (expanded)
			WasEverExpanded = true;
		if (_IsExpanded == expanded)
			return;
		_IsExpanded = expanded;
		OnPropertyChanged(nameof(IsExpanded));
	}

	TreeModel ObservableTreeMember.Tree { get; set; }

	IEnumerable<object> ObservableTreeMember.Children => ChildNodes;

	public TreeHierarchyItemLayout GetTreeHierarchyLayout(TreeLayoutPass pass) => ((ObservableTreeMember)this).Tree?.GetLayout(this) ?? default;

	public override string ToString() => Name;
}

/// <summary>
/// A tree node whose children are loaded on first use (LoadInitialChildren) and kept in a
/// ChildCollection; THighlight is the enum that colours the parts of its text.
/// </summary>
public abstract class ChildCollectionAccess<T, THighlight> : INamedNode<T> where T : class where THighlight : Enum
{
	ChildCollection<T> _Children;

	protected ChildCollectionAccess(string name)
		: base(name)
	{
	}

	protected override IEnumerable<T> ChildNodes => HasChildren || _Children != null ? GetChildren() : Enumerable.Empty<T>();

	/// <summary>The children, loaded when first asked for.</summary>
	public ChildCollection<T> GetChildren()
	{
		if (_Children == null)
		{
			_Children = new ChildCollection<T>();
			LoadInitialChildren(_Children);
		}
		return _Children;
	}

	/// <summary>Fills the children when they are first needed; a leaf adds none.</summary>
	protected virtual void LoadInitialChildren(ChildCollection<T> children)
	{
	}

	/// <summary>This node, then every node below it, depth first.</summary>
	public IEnumerable<T> EnumerateSelfAndChildren()
	{
		yield return this as T;
		foreach (var n in GetAllNodes(false))
			yield return n;
	}

	/// <summary>
	/// Every node below this one, depth first; with <paramref name="loadedOnly"/>, only the
	/// children that are already loaded are visited.
	/// </summary>
	public IEnumerable<T> GetAllNodes(bool loadedOnly)
	{
		if (loadedOnly && _Children == null)
			yield break;
		foreach (var child in GetChildren().ToArray())
		{
			yield return child;
			if (child is ChildCollectionAccess<T, THighlight> inner)
				foreach (var n in inner.GetAllNodes(loadedOnly))
					yield return n;
		}
	}
}

/// <summary>A tree node of the tool windows: its text is coloured with TextHighlightKind.</summary>
public abstract class TreeNodeBase<T> : ChildCollectionAccess<T, TextHighlightKind> where T : class
{
	protected TreeNodeBase(string name)
		: base(name)
	{
	}

	/// <summary>The node's text with the parts that matched the current filter coloured; null for plain text.</summary>
	public virtual ColoredTextBlockCollection HighlightBlocks => _Highlights;

	ColoredTextBlockCollection _Highlights;

	/// <summary>
	/// Matches the node's name against <paramref name="filter"/> (case-insensitively) and
	/// highlights the matching parts. No filter gives Default.
	/// </summary>
	public virtual FilterResult ApplyTextFilter(string filter)
	{
		var old = _Highlights;
		FilterResult result;
		if (string.IsNullOrEmpty(filter))
		{
			_Highlights = null;
			result = FilterResult.FromKind(FilterMatchKind.Default);
		}
		else if ((Name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
		{
			_Highlights = ColoredTextBlockCollection.HighlightAll(Name, filter, StringComparison.OrdinalIgnoreCase, TextHighlightKind.Match);
			result = FilterResult.FromKind(FilterMatchKind.Match);
		}
		else
		{
			_Highlights = null;
			result = FilterResult.FromKind(FilterMatchKind.NoMatch);
		}
		if (old != _Highlights)
			OnPropertyChanged(nameof(HighlightBlocks));
		return result;
	}
}
