using DravidorDevTools.Documents;

/// <summary>
/// A source file stored in a recorded debug session, as the recording lists it.
/// </summary>
public class SavedFileRecord
{
	public SavedFileRecord(DocumentPath sourcePath)
	{
		SourcePath = sourcePath;
	}

	/// <summary>Where the file was when the session was recorded.</summary>
	public DocumentPath SourcePath { get; }
}
