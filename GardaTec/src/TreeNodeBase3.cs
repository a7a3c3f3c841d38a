using System;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.Core.Trees.Presentable;

/// <summary>
/// A node of an editable tree (the guideline, technique and edit-template trees, the regex tree):
/// it knows its parent, can be renamed in place, deleted and dragged onto another node, and has a
/// check box whose state a group takes from its children.
/// </summary>
public abstract class TreeNodeBase3<TNode, THighlight> : ChildCollectionAccess<TNode, THighlight>, IEditableTreeNode
	where TNode : class
	where THighlight : Enum
{
	TNode _Parent;
	bool? _IsChecked;
	bool _IsEditing;
	string _NameBeforeEditing;

	protected TreeNodeBase3(THighlight highlightKind, string name, TNode parent)
		: base(name)
	{
		HighlightKind = highlightKind;
		_Parent = parent;
	}

	public THighlight HighlightKind { get; }

	public virtual object Icon => null;

	public override bool HasChildren => GetChildren().Count > 0;

	public TNode GetParent() => _Parent;

	public void SetParent(TNode parent) => _Parent = parent;

	protected void SetName(string name) => Rename(name);

	public bool IsEditing
	{
		get => _IsEditing;
		private set
		{
			_IsEditing = value;
			OnPropertyChanged(nameof(IsEditing));
		}
	}

	/// <summary>
	/// Default leaves the node as it is shown normally (ending an edit of its name), Selected
	/// selects it in its tree and Editing starts editing its name.
	/// </summary>
	public void SetNodeState(NodeState state)
	{
		var tree = ((ObservableTreeMember)this).Tree as ObservableTree<TNode>;
		switch (state)
		{
			case NodeState.Default:
				IsEditing = false;
				break;
			case NodeState.Selected:
				tree?.Select(this as TNode);
				break;
			case NodeState.Editing:
				tree?.StartEditing(this as TNode);
				RenameItem(RenamingAction.Begin);
				break;
		}
	}

	public void OnDocumentChanged(NodeState state) => SetNodeState(state);

	#region Check state

	public bool? GetIsChecked() => _IsChecked;

	/// <summary>
	/// The state of the check box: true, false, or null for a group whose children differ.
	/// </summary>
	public bool? VisibleCheckState
	{
		get => _IsChecked;
		set => SetIsChecked(value, true);
	}

	/// <summary>
	/// The state the node's own data gives; a group takes it from its children by default.
	/// </summary>
	protected virtual bool? ComputeChecked()
	{
		var states = GetChildren().OfType<TreeNodeBase3<TNode, THighlight>>().Select(c => c.GetIsChecked()).Distinct().ToArray();
		return states.Length == 1 ? states[0] : null;
	}

	protected virtual bool? GetCheckState() => ComputeChecked();

	/// <summary>
	/// Takes the check states from the nodes' data, children first so that groups see them.
	/// </summary>
	public void SetKnownIsCheckedStates()
	{
		foreach (var child in GetChildren().OfType<TreeNodeBase3<TNode, THighlight>>())
			child.SetKnownIsCheckedStates();
		_IsChecked = GetCheckState();
		OnCheckStateChanged(_IsChecked, true);
		OnPropertyChanged(nameof(VisibleCheckState));
	}

	/// <summary>
	/// Checks or unchecks the node (with refreshChildren, all nodes below it too) and updates the
	/// state of the groups above it.
	/// </summary>
	public virtual void SetIsChecked(bool? value, bool refreshChildren)
	{
		_IsChecked = value;
		if (refreshChildren && value.HasValue)
			foreach (var child in GetChildren().OfType<TreeNodeBase3<TNode, THighlight>>())
				child.SetIsChecked(value, true);
		OnCheckStateChanged(value, false);
		OnPropertyChanged(nameof(VisibleCheckState));
		(_Parent as TreeNodeBase3<TNode, THighlight>)?.UpdateCheckStateFromChildren();
	}

	void UpdateCheckStateFromChildren()
	{
		var state = ComputeChecked();
		if (state == _IsChecked)
			return;
		_IsChecked = state;
		OnPropertyChanged(nameof(VisibleCheckState));
		(_Parent as TreeNodeBase3<TNode, THighlight>)?.UpdateCheckStateFromChildren();
	}

	protected virtual void OnCheckStateChanged(bool? newValue, bool isLoading)
	{
	}

	#endregion

	#region Editing

	/// <summary>
	/// Called when the node's data was edited; it marks the group above it as edited too.
	/// </summary>
	protected virtual void MarkDirty() => (_Parent as TreeNodeBase3<TNode, THighlight>)?.MarkDirty();

	protected virtual void OnEdited() => MarkDirty();

	/// <summary>
	/// Takes the node out of its parent's children.
	/// </summary>
	public virtual void Remove2()
	{
		(_Parent as ChildCollectionAccess<TNode, THighlight>)?.GetChildren().Remove(this as TNode);
		_Parent = null;
	}

	public virtual void Delete() => Remove2();

	/// <summary>
	/// Moves the node into the children of the node it was dragged onto.
	/// </summary>
	public virtual void MoveTo(IEditableTreeNode node)
	{
		if (node is TNode target && node is ChildCollectionAccess<TNode, THighlight> group && node != this)
		{
			Remove2();
			group.GetChildren().Add(this as TNode);
			_Parent = target;
			MarkDirty();
		}
	}

	public void NotifyIfContextMenuContentMightHaveChanged() => OnPropertyChanged(null);

	public void RenameItem(RenamingAction action)
	{
		switch (action)
		{
			case RenamingAction.Begin:
				_NameBeforeEditing = Name;
				IsEditing = true;
				break;
			case RenamingAction.Commit:
				IsEditing = false;
				if (Name != _NameBeforeEditing)
					OnEdited();
				break;
			case RenamingAction.Cancel:
				IsEditing = false;
				if (_NameBeforeEditing != null)
					SetName(_NameBeforeEditing);
				break;
		}
	}

	public void DeleteItem() => Delete();

	public void DragItemTo(IEditableTreeNode target) => MoveTo(target);

	#endregion
}

/// <summary>
/// How a node of an editable tree is shown; see TreeNodeBase3.SetNodeState.
/// </summary>
public enum NodeState
{
	Default,
	Selected,
	Editing,
}

/// <summary>
/// Marks a tree node whose properties the views bind to and edit.
/// </summary>
public interface IBindable
{
}
