namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>
    /// The mark a diff puts over a line in the scroll bar and the text.
    /// </summary>
    public enum DiffLineOverlayType
    {
        None,
        Added,
        Deleted,
        TextInserted,
        TextDeleted,
        Edited,
        Mixed,
        Conflict,
        ConflictBlock1,
        ConflictBlock2,
    }
}
