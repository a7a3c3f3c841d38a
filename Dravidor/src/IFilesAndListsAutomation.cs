/*
 * Carries data for path-transformation, completion and notification events, and holds the default
 * provider identifier strings. PathTransformEventArgs pairs a flag set of requested
 * transformations with a mode that decides how UpdatePath rewrites Path.
 */
using System;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.Portable;

public class PathTransformEventArgs : EventArgs
{
	/// <summary>
	/// Starts with only variable substitution requested.
	/// </summary>
	public AutoPathTransformationTypes TransformationTypes = AutoPathTransformationTypes.SubstituteVariables;
	public FileEntryTypes TransformMode;
	public string Label;
	public string Path;
	/// <summary>
	/// True when any bit of the argument is also set here, so a combined argument matches if at
	/// least one of its flags is present.
	/// </summary>
	public bool HasTransformation(AutoPathTransformationTypes transformation) { return 0 != (TransformationTypes & transformation); }
	public void UpdatePath(string defaultFileName)
	{
		// IncludeDirectory strips the last segment, e.g. C:\proj\a.c becomes C:\proj; any other
		// mode appends the name, e.g. C:\proj plus main.c gives C:\proj\main.c.
		if (TransformMode == FileEntryTypes.IncludeDirectory)
			Path = System.IO.Path.GetDirectoryName(Path);
		else
			Path = System.IO.Path.Combine(Path, defaultFileName);
	}
	public bool IsFolder;
	public IPathAccessor Resolver;
}

public class CompletionEventArgs : EventArgs
{
	public string Id;
	public ToggleState Target;
	public IPathAccessor Resolver;
}

public class NotificationEventArgs : EventArgs
{
	public string Message;
}

public static class DefaultIdentifiers
{
	private static readonly string _FSAcessor_DefaultProviderId = "com.dravidor.fsaccessor.default";
	public static string FileSystemAccessorId => _FSAcessor_DefaultProviderId;

	private static readonly string _PathTransformer_DefaultProviderId = "com.dravidor.pathtransformer.default";
	public static string PathTransformerId => _PathTransformer_DefaultProviderId;

	private static readonly string _PersistableDirectories_DefaultProviderId = "com.dravidor.persistdirs.default";
	public static string PersistDirsId => _PersistableDirectories_DefaultProviderId;

	private static readonly string _CompletionProvider_DefaultProviderId = "com.dravidor.completionprovider.default";
	public static string CompletionProviderId => _CompletionProvider_DefaultProviderId;
}
