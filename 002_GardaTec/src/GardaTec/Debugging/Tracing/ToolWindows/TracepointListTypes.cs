using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

		/// <summary>The label of the format, or its name when it has none.</summary>
		public static string GetLabel(TracepointTimestampFormat format)
		{
			var field = typeof(TracepointTimestampFormat).GetField(format.ToString());
			return field?.GetCustomAttribute<TimestampLabelAttribute>()?.Label ?? format.ToString();
		}
	}
}

/// <summary>
/// Keeps the grouping nodes of the tracepoint list whose check state is collected from their
/// children, so their state can be refreshed together when tracepoints change or the list is
/// filtered.
/// </summary>
public class WildcardFilteringController
{
	readonly List<TreeNodeBase2> _Collectors = new List<TreeNodeBase2>();

	public void RegisterNewStateCollector(TreeNodeBase2 node)
	{
		if (node != null && !_Collectors.Contains(node))
			_Collectors.Add(node);
	}

	public void UnregisterStateCollector(TreeNodeBase2 node) => _Collectors.Remove(node);

	public IReadOnlyList<TreeNodeBase2> Collectors => _Collectors;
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
