namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>The buttons a message box offers.</summary>
	public enum MessageBoxButtons
	{
		OK,
		YesNo,
		YesNoCancel,
	}

	/// <summary>A message box to show: its text, buttons, icon and caption.</summary>
	public class MessageBoxRequest
	{
		public readonly string Text;
		public readonly MessageBoxButtons Buttons;
		public readonly CommonMessageBoxImageType Image;
		/// <summary>The window caption; null leaves the application's name.</summary>
		public readonly string Caption;

		public MessageBoxRequest(string text, MessageBoxButtons buttons, CommonMessageBoxImageType image, string caption)
		{
			Text = text;
			Buttons = buttons;
			Image = image;
			Caption = caption;
		}
	}
}
