/*
 * Command target that opens test dialogs from the Tools command owner. The constructor registers
 * it for the Popup command. ShowTestDalog maps a TestDialogType to the dialog to open.
 */
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.ObjectSystem;
using System;

namespace Dravidor.IDE.GUI.DialogWindows
{
	[CommandOwner("Tools", RelativeSiblingID = "_Tools")]
	public class TestingDialogWindows : SystematicTreeNode, ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
	{
		private IDEWindow _Root;

		public TestingDialogWindows(IDEWindow root, SystematicContainer parent) : base(parent)
		{
			_Root = root;
			SystematicNode.RegisterCommandTarget(this, IDEObjectCommands.Popup);
		}

		public void ShowTestDalog(CommandContext commandArg, TestDialogType dialog)
		{
			switch (dialog)
			{
				case TestDialogType.RebuildDialog:
					// Opens the control test dialog through the IDE window's dialog manager.
					_Root.DialogManager.ShowModalCustomContent(new ControlTestWindowContent.ModelImpl(_Root));
					break;
				default:
					// Every other value throws, with the value named in the message.
					throw new ArgumentException("Unsupported dialog type: " + dialog.ToString());
			}
		}
	}
}
