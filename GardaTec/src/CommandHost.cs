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

	public CommandHost(IHostShell a2)
	{
		shell = a2;
		registry = new CommandRegistry(a2);
		ownerThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
	}
	public CommandContext2 CreateContext(CommandContextInfo a2)
	{
		// A menu element takes precedence over a target; with neither, the context is null.
		if (a2.GetMenuElement() != null)
			return new ObjectCommandContext(a2.GetMenuElement());
		else if (a2.Target != null)
			return new TargetCommandContext(a2);
		return null;
	}

	public ICommandSink CreateSink() => new NullSink(this);

	private class NullSink : ICommandSink
	{
		CommandHost host;
		public NullSink(CommandHost a2)
		{
			host = a2;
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
	public TargetCommandContext(CommandContextInfo a2) => info = a2;

	public ISystematicCommandTarget Target => info.Target;
	public void Execute(ISystematicNode a2, string a3, object[] a4)
	{
	}
}

class ObjectCommandContext : IObjectContextBase, CommandContext2
{
	readonly IMenuElement element;
	public ObjectCommandContext(IMenuElement a2) => element = a2;
	public IMenuElement Object => element;
	public void Execute(ISystematicNode a2, string a3, object[] a4)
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

	public CommandNode(CommandHost a2, CommandNode a3, CommandSegment a4, NodeOptions a5)
	{
		host = a2;
		// A node without its own options inherits those of its parent.
		owner = a5 ?? a3?.Owner;
		parent = a3;
		segment = a4;
	}

	ISystematicNode ISystematicNode.GetParent() => parent;
	CommandSegment ISystematicNode.GetSegment() => segment;
	CommandRunner ISystematicNode.GetRunner() => host;

	public string GetPath()
	{
		var parts = new List<string>();
		// Walks up until a node without a segment, so the root is not part of the path.
		for (ISystematicNode o = this; o?.GetSegment() != null; o = o.GetParent())
			parts.Add(o.GetSegment().ToPathString());

		parts.Reverse();
		// Segments carry their own separators, and a leading dot is trimmed from the result.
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

	public SystematicScope AddChild(string a2, NodeOptions a3 = null)
	{
		return new ObjectNode(host, this, new CommandSegment.Member(a2), a3);
	}

	public ICommandGroup AddTarget(string a2, NodeOptions a3 = null)
	{
		return new CommandGroupNode(host, this, new CommandSegment.Member(a2), a3);
	}

	public void Attach(IFocusAware a2)
	{
		// Only one object may be attached at a time; Detach clears it whatever argument is given.
		if (Target != null)
			throw new InvalidOperationException("The object is already attached");
		Target = a2;
	}

	public void Detach(IFocusAware a2)
	{
		Target = null;
	}
}

public class CommandGroupNode : CommandNode, ICommandGroup
{
	public CommandGroupNode(CommandHost host, CommandNode parent, CommandSegment segment, NodeOptions options) : base(host, parent, segment, options) { }

	public DocumentHost AddChild(string a2, NodeOptions a3 = null)
	{
		// An empty or null key gives a child without a segment, which ends the path built by
		// GetPath.
		return new ObjectNode(host, this, string.IsNullOrEmpty(a2) ? null : new CommandSegment.Key(a2), a3);
	}
}
