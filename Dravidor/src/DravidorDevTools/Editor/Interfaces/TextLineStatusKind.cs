namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>
    /// The edit state of a line shown in the status margin: untouched, changed since the last save,
    /// or changed and saved.
    /// </summary>
    public enum TextLineStatusKind
    {
        None,
        Modified,
        Saved,
    }
}
