/*
 * Builds the nodes of a command path and the contexts handed to commands. CommandHost owns the
 * CommandRegistry it creates from the shell it receives, and it turns a CommandContextInfo into a
 * context object. Each CommandNode links to its parent and holds one segment, so a path is read by
 * walking up the chain. ObjectNode adds member children and can hold one attached focus target,
 * while CommandGroupNode adds keyed children. A node built without NodeOptions takes its parent's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.ObjectSystem;

public class CommandHost : CommandRunner
{
	private readonly int ownerThreadId;
	internal readonly CommandRegistry registry;
	private readonly IHostShell shell;

	public ICommandRegistry Registry => registry;

	public CommandHost(IHostShell hostShell)
	{
		shell = hostShell;
		registry = new CommandRegistry(hostShell);
		// Records the managed id of the thread that constructs the host.
		ownerThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
	}
	/// <summary>
	/// A menu element takes precedence over a target. When neither is set the result is null, so
	/// the caller receives no context.
	/// </summary>
	public CommandContext2 CreateContext(CommandContextInfo info)
	{
		if (info.GetMenuElement() != null)
			return new ObjectCommandContext(info.GetMenuElement());
		else if (info.Target != null)
			return new TargetCommandContext(info);
		return null;
	}

	public ICommandSink CreateSink() => new NullSink(this);

	private class NullSink : ICommandSink
	{
		CommandHost host;
		public NullSink(CommandHost commandHost)
		{
			host = commandHost;
		}
		public void Flush()
		{
		}
	}

	public IHostShell Shell => shell;
}

class TargetCommandContext : ITargetContext, CommandContext2
{
	CommandContextInfo info;
	public TargetCommandContext(CommandContextInfo contextInfo) => info = contextInfo;

	public ISystematicCommandTarget Target => info.Target;
	public void Execute(ISystematicNode node, string commandName, object[] args)
	{
	}
}

class ObjectCommandContext : IObjectContextBase, CommandContext2
{
	readonly IMenuElement element;
	public ObjectCommandContext(IMenuElement menuElement) => element = menuElement;
	public IMenuElement Object => element;
	public void Execute(ISystematicNode node, string commandName, object[] args)
	{
	}
}

/// <summary>A node of the command path, linked to its parent node</summary>
public class CommandNode : ISystematicNode
{
	protected readonly CommandHost host;
	public CommandRunner Host => host;
	private readonly ISystematicNode parent;
	public ISystematicNode Parent => parent;
	private readonly CommandSegment segment;
	public CommandSegment Segment => segment;
	private readonly NodeOptions owner;

	public NodeOptions Owner => owner;

	public CommandNode(CommandHost commandHost, CommandNode parentNode, CommandSegment nodeSegment, NodeOptions options)
	{
		host = commandHost;
		// A node created without options inherits its parent's Owner, and a root node created
		// without options has a null Owner.
		owner = options ?? parentNode?.Owner;
		parent = parentNode;
		segment = nodeSegment;
	}

	ISystematicNode ISystematicNode.GetParent() => parent;
	CommandSegment ISystematicNode.GetSegment() => segment;
	CommandRunner ISystematicNode.GetRunner() => host;

	/// <summary>
	/// Walks from this node toward the root and stops at the first node whose segment is null, so
	/// that node marks the start of the path. The strings are reversed into root-first order,
	/// joined with no separator and stripped of leading dots. A node whose own segment is null
	/// yields an empty string.
	/// </summary>
	public string GetPath()
	{
		var parts = new List<string>();
		for (ISystematicNode o = this; o?.GetSegment() != null; o = o.GetParent())
			parts.Add(o.GetSegment().ToPathString());

		parts.Reverse();
		return string.Join("", parts).TrimStart('.');
	}
	public override string ToString() => GetPath();
}

public class ObjectNode : CommandNode, SystematicScope, DocumentHost
{
	public ObjectNode(CommandHost host, CommandNode parent, CommandSegment segment, NodeOptions options) : base(host, parent, segment, options) { }
	private IFocusAware target;
	public IFocusAware Target
	{
		get => target;
		private set
		{
			target = value;
		}
	}

	public SystematicScope AddChild(string name, NodeOptions options = null)
	{
		return new ObjectNode(host, this, new CommandSegment.Member(name), options);
	}

	public ICommandGroup AddTarget(string name, NodeOptions options = null)
	{
		return new CommandGroupNode(host, this, new CommandSegment.Member(name), options);
	}

	/// <summary>
	/// Only one target can be held at a time, so Detach must run before another object is attached.
	/// </summary>
	public void Attach(IFocusAware obj)
	{
		if (Target != null)
			throw new InvalidOperationException("The object is already attached");
		Target = obj;
	}

	public void Detach(IFocusAware obj)
	{
		// Clears whichever target is attached; obj is not compared with it.
		Target = null;
	}
}

public class CommandGroupNode : CommandNode, ICommandGroup
{
	public CommandGroupNode(CommandHost host, CommandNode parent, CommandSegment segment, NodeOptions options) : base(host, parent, segment, options) { }

	public DocumentHost AddChild(string key, NodeOptions options = null)
	{
		// A null or empty key gives the child a null segment. GetPath on that child then returns
		// an empty string, and its descendants' paths start below it.
		return new ObjectNode(host, this, string.IsNullOrEmpty(key) ? null : new CommandSegment.Key(key), options);
	}
}
