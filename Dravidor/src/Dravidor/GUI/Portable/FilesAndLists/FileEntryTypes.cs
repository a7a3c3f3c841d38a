namespace Dravidor.GUI.Portable.FilesAndLists
{
    /// <summary>Whether a path entry names a file, or the directory that a file is included from.</summary>
    public enum FileEntryTypes
    {
        File,
        IncludeDirectory,
    }
}
