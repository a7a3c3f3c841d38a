using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>A place in a source file that a build message names: the file, the path as the message wrote it, and the line and column.</summary>
public class SourceLocation
{
	public SourceLocation(DocumentPath file, string parsedLocation, int line, int column)
	{
		File = file;
		ParsedLocation = parsedLocation;
		Position = new SourceCoordinates(line, column);
	}

	public DocumentPath File { get; }
	/// <summary>The path as the build message wrote it, before it was resolved.</summary>
	public string ParsedLocation { get; }
	/// <summary>The zero-based line and column.</summary>
	public SourceCoordinates Position { get; }

	/// <summary>The location as compilers write it: file(line,column), counting from 1.</summary>
	public string Description => $"{File.FileName ?? ParsedLocation}({Position.Line + 1},{Position.CharOffset + 1})";

	public bool IsValid() => File.IsValid;

	/// <summary>True when the message gave a line (the location indexes into the file).</summary>
	public bool HasIndex() => Position.Line >= 0;

	public override string ToString() => Description;
}
