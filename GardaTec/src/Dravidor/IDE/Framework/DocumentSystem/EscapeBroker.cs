/*
 * Keeps a list of dismissable attachments; the dismiss command walks it newest first, removes each
 * one that reports Visible, and stops at the first one that is not Enabled.
 */
using System.Collections.Generic;
using Dravidor.ObjectSystem;

namespace Dravidor.IDE.Framework.DocumentSystem
{
	[CommandGroup("Editor", InsertBefore = "_Edit")]
	public class EscapeBroker : ISystematicCommandTargetWithNewCommands
	{
		[VisibleCommand("Dismiss Editor Attachments", HideFromMenu = true)]
		public void DismissEditorAttachments(CommandContext2 ctx)
		{
			for (int i = _Attachments.Count - 1; i >= 0; i--)
			{
				var res = _Attachments[i].GetFlags(false);
				if (res.HasFlag(DisplayFlags.Visible))
					_Attachments.RemoveAt(i);
				// An attachment that lacks Enabled is still removed if it is visible, but it ends
				// the walk, so older attachments stay in the list.
				if (!res.HasFlag(DisplayFlags.Enabled))
					break;
			}
		}

		public void RegisterDismissableAttachment(IFlagsProvider da)
		{
			_Attachments.Add(da);
		}

		internal void RemoveDismissableAttachment(IFlagsProvider da)
		{
			_Attachments.Remove(da);
		}

		List<IFlagsProvider> _Attachments = new List<IFlagsProvider>();
	}
}
