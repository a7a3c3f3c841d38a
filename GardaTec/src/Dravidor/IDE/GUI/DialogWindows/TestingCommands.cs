/*
 * Adds a Tools command target with test commands. One command rebuilds the dock layout from the
 * current tool-window locations and checks that it matches the layout that was there before.
 * Another opens the control test dialog.
 */
using Dravidor.ObjectSystem;
using System;
using System.Text;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.IDE.GUI.DialogWindows
{
	[CommandGroup("Tools", DisplayName = "_Tools")]
	public class TestingCommands : DocumentHostBase, ISystematicCommandTargetWithNewCommands
	{
		MainController _Root;

		public TestingCommands(MainController root, SystematicScope parentSystematicNode) : base(parentSystematicNode)
		{
			_Root = root;
			ErrorReporter.RegisterCommandTarget(SystematicNode, this, CommandFlags.None);
		}
		[VisibleCommand("Validate Window Layout")]
		public void ValidateWindowLayout(CommandContext2 context)
		{
			// The current tool-window locations are captured before the rebuild, and the
			// workspace's layout handler is saved so it can be put back.
			var toolInfo = new ToolWindowLocationList();
			_Root.toolWindows.MergeLocationsInto(toolInfo);

			var originalLayout = _Root.DockController.GetLayout();
			var savedLayout = _Root.core.workspace.Layout.Handler;
			var sb = new System.Text.StringBuilder();
			_Root.toolWindows.PreselectWindowsForNewLayout();
			_Root.toolWindows.ApplyLocations(_Root.core.workspace.CurrentLayout, null, toolInfo, sb);

			var newLayout = _Root.DockController.GetLayout();

			// The two layouts are compared by their debug snapshot strings. On a mismatch,
			// answering yes restores the saved layout handler.
			if (originalLayout.DebugSnapshot == newLayout.DebugSnapshot)
				_Root.Owner.Messages.ShowMessage("Window layout is identical after rebuilding", CommonMessageBoxImageType.Info);
			else
			{
				sb.AppendLine("=== Original layout ===");
				sb.AppendLine(originalLayout.DebugSnapshot);
				sb.AppendLine("=== New layout ===");
				sb.AppendLine(newLayout.DebugSnapshot);

				if (_Root.Owner.Messages.Show("Window layout mismatched after rebuilding. Restore original layout?.", CommonMessageBoxImageType.Question))
					_Root.core.workspace.Layout.Handler = savedLayout;
			}
		}

		public void ShowTestDalog(CommandContext2 systematicNode, TestCommands testDialogType)
		{
			switch(testDialogType)
			{
				case TestCommands.TestControls:
					_Root.Owner.ShowModel<bool>(new ControlTestWindowContent.ModelImpl(_Root));
					break;
				default:
					// Only TestControls is handled; any other value throws ArgumentException.
					throw new ArgumentException("Unsupported dialog type: " + testDialogType);
			}
		}
	}
}
