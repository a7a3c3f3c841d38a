using DravidorDevTools.Documents;

/// <summary>
/// A file that an AI edit session changed, as the "changed files only" filter of the file tree
/// lists it, with the summary of the suggested edit as its remark.
/// </summary>
public class ChangedFileEntry
{
	public ChangedFileEntry(DocumentPath path, SingleFileEditor editor)
	{
		Path = path;
		Editor = editor;
	}

	public DocumentPath Path { get; }

	public SingleFileEditor Editor { get; }
}
