using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>A tracepoint in the tracepoint list.</summary>
	public interface ITracepointLeafNode : ITracepointNodeBase
	{
	}

	/// <summary>A group of tracepoints (those of one file, or of one level) in the tracepoint list.</summary>
	public interface ITracepointGroupNode : ITracepointNodeBase
	{
	}

	/// <summary>A folder of the tracepoint list, from the path in the tracepoints' names.</summary>
	public interface ITracepointFolderNode : ITracepointNodeBase
	{
	}

	/// <summary>
	/// The text a timestamp format is shown as in the timeline's format list.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class TimestampLabelAttribute : Attribute
	{
		public TimestampLabelAttribute(string label) => Label = label;

		public string Label { get; }
	}
}

/// <summary>
/// The filter of the tracepoint list: with a pattern (where * stands for any text and ? for one
/// character, case-insensitive), only the nodes whose name matches it are shown. It also keeps
/// the grouping nodes of the list, so their expansion can be saved with the workspace and
/// restored (also for groups that are made later, by their path).
/// </summary>
public class WildcardFilteringController : FilterableRoot<TreeNodeBase2>
{
	string _Pattern;
	System.Text.RegularExpressions.Regex _Regex;

	public event EventHandler FilterChanged;

	/// <summary>The wildcard pattern; null or empty shows every node.</summary>
	public string Pattern
	{
		get => _Pattern;
		set
		{
			if (_Pattern == value)
				return;
			_Pattern = value;
			_Regex = string.IsNullOrEmpty(value) ? null : new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(value).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			FilterChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool ShowAllNodes => _Regex == null;

	public FilterResult ApplyFilterToNode(TreeNodeBase2 node)
	{
		if (_Regex == null)
			return FilterResult.FromKind(FilterMatchKind.Default);
		return FilterResult.FromKind(node?.Name != null && _Regex.IsMatch(node.Name) ? FilterMatchKind.Match : FilterMatchKind.NoMatch);
	}

	readonly List<TreeNodeBase2> _Collectors = new List<TreeNodeBase2>();
	readonly Dictionary<string, bool> _SavedStates = new Dictionary<string, bool>();

	public void RegisterNewStateCollector(TreeNodeBase2 node)
	{
		if (node == null || _Collectors.Contains(node))
			return;
		_Collectors.Add(node);
		if (node.FullPath != null && _SavedStates.TryGetValue(node.FullPath, out bool expanded))
			node.SetIsExpandedFromGUIThread(expanded, ExpandSource.Programmatic);
	}

	/// <summary>The expansion of the groups, by path.</summary>
	public Dravidor.Core.Trees.Presentable.ExpandableNodeState[] SaveTreeState()
	{
		foreach (var node in _Collectors)
			if (node.FullPath != null)
				_SavedStates[node.FullPath] = node.IsExpanded;
		return _SavedStates.Select(p => new Dravidor.Core.Trees.Presentable.ExpandableNodeState { Path = p.Key, IsExpanded = p.Value }).ToArray();
	}

	/// <summary>Expands or collapses the groups as saved; groups made later follow the saved state too.</summary>
	public void RestoreTreeState(Dravidor.Core.Trees.Presentable.ExpandableNodeState[] states)
	{
		_SavedStates.Clear();
		foreach (var state in states ?? Array.Empty<Dravidor.Core.Trees.Presentable.ExpandableNodeState>())
			if (state?.Path != null)
				_SavedStates[state.Path] = state.IsExpanded;
		foreach (var node in _Collectors)
			if (node.FullPath != null && _SavedStates.TryGetValue(node.FullPath, out bool expanded))
				node.SetIsExpandedFromGUIThread(expanded, ExpandSource.Programmatic);
	}
}

namespace Dravidor.Core.Trees.Presentable
{
	/// <summary>
	/// Whether a node of a tree (found by its path) is expanded, as a workspace saves it.
	/// </summary>
	public class ExpandableNodeState
	{
		public string Path;
		public bool IsExpanded;
	}
}

/// <summary>
/// Items were dropped on a tree: the dragged data, and the node they were dropped on.
/// </summary>
public class HyperDropEventArgs : EventArgs
{
	readonly object _Data;
	readonly object _Target;

	public HyperDropEventArgs(object data, object target)
	{
		_Data = data;
		_Target = target;
	}

	/// <summary>The dragged data as a T, or default when it is something else.</summary>
	public T GetData<T>() => _Data is T t ? t : default(T);
	public T GetTarget<T>() where T : class => _Target as T;
}

/// <summary>
/// A key pressed over a list item, before the list handles it; IsHandled stops the list's own handling.
/// </summary>
public class PreviewItemKeyDownArgs : EventArgs
{
	public PreviewItemKeyDownArgs(KeyShortcut shortcut) => Shortcut = shortcut;

	public KeyShortcut Shortcut { get; }
	public bool IsHandled { get; set; }
}

/// <summary>
/// A key with the modifiers held with it.
/// </summary>
public readonly struct KeyShortcut
{
	public KeyShortcut(PortableKeyCode key, PortableKeyModifiers modifiers)
	{
		Key = key;
		Modifiers = modifiers;
	}

	public PortableKeyCode Key { get; }
	public PortableKeyModifiers Modifiers { get; }

	/// <summary>True for Ctrl and the key, with no other modifier.</summary>
	public bool IsControlPlus(PortableKeyCode key) => Key == key && (Modifiers & ~PortableKeyModifiers.Alternative) == PortableKeyModifiers.Control;

	public override string ToString() => Modifiers == PortableKeyModifiers.None ? Key.ToString() : Modifiers + "+" + Key;
}
