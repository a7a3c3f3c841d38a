using Dravidor;
using System.Linq;
using Dravidor.DockingFramework;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;

#region Locations of global settings files

/// <summary>
/// Global constants that can be accessed in readonly mode from any other extension or dependent projects.
/// </summary>
public static class SettingKeys
{
	public const string CommonGuiSection = "internal:CommonGUI";
	public const string GlobalSettingsKey = "GlobalSettings";
	public const string FallbackLocationKey = "FallbackLocation";
	public const string DebugSummaryKey = "DebugSessionSummary";
	public const string DisassemblyKey = "Disassembly";
	public const string WorkspaceConfigKey = "WorkspaceConfigurations";
}

public static class ConfigKeys
{
	public const string ContextWindowSizeKey = "ContextWindowSize";
}
#endregion

#region Dravidor.ObjectSystem Menu-bar/toolbar commands
/// <summary>
/// The list of menu-bar or toolbar commands displayed by the extension.
/// </summary>
public enum WorkspaceCommands2
{
	/// <summary>
	/// Builds the workspace.
	/// </summary>
	[VisibleCommand("Build Workspace", ToolbarItemPath = "Build Workspace", GlobalConditionMask = CommandConditionMask.DocumentOrOtherToolWindowIsInFocus | CommandConditionMask.AnyView | CommandConditionMask.DebugSessionNotStarted)]
	BuildWorkspace,
	/// <summary>
	/// Removes all build artifacts.
	/// </summary>
	[VisibleCommand("Clean Workspace", GlobalConditionMask = CommandConditionMask.DocumentOrOtherToolWindowIsInFocus | CommandConditionMask.AnyView | CommandConditionMask.DebugSessionNotStarted)]
	CleanWorkspace,
	/// <summary>
	/// Removes all build artifacts and builds the workspace.
	/// </summary>
	[VisibleCommand("Rebuild Workspace", GlobalConditionMask = CommandConditionMask.DocumentOrOtherToolWindowIsInFocus | CommandConditionMask.AnyView | CommandConditionMask.DebugSessionNotStarted)]
	RebuildWorkspace,
}

public enum TestCommands
{
	[VisibleCommand("Test Controls")]
	TestControls,
}

public enum MenuCommands
{
	[VisibleCommand("Configure Appearance...")]
	ConfigureAppearance,
	[VisibleCommand("Key Bindings...")]
	KeyBindings,
	[VisibleCommand("/Help/About...")]
	HelpAbout,
}
#endregion

#region Constants

public static class ResourceLimits
{
	public const int SmallLimit = 1000;
	public const int LargeLimit = 2000;
}

public static class OffsetLimits
{
	public const int MinimumOffset = -1000;
	public const int ZeroOffset = 0;
	public const int MaximumOffset = 1000;
	public const int StepSize = 100;
}

#endregion
