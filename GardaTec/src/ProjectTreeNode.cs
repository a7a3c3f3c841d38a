/*
 * Shows one project in the tree by forwarding to the project's output item node, and registers
 * itself as that project's view. When the wrapped node's owner has a systematic node, it lazily
 * adds a child command node there that offers Build, Rebuild, Clean, Debug Project and Set as
 * Startup Project for this project. The Enabled bit of Mode is set only for the startup project
 * when the workspace holds more than one project.
 */
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;

class ProjectTreeNode : ForwardingTreeNode
{
	public readonly ProjectWorkspace.ProjectContext Project;

	public ProjectTreeNode(ProjectWorkspace.ProjectContext pc) : base(pc.Items.Output)
	{
		Project = pc;
		// Each construction replaces the project's view with the newest node; WorkspaceNode2
		// builds a new one on every GetChildren call.
		pc.ProjectView = this;
	}

	private ProjectCommandsNode _CommandsNode;
	public override IFocusAware Owner
	{
		get
		{
			// The command node is created on the first Owner read that finds a systematic node. If
			// none exists yet, the next read tries again, and once created the node is reused.
			if (_CommandsNode == null)
			{
				var dest = inner.Owner?.SystematicNode;
				if (dest != null)
					_CommandsNode = new ProjectCommandsNode(dest.AddChild("WorkspaceCommandsNode", null), Project);
			}
			return inner.Owner;
		}
	}

	protected override void AdjustFlags(ref ToggleMode ret)
	{
		base.AdjustFlags(ref ret);
		// For example, the startup project in a two-project workspace gets Enabled set, while the
		// only project of a workspace has it cleared.
		if (Project.IsStartup && !Project.IsOnlyProject)
			ret |= ToggleMode.Enabled;
		else
			ret &= ~ToggleMode.Enabled;
	}

	class ProjectCommandsNode : DocumentHostBase
	{
		public readonly CommandTarget commandTarget;
		public ProjectCommandsNode(SystematicScope node, ProjectWorkspace.ProjectContext c) : base(node)
		{
			commandTarget = new CommandTarget(c);
			// Registering on the new child scope is what makes the attributed commands below
			// available for this project.
			ErrorReporter.RegisterCommandTarget(base.SystematicNode, commandTarget, CommandFlags.None);
		}

		[CommandGroup("ProjectItem")]
		public class CommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
		{
			private ProjectWorkspace.ProjectContext _ProjectContext;
			public CommandTarget(ProjectWorkspace.ProjectContext c)
			{
				_ProjectContext = c;
			}

			[Command("File Tree", "Build", GlobalConditionMask = CommandConditionMask.None)]
			public void BuildProject(CommandContext2 ctx)
			{
				// Build, Rebuild and Clean each pass the matching workspace routine to the project
				// context to run.
				_ProjectContext.ExecuteRoutine(WorkspaceCommands2.BuildWorkspace);
			}

			[Command("File Tree", "Rebuild", GlobalConditionMask = CommandConditionMask.None)]
			public void RebuildProject(CommandContext2 ctx)
			{
				_ProjectContext.ExecuteRoutine(WorkspaceCommands2.RebuildWorkspace);
			}

			[Command("File Tree", "Clean", GlobalConditionMask = CommandConditionMask.None)]
			public void CleanProject(CommandContext2 ctx)
			{
				_ProjectContext.ExecuteRoutine(WorkspaceCommands2.CleanWorkspace);
			}

			[Command("File Tree", "Debug/Debug Project", GlobalConditionMask = CommandConditionMask.None)]
			public void DebugProject(CommandContext2 ctx)
			{
				// Starts a regular debug session for this project.
				_ProjectContext.StartDebugger(Dravidor.IDE.Framework.Debugging.DebugStartKind.Regular);
			}

			[Command("File Tree", "Set as Startup Project")]
			public void SetAsStartupProject(CommandContext2 ctx)
			{
				_ProjectContext.Redo();
			}
		}
	}
}
