/// <summary>
/// Looks up a path accessor, which converts between relative and absolute paths, and a transformer
/// that maps and rebases paths.
/// </summary>
public interface IFileSystemContext
{
    IPathAccessor LookupFSAccessor();
    IPathTransformer LookupPathTransformer();
}

public interface IPathAccessor
{
    string ToRelativePath(FileDialogOptions options);
    string ToAbsolutePath(ControlFileEntry entry);
}

public interface IPathTransformer
{
    void MapPath(PathTransformEventArgs args);
    void RebasePath(CompletionEventArgs args);
}
