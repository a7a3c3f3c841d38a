namespace Dravidor.GUI.Portable.Dialogs
{
    /// <summary>
    /// Specifies the icon style to display in the title of a dialog box.
    /// </summary>
    /// <remarks>Use this enumeration to indicate the type of message or prompt shown to the user in a dialog
    /// box. The selected icon can visually convey information, questions, warnings, errors, or hints, helping users
    /// interpret the dialog's purpose at a glance.</remarks>
    public enum CommonMessageBoxImageType
    {
        /// <summary>
        /// None shows no icon in the dialog title.
        /// </summary>
        None,
        Info,
        Question,
        Warning,
        Error,
        Hint,
    }
}
