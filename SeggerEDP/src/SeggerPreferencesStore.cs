using System;
using System.IO;

namespace SeggerEDP;

/// <summary>
/// Keeps the J-Link folder for all projects, in a file of the user's application data folder.
/// </summary>
internal class SeggerPreferencesStore : ISeggerPreferencesStore
{
    readonly string _File;

    public SeggerPreferencesStore(string file = null)
    {
        _File = file ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodeVROOM", "SeggerEDP", "JLinkDirectory.txt");
    }

    public string JLinkDirectory
    {
        get => File.Exists(_File) ? File.ReadAllText(_File).Trim() : null;
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_File));
            File.WriteAllText(_File, value ?? "");
        }
    }
}
