using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>
/// A place in a source file that a lookup found: the file and position, and the outline node
/// there once it is known (given with the location, or resolved later by SetResolved).
/// </summary>
public class SourceLocation2
{
	ResolvedReference2? _Resolved;

	public SourceLocation2(DocumentPath path, SourceCoordinates position, VisitableNodeReference? lookup)
	{
		Path = path;
		Position = position;
		if (lookup.HasValue)
			_Resolved = new ResolvedReference2(path, lookup.Value);
	}

	public DocumentPath Path { get; }
	public SourceCoordinates Position { get; }

	public DocumentPath GetPath() => Path;

	/// <summary>True for a location in a file, that can be looked up.</summary>
	public bool IsValid() => Path.IsValid && Position.Valid;

	/// <summary>True once the outline node at the location is known.</summary>
	public bool IsResolved() => _Resolved.HasValue;

	/// <summary>Records the outline node the location was resolved to.</summary>
	public void SetResolved(ResolvedReference2 reference) => _Resolved = reference;

	/// <summary>True when the file belongs to a project (its path names the target that holds it).</summary>
	public bool HasProject() => Path.TargetID != null;

	/// <summary>The node at the location, or the whole file while the node is not known.</summary>
	public ResolvedReference2 ToResolvedReference() => _Resolved ?? new ResolvedReference2(Path, default(VisitableNodeReference));

	public override string ToString() => $"{Path.FileName}:{Position.Line + 1}";
}
