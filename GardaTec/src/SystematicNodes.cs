using System;
using Dravidor.ObjectSystem;

/// <summary>
/// A node of the command tree that the IDE's objects hang in. Each node knows its parent, its
/// own step of the command path, and the runner that creates the contexts of its commands.
/// </summary>
public interface ISystematicNode
{
	ISystematicNode GetParent();
	CommandSegment GetSegment();
	CommandRunner GetRunner();

	/// <summary>The command scope the node is in (the nearest one up the tree), which routes its key bindings; null outside any.</summary>
	internal CommandScope GetScope()
	{
		for (ISystematicNode n = this; n != null; n = n.GetParent())
			if (n is CommandNode cn && cn.Owner is CommandScope scope)
				return scope;
		return null;
	}
}

/// <summary>
/// A node that holds an object (a document, tool window or service) and the nodes below it.
/// </summary>
public interface SystematicScope : ISystematicNode
{
	SystematicScope AddChild(string name, NodeOptions options = null);
	ICommandGroup AddTarget(string name, NodeOptions options = null);
	void Attach(IFocusAware obj);
	void Detach(IFocusAware obj);
}

/// <summary>
/// A node that holds command targets keyed by name.
/// </summary>
public interface ICommandGroup : ISystematicNode
{
	DocumentHost AddChild(string key, NodeOptions options = null);
}

/// <summary>
/// A scope node that can host documents.
/// </summary>
public interface DocumentHost : SystematicScope
{
}

/// <summary>
/// The options that a node hands down to the nodes below it, such as the command scope that
/// routes their key bindings.
/// </summary>
public interface NodeOptions
{
}

/// <summary>
/// An object that lives in a node of the command tree.
/// </summary>
public interface IFocusAware
{
	SystematicScope SystematicNode { get; }
}

/// <summary>
/// What changed about the focus or visibility of a document or tool window, or of the state it
/// shows.
/// </summary>
public enum FocusState
{
	None = 0,
	Unchanged,
	Visible,
	Focused,
	Unfocused,
	IsDeactivated,
	TrackedStorageMayHaveChanged,
	ToolchainHasBeenChanged,
}

/// <summary>
/// The base of the IDE's documents and services: it attaches itself to its node of the command
/// tree and detaches when disposed.
/// </summary>
public abstract class DocumentHostBase : IFocusAware, IDisposable
{
	public SystematicScope SystematicNode { get; }

	protected DocumentHostBase(SystematicScope node)
	{
		SystematicNode = node;
		node?.Attach(this);
	}

	bool _Disposed;

	public virtual void Dispose()
	{
		_Disposed = true;
		SystematicNode?.Detach(this);
	}

	/// <summary>
	/// Makes sure the host can serve a request: it was not disposed (a request that comes in
	/// after the host went away fails here); hosts with parts that start lazily start them too.
	/// </summary>
	protected internal virtual void EnsureInitialized()
	{
		if (_Disposed)
			throw new ObjectDisposedException(GetType().Name);
	}
}

/// <summary>
/// An item of a menu tree: its caption and key binding, its state, its sub-items, and the action
/// it runs. MenuKey identifies the item when menu trees are merged.
/// </summary>
public interface IMenuElement
{
	int SortingKey { get; set; }
	bool IsVisible { get; }
	bool IsEnabled { get; }
	string MenuKey { get; }
	ICommandArgs Shortcut { get; }
	string Caption { get; }
	/// <summary>The icon shown for the element ("icon|text" shows the icon with a label); null for none.</summary>
	string IconName => null;
	System.Collections.Generic.IEnumerable<IMenuElement> Children { get; }
	void Execute();
	event Action StateChanged;
}

/// <summary>
/// Where the command system logs what it finds and reports the exceptions of commands.
/// </summary>
public interface IHostShell
{
	void Log<T>(ISystematicNode source, T payload, string message, LogFlags flags = default) where T : Enum;
	void LogError(ISystematicNode source, string message, Exception exception, ErrorCategory category = default);
	void ReportException(Exception exception);
}

public enum LogFlags
{
	None = 0,
	Warning = 1,
	Error = 2,
}
