/*
 * Tree view-models for tracepoints. TreeNodeBase2 keeps a parent link and the shared
 * TracepointTree. It builds a slash-joined path from the names up to the root and caches that path
 * until it is invalidated. It also passes dispose, path reset and path collection down through the
 * children. CheckableNode adds a tri-state check computed from the children and cached.
 * RefreshAncestors clears that cache up the chain and raises IsChecked, and a user check enables
 * or disables the tracepoints under the node through the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GardaTec.Debugging.Tracing.ToolWindows;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

public abstract class TreeNodeBase2 : TreeNodeBase<TreeNodeBase2>, IDisposable, ITracepointNodeBase, IExpandableNode, IExpandableParent, ICopyableNode
{
	readonly string _fileText;
	readonly string _symbolText;
	readonly TreeNodeBase2 _parent;
	protected readonly TracepointTree model;

	public abstract bool? IsChecked { get; set; }

	public override string Name => EditableName;
	public abstract string EditableName { get; set; }
	public virtual string LocationText => _fileText;
	public virtual string SymbolText => _symbolText;
	public virtual string EventCountText => null;
	public virtual string CreatedText => null;
	public CodedTracepoint Tracepoint { get; protected set; }
	public virtual bool IsBold => false;

	/// <summary>
	/// This is read from the model's selection on every get, so bound views only re-read it when
	/// NotifyFlaggedChanged raises the change.
	/// </summary>
	public bool IsFlaggedForMoving => model.IsNodeSelected(this);
	internal void NotifyFlaggedChanged()
	{
		OnPropertyChanged(nameof(IsFlaggedForMoving));
	}
	#region IExpandableNode
	internal TreeNodeBase2 ParentItem => _parent;
	string _persistentID;
	/// <summary>
	/// The path is computed on first use and then cached. For example, node "B" under parentless
	/// "A" gives "A/B". A cached path does not notice an ancestor's rename; ResetPaths clears it.
	/// </summary>
	public string FullPath => _persistentID ?? (_persistentID = CalculatePersistentID());
	private string CalculatePersistentID()
	{
		if (ParentItem == null)
			return EditableName;
		return ParentItem.FullPath + "/" + EditableName;
	}

	protected void InvalidatePath()
	{
		_persistentID = null;
	}

	/// <summary>
	/// Each descendant's path embeds its parent's FullPath, so after a rename the whole subtree
	/// must drop its cached paths.
	/// </summary>
	public void ResetPaths()
	{
		InvalidatePath();
		if (HasChildren)
			foreach (var child in GetChildren())
				child.ResetPaths();
	}

	protected TreeNodeBase2(TracepointTree model, TreeNodeBase2 parent) : base(null)
	{
		this.model = model;
		_parent = parent;
	}

	public virtual void Dispose()
	{
		if (HasChildren)
			foreach (var child in GetChildren())
				child.Dispose();
	}

	public string PersistentID => FullPath;
	public IExpandableParent ParentExpandableNode => ParentItem;

	/// <summary>
	/// curFolder acts as a stack of ancestor names. A node with children pushes its name, recurses
	/// and pops, so the list is back to its original state on return. A node without children adds
	/// nothing here.
	/// </summary>
	internal virtual void CollectPaths(List<TracepointTree.TracepointWithPath> result, List<string> curFolder)
	{
		if (HasChildren)
		{
			curFolder.Add(EditableName);
			foreach (var child in GetChildren())
				child.CollectPaths(result, curFolder);
			curFolder.RemoveAt(curFolder.Count - 1);
		}
	}

	/// <summary>
	/// The method walks upward and inserts at the front, so names come out root first. For C under
	/// B under A, true gives [A,B,C] and false gives [A,B].
	/// </summary>
	internal string[] GetNamePath(bool includeRoot)
	{
		var lst = new List<string>();
		for (var n = includeRoot ? this : ParentItem; n != null; n = n.ParentItem)
			lst.Insert(0, n.EditableName);
		return lst.ToArray();
	}

	public virtual void RefreshAncestors()
	{
		ParentItem?.RefreshAncestors();
	}

	public abstract TraceSeverity Level { get; set; }
	public virtual bool IsDefaultExpanded => false;
	public event TypedEventHandler<IExpandableNode, EventArgs> NodeExpandedChangedByUser;
	/// <summary>
	/// Only user-driven expansion raises NodeExpandedChangedByUser; other sources just set the
	/// state.
	/// </summary>
	public override void SetIsExpandedFromGUIThread(bool value, ExpandSource kind)
	{
		 base.SetIsExpandedFromGUIThread(value, kind);
		 if (kind == ExpandSource.User)
		 	NodeExpandedChangedByUser?.Invoke(this, EventArgs.Empty);
	}
	#endregion
}

public abstract class CheckableNode : TreeNodeBase2
{
	/// <summary>
	/// Holds the last CheckSubtree result; it is only valid while isCheckedCached is true.
	/// </summary>
	protected bool? cachedChecked;
	protected bool isCheckedCached;

	protected CheckableNode(TracepointTree model, TreeNodeBase2 parent) : base(model, parent)
	{
	}

	public override bool? IsChecked
	{
		get
		{
			if (!isCheckedCached)
			{
				cachedChecked = CheckSubtree();
				isCheckedCached = true;
			}
			return cachedChecked;
		}
		set
		{
			// A null (indeterminate) value from the view is ignored; a definite value is applied
			// to the whole subtree.
			if (value.HasValue)
				OnCheckUserAction(value.Value);
		}
	}

	void OnCheckUserAction(bool value)
	{
		// Only tracepoints whose check state differs from the target are passed, so ones already
		// matching are left alone.
		var states = TracepointTree.CollectTracepoints(new SingleItemList<TreeNodeBase2>(this)).Where(tm => tm.Tracepoint.IsChecked != value);
		model.ApplyTracepointOperation(value ? TracepointTree.TracepointOperation.Enable : TracepointTree.TracepointOperation.Disable, states.ArraySelect(tm => tm.Tracepoint), null);
	}

	public override TraceSeverity Level { get => null; set { } }
	/// <summary>
	/// A childless node gives false. Any indeterminate child, or a mix of true and false, gives
	/// null. Otherwise all children agree and that value is returned; for example, true,true gives
	/// true.
	/// </summary>
	bool? CheckSubtree()
	{
		if (!HasChildren)
			return false;
		var hasTrue = false;
		var hasFalse = false;
		foreach (var child in GetChildren())
		{
			var cc = child.IsChecked;
			if (cc == null)
				return null;
			if (cc.Value)
				hasTrue = true;
			else
				hasFalse = true;
			if (hasTrue && hasFalse)
				return null;
		}
		return hasTrue;
	}

	public override void RefreshAncestors()
	{
		// The walk stops at the first uncached node. Computing an ancestor reads, and so caches,
		// each of its children, which means an uncached node has no ancestor holding a value
		// derived from it.
		if (!isCheckedCached)
			return;
		isCheckedCached = false;
		OnPropertyChanged(nameof(IsChecked));
		base.RefreshAncestors();
	}
}
