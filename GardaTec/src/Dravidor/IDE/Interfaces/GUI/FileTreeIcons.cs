/*
 * Icon sets for file tree nodes, status overlays and tool windows, each registered under an
 * IconEnum category; only the tool window set also passes 16.
 */
using Dravidor.Core.Settings;

namespace Dravidor.IDE.Interfaces.GUI
{
	[IconEnum("File Tree/Common Nodes")]
	public enum FileTreeIcons
	{
		None,
		FolderOpen,
		FolderClosed,
		TextFile,
		Workspace,
		Error,
		RecordedSession,
		TemporaryRecordedSession,
		RecordingSessionFolder,
		GenericProject,
	}

	[IconEnum("Status Overlays")]
	public enum StatusOverlayIcons
	{
		None,
		LoadInProgress,
		HasError,
	}

	[IconEnum("Tool Windows/Common", 16)]
	public enum ToolWindowIcons
	{
		None,
		Files,
		Diagnostics,
		Outline,
		Symbols,
		Errors,
		Output,
		QuickProperties,
		Breakpoints,
	}
}
