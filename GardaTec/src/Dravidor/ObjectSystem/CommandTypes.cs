using System;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// The IDE state that MainWorkspace sets, one value at a time (Debugging over Building over
	/// HasProjects). A command whose GlobalConditionMask shares a bit with the state is enabled;
	/// the combined values below name the states in which a command makes sense.
	/// </summary>
	[Flags]
	public enum CommandConditionMask
	{
		None = 0,
		HasProjects = 1,
		Building = 2,
		Debugging = 4,
		/// <summary>Focus conditions, set by the views that track focus.</summary>
		DocumentOrOtherToolWindowIsInFocus = 8,
		AnyView = 16,
		TracingSupported = 32,
		ProjectLoaded = HasProjects | Building | Debugging,
		OpenSolution = ProjectLoaded,
		DebuggingAllowed = HasProjects,
		DebugSessionNotStarted = HasProjects | Building,
		DebugSessionActive = Debugging,
		DebuggerActive = Debugging,
		DebuggerAttached = Debugging,
		DebugSessionIdle = HasProjects,
		Any = ProjectLoaded | DocumentOrOtherToolWindowIsInFocus | AnyView | TracingSupported,
	}

	/// <summary>
	/// How a command target is registered in its scope.
	/// </summary>
	[Flags]
	public enum CommandFlags
	{
		None = 0,
		/// <summary>The target's key bindings yield to those of every other target.</summary>
		BottomMost = 1,
		Maximal = 2,
	}

	/// <summary>
	/// The status that a command's status property reports. Enabled is the same status as Normal:
	/// the menus show only a Normal command.
	/// </summary>
	public enum CommandAvailability
	{
		Normal = 0,
		Enabled = Normal,
		Disabled = 2,
	}

	/// <summary>
	/// An object whose public methods taking a CommandContext2 first are commands. The interfaces
	/// that derive from it name command groups; a class that implements
	/// ISystematicCommandTargetWithNewCommands declares its own.
	/// </summary>
	public interface ISystematicCommandTarget
	{
	}

	public interface ISystematicCommandTargetWithNewCommands : ISystematicCommandTarget
	{
	}

	public interface ISystematicCommandTargetWithStatus : ISystematicCommandTarget
	{
		/// <summary>Raised when the status (enabled, checked, text) of one of the target's commands changes.</summary>
		event StatusChangedHandler<ISystematicCommandTargetWithStatus> CommandStatusChanged;
	}

	/// <summary>
	/// What a command is invoked with: ITargetContext or IObjectContextBase say on what.
	/// </summary>
	public interface CommandContext2
	{
	}

	public interface ITargetContext
	{
		ISystematicCommandTarget Target { get; }
	}

	public interface IObjectContextBase
	{
		IMenuElement Object { get; }
	}

	public interface ICommandSink
	{
		void Flush();
	}

	public interface ICommandRegistry
	{
		void Register(Type type);
	}

	/// <summary>
	/// Creates the contexts that commands are invoked with, and holds the shell that their nodes
	/// report to.
	/// </summary>
	public interface CommandRunner
	{
		CommandContext2 CreateContext(CommandContextInfo info);
		ICommandSink CreateSink();
		IHostShell Shell { get; }
	}

	/// <summary>
	/// Where a command runs: the node of the command tree, the target it runs on, and the menu
	/// element that invoked it, if any.
	/// </summary>
	public struct CommandContextInfo
	{
		public readonly ISystematicNode Node;
		public readonly ISystematicCommandTarget Target;
		readonly IMenuElement _MenuElement;

		public CommandContextInfo(ISystematicNode node, ISystematicCommandTarget target)
		{
			Node = node;
			Target = target;
			_MenuElement = null;
		}

		CommandContextInfo(CommandContextInfo other, IMenuElement element)
		{
			Node = other.Node;
			Target = other.Target;
			_MenuElement = element;
		}

		/// <summary>The same context for a command run from a menu item: the item that ran it.</summary>
		public CommandContextInfo WithMenuElement(IMenuElement element) => new CommandContextInfo(this, element);

		public IMenuElement GetMenuElement() => _MenuElement;
	}

	/// <summary>
	/// One step of a command path: a member (".Editor") or a key ("[main.c]").
	/// </summary>
	public abstract class CommandSegment
	{
		public readonly string Name;

		protected CommandSegment(string name)
		{
			Name = name;
		}

		public abstract string ToPathString();

		public override string ToString() => ToPathString();

		public class Member : CommandSegment
		{
			public Member(string name) : base(name)
			{
			}

			public override string ToPathString() => "." + Name;
		}

		public class Key : CommandSegment
		{
			public Key(string name) : base(name)
			{
			}

			public override string ToPathString() => "[" + Name + "]";
		}
	}

	/// <summary>
	/// The base of a command target that adds commands to the group of T; its commands act on the
	/// T object that the context carries.
	/// </summary>
	public abstract class StructuredEditingTargetBase<T> : ISystematicCommandTarget where T : class
	{
		public static T GetObject(CommandContext2 context) => (context as ITargetContext)?.Target as T ?? (context as IObjectContextBase)?.Object as T;
	}
}

/// <summary>A command target registered in a command scope; disposing it takes the target out.</summary>
public interface ITargetRegistration : IDisposable
{
	bool HasFlag2(Dravidor.ObjectSystem.CommandFlags flag);
}

/// <summary>The handling of a command scope's keys by one object at a time; disposing it ends it.</summary>
public interface ICommandScopeHandle : IDisposable
{
	/// <summary>Runs the command bound to the key; false when no enabled command has it.</summary>
	bool TryExecute(Dravidor.ObjectSystem.ICommandArgs key);
	string Description { get; }
}
