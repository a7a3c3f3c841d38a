namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>The check box a message box shows under its text ("Do not ask again..."), and whether the user ticked it.</summary>
	public class MessageBoxOptions
	{
		public readonly string CheckBoxText;
		public bool IsChecked;

		public MessageBoxOptions(string checkBoxText, bool isChecked)
		{
			CheckBoxText = checkBoxText;
			IsChecked = isChecked;
		}
	}

	/// <summary>The button the user pressed in a message box; Cancel also when the box was closed without a button.</summary>
	public enum MessageBoxResult
	{
		OK,
		Yes,
		No,
		Cancel,
	}

	/// <summary>Shows a MessageBoxRequest in the host's AdvancedMessageBox.</summary>
	public static class MessageBoxRequests
	{
		/// <summary>Shows the box over the host's window with the options' check box; the options get the check box's state back.</summary>
		public static MessageBoxResult ShowMessageBox(this AppHost host, MessageBoxRequest request, MessageBoxOptions options)
		{
			// The message boxes of the host (MessageDisplay) give Expired for Yes, Stale for No, Pending for OK and Loading for Cancel.
			ItemState[] buttons = request.Buttons switch
			{
				MessageBoxButtons.YesNo => new[] { ItemState.Expired, ItemState.Stale },
				MessageBoxButtons.YesNoCancel => new[] { ItemState.Expired, ItemState.Stale, ItemState.Loading },
				_ => new[] { ItemState.Pending },
			};
			bool isChecked = options?.IsChecked ?? false;
			var pressed = AdvancedMessageBox.Show(host, request.Text, request.Caption ?? host.Title ?? host.AppName, request.Image, options?.CheckBoxText, ref isChecked, buttons);
			if (options != null)
				options.IsChecked = isChecked;
			return pressed switch
			{
				ItemState.Expired => MessageBoxResult.Yes,
				ItemState.Stale => MessageBoxResult.No,
				ItemState.Pending => MessageBoxResult.OK,
				_ => MessageBoxResult.Cancel,
			};
		}
	}
}
