using DravidorDevTools.Documents;

/// <summary>An entry of an action list (a menu of commands, links of a terminal line); the views show and invoke it.</summary>
public interface EditAction
{
}

/// <summary>A search over the code model whose results a results window shows.</summary>
public interface ISearchSession
{
}

/// <summary>A span of a document that the editor highlights (a search match, a changed region, an underline).</summary>
public interface IHighlightMarker
{
}

/// <summary>A file system that documents are opened from: the disk, or the files inside a trace.</summary>
public interface FileSystemBase : IFileSystemService
{
}

/// <summary>The preferences of a scope, one store for each preferences class.</summary>
public interface IPreferencesEngine
{
	PreferenceStore<T> GetPreferences<T>() where T : class, new();
}

/// <summary>A factory of documents that are not files, registered for the whole IDE under its ID.</summary>
public interface DocumentFactoryBase
{
	string FactoryID { get; }
}

/// <summary>The window of a document that is not a file, with the document it shows.</summary>
public interface ProjectDocument
{
	IDocument VirtualDocument { get; }
}

/// <summary>The state of a thread as a recorded event or the current stop shows it.</summary>
public interface IThreadView
{
	/// <summary>The index of the recorded event; -1 for the current stop.</summary>
	int Index { get; }
	DebugInfo.DebugMethodInfo Thread { get; }
	EventReader Scope { get; }
	/// <summary>The name of a type as the recorded event shows it, or null to use the type's own.</summary>
	string FormatTypeName(TypeInfo type);
}

/// <summary>Creates the sessions of the hosts that builds and debug sessions run on.</summary>
public interface IBuildOptions
{
	IRemoteHostSession CreateSession(RemoteHostSettings settings);
}

/// <summary>A source of geometry for a graph series: the renderer factories a series view draws with.</summary>
public interface IGeometrySource
{
}

/// <summary>What a file filter entry does with the files its pattern matches.</summary>
public enum FilterAction
{
	Hide,
	Show,
}

/// <summary>A document opened in an editor window by the document service (to a line, or to a disassembly block).</summary>
public interface IOpenedDocument
{
}

/// <summary>The result of parsing a document, as its language backend keeps it for symbol lookups and outlines.</summary>
public interface DocumentSnapshot
{
}

/// <summary>
/// A file as parsed for its outline: its text, where it came from, the parser, and the outline,
/// computed on first request.
/// </summary>
public interface FileSnapshot
{
	ISemanticOutlineParser Parser { get; }
	ParseSourceInfo SourceInfo { get; }
	string Text { get; }
	WrappedSemanticOutline GetOutline(CancelFlag cancel);
}

/// <summary>
/// The directories the IDE runs from: where it is installed, where its resources are read from
/// (the installation itself unless given otherwise), and whether it runs from a temporary copy.
/// </summary>
public class BaseDirectories
{
	public BaseDirectories(string installDirectory, string resourcesDirectory, bool isTemporary)
	{
		InstallDirectory = installDirectory;
		ResourcesDirectory = resourcesDirectory;
		IsTemporary = isTemporary;
	}

	public string InstallDirectory { get; }
	public string ResourcesDirectory { get; }
	public bool IsTemporary { get; }

	/// <summary>Where the components (the registry's plug-ins) are read from: the resources directory.</summary>
	public string ComponentSources => ResourcesDirectory;

	public bool Exists() => System.IO.Directory.Exists(InstallDirectory);
}

/// <summary>What the AI's debugger control resolves when it starts (callers pass the default: nothing beyond the annotations).</summary>
[System.Flags]
public enum ResolveOptions
{
	None = 0,
}

/// <summary>Reads the values recorded with an event: the evaluator of a thread's frame, and the source location of a recorded type.</summary>
public interface EventReader
{
	Evaluator GetEvaluator(int threadIndex, int frameIndex);
	ExpressionPath? GetTypeLocation(TypeInfo type);
}
