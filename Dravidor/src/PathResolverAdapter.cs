/*
 * Adapts AppServices to IPathAccessor, forwarding each conversion unchanged to the instance given
 * at construction.
 */
using Dravidor.GUI.Portable.FileManagement;
public class PathResolverAdapter : IPathAccessor
{
	private readonly AppServices _Consumer;

	public PathResolverAdapter(AppServices consumer)
	{
		_Consumer = consumer;
	}

	public string ToRelativePath(FileDialogOptions options)
	{
		return _Consumer.FormatProjectPath(options);
	}

	public string ToAbsolutePath(ControlFileEntry entry)
	{
		// Uses only Folder and Name from the entry.
		return _Consumer.FormatAbsolutePath(entry.Folder, entry.Name);
	}
}
