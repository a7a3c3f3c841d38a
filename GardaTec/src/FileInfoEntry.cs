/*
 * Records a named file entry with access flags, a path and an owning snapshot.
 */
using DravidorDevTools.Documents;

public struct FileInfoEntry
{
    public readonly string Name;
    public AccessKind Flags;
    public DocumentPath Path;
    public readonly DocumentSnapshot Owner;

    /// <summary>
    /// True when Flags shares any bit with kind, so a combined kind matches on just one of its
    /// bits.
    /// </summary>
    public bool IsSet(AccessKind kind) => (Flags & kind) != 0;

    public FileInfoEntry(string name, AccessKind flags, DocumentPath path, DocumentSnapshot owner)
    {
        Name = name;
        Flags = flags;
        Path = path;
        Owner = owner;
    }
}
