namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The model of a modal dialog that AppHost shows in a ModalContentWindow: it builds the
	/// dialog's control and turns the button that closed it into the dialog's result.
	/// </summary>
	public interface IDialogModel<T> : IDialogHost<T>
	{
	}
}
