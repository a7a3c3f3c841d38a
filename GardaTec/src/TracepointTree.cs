/*
 * Builds and maintains a sortable, filterable tree of coded tracepoints for the debugger UI.
 * Tracepoints can be grouped one group per source file, into folders taken from each tracepoint's
 * indexed location, or shown flat. Moves, folder renames, deletes and changes to a tracepoint's
 * numeric result format become edits made through each affected file's document editor. Those
 * edits are grouped per file and saved once per file. Shared state includes the top-level folder
 * dictionary, the set of flagged nodes and the list handed to every TracepointNode.
 * LoadTracepoints sets the grouping mode that RegroupTracepoint depends on, and edits are refused
 * while the session is Stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Debugging.Tracing;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;

public class TracepointTree
{
	readonly DebuggerUI _debuggerUI;
	readonly ErrorReporter2 _reporter;
	/// <summary>
	/// Set after the first confirmed prompt in ApplyTracepointOperation, so later operations in the
	/// same tree skip that prompt; ApplyRenames does not consult it.
	/// </summary>
	bool _confirmEditTracepoints;
	/// <summary>
	/// Keyed only by top-level folder name; deeper folders are reached through GetOrCreateChild.
	/// Cleared on load and kept in step by DeleteEmptyPathGroups and RenameFolderKey.
	/// </summary>
	readonly Dictionary<string, TracepointFolder> _descriptors = new Dictionary<string, TracepointFolder>();
	/// <summary>
	/// Null until SetSelectedTracepoints is called, in which case IsSelected reports false.
	/// </summary>
	HashSet<CodedTracepoint> _disabledCodedTracepoints;

	/// <summary>
	/// Null until LoadTracepoints runs, so RegroupTracepoint does nothing before the first load.
	/// </summary>
	TracepointGroupingMode? _currentGroupingMode;

	/// <summary>
	/// Nodes flagged through ToggleSelection; MoveSelectionTo moves them all and empties the set.
	/// </summary>
	readonly HashSet<TreeNodeBase2> _enabledItems = new HashSet<TreeNodeBase2>();
	readonly ObservableTree<TreeNodeBase2> _children = new ObservableTree<TreeNodeBase2>(true);
	public readonly WildcardFilteringController ChangeListener;
	public ObservableTree<TreeNodeBase2> Roots => _children;

	SortMode _sortMode;
	bool _isSortReversed;

	/// <summary>
	/// Cleared on each load and passed to every TracepointNode constructor; AllTracepoints exposes
	/// it as is.
	/// </summary>
	readonly List<TracepointNode> _tracepointsWithChangedPositions = new List<TracepointNode>();
	/// <summary>
	/// Range(1, 7) yields severities 1 through 7.
	/// </summary>
	readonly TraceSeverity[] _suggestedLevels = Enumerable.Range(1, 7).Select(i => new TraceSeverity(i)).ToArray();

	public RunState SessionState { get; internal set; }
	public bool IsSelected(CodedTracepoint tp)
	{
		if (SessionState == default(RunState))
			return false;
		return _disabledCodedTracepoints?.Contains(tp) ?? false;
	}
	internal bool IsNodeSelected(TreeNodeBase2 tp) => _enabledItems.Contains(tp);
	/// <summary>
	/// Choosing the current mode again flips the direction; a new mode starts ascending. Example:
	/// Name then Name gives descending names, then Address gives ascending addresses.
	/// </summary>
	public void SetSortMode(SortMode mode)
	{
		if (_sortMode == mode)
		{
			_isSortReversed = !_isSortReversed;
		}
		else
		{
			_sortMode = mode;
			_isSortReversed = false;
		}

		using (Roots.DeferUpdates(false))
		{
			SortItems(Roots.Nodes);
		}
	}

	public TracepointTree(DebuggerUI debuggerUI, ErrorReporter2 reporter)
	{
		_debuggerUI = debuggerUI;
		_reporter   = reporter;
		ChangeListener = new WildcardFilteringController();
		Roots.AddFilter(ChangeListener);
	}

	public void SetSelectedTracepoints(HashSet<CodedTracepoint> disabledTracepoints) => _disabledCodedTracepoints = disabledTracepoints;

	/// <summary>
	/// A node listed twice in the array is toggled twice and ends unchanged. Each node is notified
	/// so its flag display can refresh.
	/// </summary>
	public void ToggleSelection(TreeNodeBase2[] tps)
	{
		if (tps == null)
			return;
		foreach (var tp in tps)
		{
			if (_enabledItems.Contains(tp))
				_enabledItems.Remove(tp);
			else
				_enabledItems.Add(tp);
			tp.NotifyFlaggedChanged();
		}
	}
	/// <summary>
	/// The flags are cleared and notified before the move, so they stay cleared even if MoveNodes
	/// throws or the user declines.
	/// </summary>
	public void MoveSelectionTo(TreeNodeBase2 tp)
	{
		if (_enabledItems.Count == 0)
			return;
		var items = _enabledItems.ToArray();
		_enabledItems.Clear();
		foreach (var tp2 in items)
			tp2.NotifyFlaggedChanged();
		MoveNodes(items, tp);
	}

	/// <summary>
	/// Groups renames by file, opens that file's editor, finds each tracepoint by its zero-based
	/// line and sets the new name. It saves once per file. Files whose editor is not an
	/// ITracepointManager are skipped, and so are lines with no tracepoint. While Running, it asks
	/// on every call.
	/// </summary>
	public void ApplyRenames(TracepointRename[] newName)
	{
		if (SessionState == RunState.Stopped)
			return;

		if (SessionState == RunState.Running)
		{
			if (_reporter?.Messages?.Show("Changes to coded tracepoints will not affect this debug session.\nThey will be applied when the project is built next time. Proceed?", CommonMessageBoxImageType.Question) == false)
				return;
		}

		foreach (var grp in newName.GroupBy(x => x.Tracepoint.Tracepoint.PrintableLocation().File))
		{
			if (_debuggerUI.GetDocumentEditor(grp.First().Tracepoint.Tracepoint.PrintableLocation(), null, true) is ITracepointManager mgr)
			{
				foreach (var tp in grp)
				{
					var i = tp.Tracepoint.Tracepoint.PrintableLocation().ZeroBasedLine;
					var breakpoint = mgr.GetTracepointByZeroBasedLineNumber(i);
					breakpoint?.SetName(tp.NewName);
				}

				mgr.Save();
			}
		}
	}

	/// <summary>
	/// Collects all tracepoints under the given nodes. If there are none, empty folders among the
	/// given nodes are pruned instead. Otherwise it applies the operation file by file, with one
	/// Save per file.
	/// </summary>
	public void ApplyTracepointOperation(TracepointOperation mode, TreeNodeBase2[] trepoints, string newName = null)
	{
		if (SessionState == RunState.Stopped)
			return;
		if (trepoints.IsNullOrEmpty())
			return;
		var nodes = CollectTracepoints(trepoints).Select(x => x.Tracepoint).ToArray();
		if (nodes.Length == 0)
		{
			foreach (var folder in trepoints.OfType<TracepointFolder>())
			{
				DeleteEmptyPathGroups(folder);
			}

			return;
		}

		if (mode == TracepointOperation.Delete)
		{
			if (_reporter?.Messages?.Show("Do you want to delete " + Pluralizer.Pluralize(nodes.Length, "tracepoint", default(Pluralizer.CountFormat)) + "?", CommonMessageBoxImageType.Question) == false)
				return;
		}

		if (SessionState == RunState.Running && _confirmEditTracepoints == false)
		{
			if (_reporter?.Messages?.Show("Changes to coded tracepoints will not affect this debug session.\nThey will be applied when the project is built next time. Proceed?", CommonMessageBoxImageType.Question) == false)
				return;
			_confirmEditTracepoints = true;
		}

		foreach (var grp in nodes.GroupBy(x => x.Tracepoint.PrintableLocation().File))
		{
			if (_debuggerUI.GetDocumentEditor(grp.First().Tracepoint.PrintableLocation(), null, false) is ITracepointManager mgr)
			{
				// Working from the highest line down means an edit that shifts later lines cannot
				// affect a lookup still to come.
				foreach (var tp in grp.OrderByDescending(x => x.Tracepoint.PrintableLocation().OneBasedLine))
				{
					var i = tp.Tracepoint.PrintableLocation().ZeroBasedLine;
					var breakpoint = mgr.GetTracepointByZeroBasedLineNumber(i);
					if (breakpoint == null)
						continue;
					if (mode == TracepointOperation.Delete)
						breakpoint.DeleteSelf();
					else
					if (mode == TracepointOperation.Rename)
						breakpoint.UpdateExpression(newName);
					else
					if (int.TryParse(tp.Tracepoint.GetResultFormat(), out int counter))
					{
						if (counter == 0 && tp.Tracepoint.GetResultFormat() == "1")
							counter = 1;
						string condition = null;
						// Absolute: "-5" becomes "5", and "0" becomes "1".
						if (mode == TracepointOperation.Absolute)
							condition = Math.Abs(counter == 0 ? 1 : counter).ToString();
						else if (mode == TracepointOperation.Negative)
						{
							// Negative: "5" becomes "-5", while "1" and "0" both become "0".
							var val = Math.Abs(counter == 0 ? 1 : counter);
							condition = val == 1 ? "0" : (-val).ToString();
						}
						else if (mode == TracepointOperation.Toggle)
						{
							// Toggle: "0" becomes "1", "1" becomes "0", and any other value flips
							// its sign, so "5" and "-5" swap.
							if (counter == 0)
								condition = tp.Tracepoint.GetResultFormat() == "0" ? "1" : "0";
							else if (counter == 1)
								condition = "0";
							else
								condition = (-counter).ToString();
						}

						if (condition != null)
							breakpoint.UpdateExpression(condition);
					}
				}
				mgr.Save();
			}
		}
	}

	/// <summary>
	/// Returns null for a null or empty path. The first segment is looked up in the top-level
	/// dictionary and created at the root if missing; each further segment is got or created under
	/// the previous folder. Example: ["A","B"] yields folder B inside top-level A.
	/// </summary>
	public TracepointFolder GetOrCreateFolder(string[] filePath)
	{
		if (filePath == null || filePath.Length == 0)
			return null;

		TracepointFolder folder;
		if (!_descriptors.TryGetValue(filePath[0], out folder))
		{
			folder = new TracepointFolder(this, null, filePath[0]);
			_descriptors[filePath[0]] = folder;
			Roots.Nodes.Add(folder);
			ResetLayout();
		}

		for (var i = 1; i < filePath.Length; i++)
		{
			folder = folder.GetOrCreateChild(filePath[i]);
		}

		return folder;
	}

	/// <summary>
	/// Disposes and drops the old roots, then rebuilds the tree. Each tracepoint gets a sequential
	/// index in input order, which the None sort mode uses.
	/// </summary>
	public void LoadTracepoints(IEnumerable<CodedTracepoint> tracepoints, TracepointGroupingMode mode)
	{
		ResetLayout();
		_descriptors.Clear();
		_currentGroupingMode = mode;

		using (Roots.DeferUpdates(false))
		{
			_tracepointsWithChangedPositions.Clear();
			foreach (var v in Roots.Nodes)
				v.Dispose();
			Roots.Nodes.Clear();
			tracepoints = tracepoints ?? new CodedTracepoint[0];
			int currTracepointIndex = 0;

			if (mode == TracepointGroupingMode.FileFunctionLine)
			{
				// One TracepointGroup per file full path, with that file's tracepoints directly
				// beneath it.
				var byFile = tracepoints.GroupBy(x => x.PrintableLocation().File.FullPath);
				foreach (var fileGroup in byFile)
				{
					var groupForFile = new TracepointGroup(this, null, fileGroup.Key);
					foreach (var tp in fileGroup)
						groupForFile.GetChildren().Add(new TracepointNode(this, groupForFile, tp, currTracepointIndex++, _tracepointsWithChangedPositions));
					Roots.Nodes.Add(groupForFile);
				}
			}
			else if (mode == TracepointGroupingMode.CreationOrder)
			{
				foreach (var tp in tracepoints)
				{
					// The last path segment is taken as the tracepoint's own name and the
					// preceding segments as its folders. Example: parts ["A","B","x"] place the
					// node in folder A/B; a single part places it at the root.
					var parts = PathHelper.SplitPath(tp.PrintableIndexedLocation() ?? tp.DefaultGroupPath(), false);
					if (parts.Length > 1)
					{
						var relativePath = parts.Take(parts.Length - 1).ToArray();
						var folder = GetOrCreateFolder(relativePath);
						folder.GetChildren().Add(new TracepointNode(this, folder, tp, currTracepointIndex++, _tracepointsWithChangedPositions));
					}
					else
						Roots.Nodes.Add(new TracepointNode(this, null, tp, currTracepointIndex++, _tracepointsWithChangedPositions));
				}
			}
			else
			{
				foreach (var tp in tracepoints)
					Roots.Nodes.Add(new TracepointNode(this, null, tp, currTracepointIndex++, _tracepointsWithChangedPositions));
			}

			SortItems(Roots.Nodes);
		}
	}

	/// <summary>
	/// Folders and groups always sort before tracepoint nodes and among themselves by name
	/// ascending, whatever the reversal flag. Tracepoints are compared by the current mode, and the
	/// sort recurses into every node with children.
	/// </summary>
	void SortItems(ChildCollection<TreeNodeBase2> children)
	{
		var sortMode = _sortMode;
		var descending = _isSortReversed;
		Comparison<TreeNodeBase2> comparison = (x, y) =>
		{
			var isXDir = x is TracepointFolder || x is TracepointGroup;
			var isYDir = y is TracepointFolder || y is TracepointGroup;
			if (isXDir && !isYDir)
				return -1;
			else if (!isXDir && isYDir)
				return +1;
			else if (isXDir && isYDir)
				return string.Compare(x.EditableName, y.EditableName, StringComparison.OrdinalIgnoreCase);

			if (x is TracepointNode xt && y is TracepointNode yt)
			{
				int result;
				if (sortMode == SortMode.Location)
					result = xt.Tracepoint.PrintableLocation().CompareTo(yt.Tracepoint.PrintableLocation());
				else if (sortMode == SortMode.Address)
					result = xt.Tracepoint.GetAddress().CompareTo(yt.Tracepoint.GetAddress());
				else if (sortMode == SortMode.Number)
				{
					// A format that does not parse counts as 0, and the sign is ignored, so "-3"
					// and "3" compare equal.
					int.TryParse(xt.Tracepoint.GetResultFormat(), out int xval);
					int.TryParse(yt.Tracepoint.GetResultFormat(), out int yval);
					result = Math.Abs(xval).CompareTo(Math.Abs(yval));
				}
				else if (sortMode == SortMode.Expression)
					result = string.Compare(xt.Tracepoint.GetExpression(), yt.Tracepoint.GetExpression(), StringComparison.OrdinalIgnoreCase);
				else if (sortMode == SortMode.EventCount)
				{
					var xc = xt.Tracepoint.GetBreakpointState()?.EventCount ?? 0;
					var yc = yt.Tracepoint.GetBreakpointState()?.EventCount ?? 0;
					// Negated so the default order puts the highest event count first; a missing
					// state counts as 0.
					result = -xc.CompareTo(yc);
				}
				else if (sortMode == SortMode.Name)
					result = string.Compare(xt.Name, yt.Name, StringComparison.OrdinalIgnoreCase);
				else
					result = xt.Index.CompareTo(yt.Index);

				if (descending)
					return -result;
				else
					return result;
			}
			// Any other pair of node types is treated as equal.
			return 0;
		};
		children.Sort(comparison);

		foreach (var v in children)
			if (v.HasChildren)
				SortItems(v.GetChildren());
	}

	public bool ConfirmMoves { get; set; } = true;

	public IEnumerable<TracepointNode> AllTracepoints => _tracepointsWithChangedPositions;

	public TraceSeverity[] SuggestedLevels => _suggestedLevels;

	/// <summary>
	/// Moving a node into itself or one of its descendants is rejected by walking the target's
	/// ancestor chain. The target path comes from a folder or a tracepoint node; any other target,
	/// including null, means top level.
	/// </summary>
	internal void MoveNodes(TreeNodeBase2[] tps, TreeNodeBase2 toNode)
	{
		if (tps == null || tps.Length == 0)
			return;

		var parents = new HashSet<TreeNodeBase2>(tps);
		for (var n = toNode; n != null; n = n.ParentItem)
			if (parents.Contains(n))
				throw new InvalidOperationException("Cannot move a node into its own child.");

		var descriptors = CollectTracepoints(tps);
		if (descriptors.Length == 0)
			return;

		var to = new List<string>();
		if (toNode is TracepointFolder folder)
			to.AddRange(folder.GetNamePath(true));
		else if (toNode is TracepointNode t)
			to.AddRange(t.GetNamePath(false));

		if (ConfirmMoves)
		{
			var cb = new MessageBoxOptions("Do not ask again until the next debug session", false);
			var name = tps[0].EditableName;
			if (tps.Length > 1)
				name += $" and {tps.Length - 1} other {(tps.Length == 2 ? "item" : "items")}";
			var target = to.IsNullOrEmpty() ? "top level" : "[" + string.Join(" -> ", to.ToArray()) + "]";
			var mbr = _reporter.ShowMessageBox(new MessageBoxRequest("Do you want to move [" + name + "] to " + target + "?", MessageBoxButtons.YesNo, CommonMessageBoxImageType.Question, null), cb);
			if (mbr != MessageBoxResult.Yes)
				return;
			if (cb.IsChecked)
				ConfirmMoves = false;
		}

		var changeRequests = new List<TracepointRename>();
		foreach (var d in descriptors)
		{
			// New name = target path + the tracepoint's path relative to the moved node + the last
			// segment of its indexed location, or "Unnamed". Example: target ["A"], relative
			// ["F"], segment "x" combine A, F, x.
			string fileName = PathHelper.SplitPath(d.Tracepoint.Tracepoint.PrintableIndexedLocation(), true)?.LastOrDefault() ?? "Unnamed";
			var fullPath = PathHelper.CombinePath(to.Concat(d.RelativePath).AppendSlow(fileName).ToArray());
			changeRequests.Add(new TracepointRename(d.Tracepoint, fullPath));
		}
		ApplyRenames(changeRequests.ToArray());
	}

	/// <summary>
	/// Each node adds its tracepoints through CollectPaths, starting from an empty path.
	/// </summary>
	public static TracepointWithPath[] CollectTracepoints(IEnumerable<TreeNodeBase2> nodes)
	{
		var list = new List<TracepointWithPath>();
		foreach (var n in nodes)
			n.CollectPaths(list, new List<string>());
		return list.ToArray();
	}

	public void ResetLayout()
	{
	}

	/// <summary>
	/// Used only in CreationOrder mode. If the folder path derived from the tracepoint's location
	/// differs, ignoring case, from its current position, the node is disposed and replaced by a
	/// new node under the right folder. The new node keeps the same Index, so the None sort order
	/// is preserved.
	/// </summary>
	public void RegroupTracepoint(TracepointNode node)
	{
		if (_currentGroupingMode != TracepointGroupingMode.CreationOrder)
			return;

		var parts = PathHelper.SplitPath(node.Tracepoint.PrintableIndexedLocation() ?? node.Tracepoint.DefaultGroupPath(), false);
		var newPath = parts.Take(parts.Length - 1).ToArray();
		var currentPath = node.GetNamePath(false);
		if (newPath.SequenceEqual(currentPath, StringComparer.OrdinalIgnoreCase))
			return;
		ResetLayout();

		using (Roots.DeferUpdates(false))
		{
			(node.ParentItem?.GetChildren() ?? Roots.Nodes).Remove(node);
			node.Dispose();

			if (newPath.Length != 0)
			{
				var parentFolder = GetOrCreateFolder(newPath);
				parentFolder.GetChildren().Add(new TracepointNode(this, parentFolder, node.Tracepoint, node.Index, _tracepointsWithChangedPositions));
			}
			else
			{
				Roots.Nodes.Add(new TracepointNode(this, null, node.Tracepoint, node.Index, _tracepointsWithChangedPositions));
			}
			// Removing the node may leave its old folder chain empty, so that chain is pruned
			// before re-sorting.
			DeleteEmptyPathGroups(node.ParentItem);
			SortItems(Roots.Nodes);
		}
	}

	/// <summary>
	/// Walks upward while the current node is a folder without children. Root-level folders are
	/// also dropped from the dictionary by name. The walk stops at a group, a non-empty folder or
	/// the root.
	/// </summary>
	void DeleteEmptyPathGroups(TreeNodeBase2 node)
	{
		//Delete empty path groups upwards.
		var curr = node;
		while (curr is TracepointFolder f && !f.HasChildren)
		{
			var parent = f.ParentItem as TracepointFolder;
			if (parent != null)
				parent.RemoveChild(f);
			else
			{
				Roots.Nodes.Remove(f);
				_descriptors.Remove(f.EditableName);
			}
			f.Dispose();
			curr = parent;
		}
	}

	/// <summary>
	/// The new folder goes inside the selected folder, or beside the selected item in its parent
	/// folder, or else at the top level. Because it uses get-or-create, an existing "NewFolder" is
	/// reused and put into editing.
	/// </summary>
	public void AddFolder()
	{
		var selected = Roots.GetSelectedItem();
		TracepointFolder parent;
		if (selected is TracepointFolder selectedFolder)
			parent = selectedFolder;
		else
			parent = selected?.ParentItem as TracepointFolder;

		TracepointFolder newFolder;
		using (Roots.DeferUpdates(false))
		{
			if (parent != null)
				newFolder = parent.GetOrCreateChild("NewFolder");
			else
				newFolder = GetOrCreateFolder(new[] { "NewFolder" });
			SortItems(Roots.Nodes);
		}
		Roots.StartEditing(newFolder);
	}

	internal void RenameTracepointsInFolder(TracepointFolder folderNode, string newName)
	{
		// The folder's own tracepoints and everything below it are renamed: the folder's parent
		// path plus newName replaces the first segment of each relative path. Example: parent
		// ["A"], newName "New", relative ["Old","Sub"], segment "x" give A, New, Sub, x.
		var descriptors = CollectTracepoints(new SingleItemList<TreeNodeBase2>(folderNode));
		if (descriptors.Length == 0)
			return;

		var relativePath = folderNode.GetNamePath(false).AppendSlow(newName).ToArray();

		var changeRequests = new List<TracepointRename>();
		foreach (var d in descriptors)
		{
			string fileName = PathHelper.SplitPath(d.Tracepoint.Tracepoint.PrintableIndexedLocation(), true)?.LastOrDefault() ?? "Unnamed";
			var fullPath = PathHelper.CombinePath(relativePath.Concat(d.RelativePath.Skip(1)).AppendSlow(fileName).ToArray());
			changeRequests.Add(new TracepointRename(d.Tracepoint, fullPath));
		}

		ApplyRenames(changeRequests.ToArray());
	}

	internal void RenameFolderKey(string oldName, string newFileName, TracepointFolder renamedNode)
	{
		// Re-keys only when the entry under the old name is this very node, so a nested folder
		// sharing a top-level name leaves the dictionary alone.
		if (_descriptors.TryGetValue(oldName, out var existing))
		{
			if (existing == renamedNode)
			{
				_descriptors.Remove(oldName);
				_descriptors[newFileName] = renamedNode;
			}
		}
	}

	void SetIsExpandedRecursively(IEnumerable<TreeNodeBase2> nodes, bool v)
	{
		foreach (var x in nodes)
		{
			x.SetIsExpandedFromGUIThread(v, default(ExpandSource));
			if (x.HasChildren)
				SetIsExpandedRecursively(x.GetChildren(), v);
		}
	}

	internal void SetAllExpanded(bool v)
	{
		// Prefers the nodes the tree reports as ever expanded and falls back to the current roots.
		SetIsExpandedRecursively(Roots.GetEverExpandedNodes() ?? Roots.Nodes.ToArray(), v);
	}

	public record struct TracepointRename(TracepointNode Tracepoint, string NewName);

	public record struct TracepointWithPath(TracepointNode Tracepoint, string[] RelativePath);

	internal record struct TraversalFrame(IEnumerator<TreeNodeBase2> Enumerator, int Depth);

	public enum SortMode
	{
		None = 0,
		Location = 1,
		Address = 2,
		Number = 3,
		Expression = 4,
		EventCount = 5,
		Name = 6,
	}

	public enum TracepointOperation
	{
		Delete = 0,
		Toggle = 1,
		Absolute = 2,
		Negative = 3,
		Rename = 4,
		/// <summary>
		/// Enable and Disable are aliases, so they behave exactly like Absolute and Negative.
		/// </summary>
		Enable = Absolute,
		Disable = Negative,
	}
}
