using Dravidor.GUI.Portable.Services;

/// <summary>
/// What a file dialog asks for: its kind, title and filter ("Description|*.ext"), and the
/// extension added to a name typed without one.
/// </summary>
public class FileDialogOptions
{
    public FileDialogOptions()
    {
    }

    public FileDialogOptions(FileDialogType dialogType, string title, string filter)
    {
        DialogType = dialogType;
        Title = title;
        Filter = filter;
    }

    public FileDialogType DialogType { get; set; }
    public string Title { get; set; }
    public string Filter { get; set; }
    public string DefaultExtension { get; set; }
    /// <summary>The folder the dialog starts in.</summary>
    public string InitialDirectory { get; set; }
    /// <summary>The file name the dialog proposes.</summary>
    public string FileName { get; set; }
}
