namespace Dravidor.GUI.Portable.Services
{
    /// <summary>
    /// Determines whether the dialog is used to open or save a file.
    /// </summary>
    public enum FileDialogType
    {
        /// <summary>
        /// Open and Save decide whether the dialog picks an existing file or a file to write.
        /// </summary>
        Open,
        Save,
        /// <summary>
        /// Picks an existing file to open, as Open does.
        /// </summary>
        FileOpen = Open,
    }
}
