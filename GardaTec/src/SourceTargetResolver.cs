using DravidorDevTools.Documents;

/// <summary>
/// Finds the build target (project) a source file belongs to, for the call stack's frames.
/// </summary>
public interface SourceTargetResolver
{
	/// <summary>The target of the file; an empty TargetInfo when no project has it.</summary>
	TargetInfo ResolveDocumentLocation(DocumentPath path);

	TargetInfo Resolve(DocumentPath path) => ResolveDocumentLocation(path);
}
