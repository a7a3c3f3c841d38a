using System;
using System.Collections.Generic;
using System.Threading;
using Dravidor.Core.BinaryFiles;
using DravidorDevTools.Debugging;

/// <summary>
/// A value shown in a watch, locals or register tree. The debugger loads its parts (value, type,
/// children...) only once they are requested through RequestedFields, and raises Changed as
/// each part arrives.
/// </summary>
public interface DebugValue
{
	string Name { get; }
	string Type { get; }
	ValueInfo Value { get; }
	FieldFlags RequestedFields { get; set; }
	ChildrenCollection Children { get; }
	event EventHandler<NodeChangedEventArgs> Changed;
	/// <summary>Stops any evaluation that is still running for the value.</summary>
	void Shutdown();
}

/// <summary>A value as the watch windows show it, and format it for display.</summary>
public interface ValueInfo
{
	NodeFlag Flags { get; }
	/// <summary>The icon shown beside the value, or null.</summary>
	Enum Icon { get; }
	string Format(PortableValueFormattingOptions options);
	bool IsSameValue(ValueInfo other);
}

/// <summary>A value that is only a text: a message, an error or a placeholder.</summary>
public class TextDataRenderer : ValueInfo
{
	readonly string _Text;
	readonly string _Details;

	public TextDataRenderer(string text, NodeFlag flags, Enum icon, string details)
	{
		_Text = text;
		Flags = flags;
		Icon = icon;
		_Details = details;
	}

	public NodeFlag Flags { get; }
	public Enum Icon { get; }

	public string Format(PortableValueFormattingOptions options) => _Details == null ? _Text : _Text + " (" + _Details + ")";

	public bool IsSameValue(ValueInfo other) => other is TextDataRenderer t && t._Text == _Text && t.Flags == Flags;

	public override string ToString() => _Text;
}

/// <summary>The children of a debugged value, which are loaded in batches.</summary>
public interface ChildrenCollection
{
	/// <summary>True once every child is loaded, false while loading, null when unknown.</summary>
	bool? HasLoaded { get; }
	/// <summary>The children loaded so far; null until any is.</summary>
	DebugValue[] Items { get; }
	event EventHandler<ChildrenChangedArgs> ChildrenUpdated;
}

/// <summary>Children of a value that were loaded: the new ones, where they start, and whether more follow.</summary>
public class ChildrenChangedArgs : EventArgs
{
	public readonly DebugValue[] Items;
	public readonly int StartIndex;
	public readonly FrameChangeKind Kind;
	public readonly ChangeBatch Batch;

	public ChildrenChangedArgs(DebugValue[] items, int startIndex, FrameChangeKind kind, ChangeBatch batch)
	{
		Items = items;
		StartIndex = startIndex;
		Kind = kind;
		Batch = batch;
	}

	/// <summary>False once the list is complete.</summary>
	public bool MayHavePending => (Kind & FrameChangeKind.Completed) == 0;
}

/// <summary>A part of a debugged value that was loaded.</summary>
public class NodeChangedEventArgs : EventArgs
{
	public enum ChangeKind
	{
		Value,
		Type,
		Size,
		Offset,
	}

	public readonly ChangeKind Kind;
	public readonly ChangeBatch Batch;

	public NodeChangedEventArgs(ChangeKind kind, ChangeBatch batch)
	{
		Kind = kind;
		Batch = batch;
	}

	/// <summary>Whether the value itself was loaded (rather than its type, size or offset).</summary>
	public bool AffectsValue() => Kind == ChangeKind.Value;
}

/// <summary>
/// Change notifications collected on the debugger's thread while values are refreshed; when the
/// batch is disposed they run together on the UI thread, in the order they were queued.
/// </summary>
public sealed class ChangeBatch : IDisposable
{
	readonly UiDispatcher _Dispatcher;
	readonly List<Action<ChangeBatch>> _Actions = new List<Action<ChangeBatch>>();

	public ChangeBatch(UiDispatcher dispatcher)
	{
		_Dispatcher = dispatcher;
	}

	public void Enqueue(Action<ChangeBatch> action)
	{
		lock (_Actions)
			_Actions.Add(action);
	}

	public void Dispose()
	{
		Action<ChangeBatch>[] actions;
		lock (_Actions)
		{
			actions = _Actions.ToArray();
			_Actions.Clear();
		}
		if (actions.Length == 0)
			return;
		Action run = () =>
		{
			foreach (var a in actions)
				a(this);
		};
		if (_Dispatcher == null)
			run();
		else
			_Dispatcher.Schedule(run);
	}
}

/// <summary>
/// One evaluated expression: the engine's handle to it, its name, its value, the expression that
/// locates it and the name of its type.
/// </summary>
public struct ExpressionValue4
{
	readonly object _Handle;
	readonly string _Name;
	readonly ValueInfo _Value;
	readonly string _LocationExpression;
	readonly string _TypeName;

	public ExpressionValue4(object handle, string name, ValueInfo value, string locationExpression, string typeName = null)
	{
		_Handle = handle;
		_Name = name;
		_Value = value;
		_LocationExpression = locationExpression;
		_TypeName = typeName;
	}

	/// <summary>The engine's handle to the value, for reading its type, size and children; null for a value that is only a text.</summary>
	public object GetHandle() => _Handle;
	public string GetName() => _Name;
	public ValueInfo GetValue() => _Value;
	/// <summary>The expression that evaluates to this value.</summary>
	public string GetLocationExpression() => _LocationExpression;
	public string GetExpression() => _LocationExpression;
	/// <summary>The name of the value's type; null when the engine could not tell it.</summary>
	public string GetValueType() => _TypeName;
}

/// <summary>Loads a detail of a value on the debugger's thread.</summary>
public delegate T DataLoader<T>(WaitParameters status);

/// <summary>A watch node whose value the user can edit.</summary>
public interface IValueNode
{
	void RequestValueChange(string newValue, Action<Exception> errorCallback = null);
}

/// <summary>The elements of an array or container value, read a range at a time.</summary>
public interface CollectionAccessor
{
	int GetCount();
	ExpressionValue4[] GetElements(int first, int count, WaitParameters status);
}

/// <summary>How long a debugger call may wait: a handle that cancels it, and a deadline (default for none).</summary>
public struct WaitParameters
{
	public readonly WaitHandle CancelHandle;
	public readonly DateTime Deadline;

	public WaitParameters(WaitHandle cancelHandle, DateTime deadline)
	{
		CancelHandle = cancelHandle;
		Deadline = deadline;
	}

	public bool IsCancelled => CancelHandle?.WaitOne(0) == true || Deadline != default(DateTime) && DateTime.Now > Deadline;
}
