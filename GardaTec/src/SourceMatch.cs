using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// A file that may be the source a debugger location refers to, suggested when the file the
/// debugger named was not found.
/// </summary>
public class SourceMatch
{
	readonly DocumentPath _Path;

	public SourceMatch(DocumentPath path, int score)
	{
		_Path = path;
		Score = score;
	}

	/// <summary>How many trailing path components match; higher is better.</summary>
	public int Score { get; }

	public DocumentPath GetPath() => _Path;

	public override string ToString() => _Path.FullPath;
}

/// <summary>
/// A build message that belongs to a range of a source file.
/// </summary>
public class SourceMessage
{
	public SourceMessage(DocumentPath path, SourceRange range, BuildMessageKind kind, string text)
	{
		Path = path;
		Range = range;
		Kind = kind;
		Text = text;
	}

	public DocumentPath Path { get; }
	public SourceRange Range { get; }
	public BuildMessageKind Kind { get; }
	public string Text { get; }
}
