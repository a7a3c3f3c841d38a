using Dravidor.ObjectSystem;

namespace Dravidor.IDE.Framework.Debugging
{
	/// <summary>
	/// Each member carries its own command attribute, so adding a member adds a visible command.
	/// </summary>
	public enum DebugResumeKind
	{
		/// <summary>
		/// Commands tagged SessionActive are only offered while the debug session global condition
		/// reports an active session.
		/// </summary>
		[VisibleCommand("Continue", ToolbarItemPath = "Continue", GlobalConditionMask = DebugSessionGlobalConditions.SessionActive)]
		Continue = 0,
		[VisibleCommand("Step Into", ToolbarItemPath = "Step Into", GlobalConditionMask = DebugSessionGlobalConditions.SessionActive)]
		StepInto = 1,
		[VisibleCommand("Step Over", ToolbarItemPath = "Step Over", GlobalConditionMask = DebugSessionGlobalConditions.SessionActive)]
		StepOver = 2,
		[VisibleCommand("Step Out", ToolbarItemPath = "Step Out", GlobalConditionMask = DebugSessionGlobalConditions.SessionActive)]
		StepOut = 3,
	}

	/// <summary>
	/// No member is zero, so default(DebugStartKind) is not a named value; assign one explicitly
	/// before use.
	/// </summary>
	public enum DebugStartKind
	{
		/// <summary>
		/// Regular has no VisibleCommand attribute, so it gets no menu entry of its own.
		/// </summary>
		Regular = 1,
		/// <summary>
		/// The slash in the text nests the entry under an "Advanced Debugging" submenu.
		/// </summary>
		[VisibleCommand("Advanced Debugging/Step Into main()", GlobalConditionMask = CommandConditionMask.ProjectLoaded)]
		StepIntoMain = 2,
		[VisibleCommand("Advanced Debugging/Step Entry Point", GlobalConditionMask = CommandConditionMask.ProjectLoaded)]
		StepIntoEntryPoint = 3,
		[VisibleCommand("Advanced Debugging/Attach to Running Code", GlobalConditionMask = CommandConditionMask.ProjectLoaded)]
		Attach = 4,
	}

	/// <summary>
	/// Backward and Forward are only offered while recorded history is available.
	/// </summary>
	public enum HistoricalStepKind
	{
		[VisibleCommand("Jump to Previous Recorded Event", ToolbarItemPath = "Step Back", GlobalConditionMask = DebugSessionGlobalConditions.HistoryAvailable)]
		Backward = 0,
		[VisibleCommand("Jump to Next Recorded Event", ToolbarItemPath = "Step Forward", GlobalConditionMask = DebugSessionGlobalConditions.HistoryAvailable)]
		Forward = 1,
		/// <summary>
		/// Last has no command attribute and never appears as a menu or toolbar entry.
		/// </summary>
		Last = 2,
	}

	/// <summary>
	/// Lets the end user move the program counter
	/// to a location in an active editor view
	/// </summary>
	[CommandGroup("Debug.Document", MenuText = "_Debug")]
	public interface IDebuggerDocumentTargets : ISystematicCommandTarget
	{
		/// <summary>
		/// Moves the instruction pointer (PC) to a specific location in an editor view
		/// </summary>
		/// <param name="context">
		/// Context of the command in the open editor document
		/// </param>
		[VisibleCommand("Set Next Statement", ContextMenuPath = @"Editor/Set Next Statement", GlobalConditionMask = DebugSessionGlobalConditions.SessionActive)]
		void SetNextStatement(CommandContext2 context);
	}

	/// <summary>
	/// Handles breakpoint toggling
	/// </summary>
	[CommandGroup("Debug", MenuText = "_Debug")]
	public interface IBreakpointCommands : ISystematicCommandTarget
	{
		/// <summary>
		/// Toggles breakpoint state
		/// </summary>
		[VisibleCommand("Toggle Breakpoint", ContextMenuPath = @"Editor/Toggle Breakpoint")]
		void ToggleBreakpoint(CommandContext2 context);

		/// <summary>
		/// Toggles the break point enabled state
		/// </summary>
		[VisibleCommand("Toggle Breakpoint Enabled")]
		void ToggleBreakpointEnabled(CommandContext2 context);
	}
}
