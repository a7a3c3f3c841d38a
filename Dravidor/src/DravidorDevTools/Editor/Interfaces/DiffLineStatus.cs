namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>
    /// How a line differs from the version it is compared with.
    /// </summary>
    public enum DiffLineStatus
    {
        Unchanged,
        Added,
        Deleted,
        ChangedHere,
        ChangedThere,
        Modified,
    }
}
