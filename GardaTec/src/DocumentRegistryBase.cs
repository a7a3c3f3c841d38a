using DravidorDevTools.Documents;

/// <summary>
/// The documents a recorded debug state refers to: each is registered once and given an index
/// that frames store instead of the path.
/// </summary>
public interface DocumentRegistryBase
{
	void Register(DocumentPath documentPath);
	/// <summary>The name a document is shown under, by its index.</summary>
	string GetDisplayNameAt(int fileIndex);
	/// <summary>Registers the files the frames of <paramref name="state"/> name through <paramref name="resolver"/> and points the frames at them.</summary>
	void RebaseLocations(DebugInfo.DebugMethodInfo state, IPathResolver resolver);
}

/// <summary>Turns the file index of a recorded frame into the file's path.</summary>
public interface IPathResolver
{
	DocumentPath ResolvePath(int index);
}
