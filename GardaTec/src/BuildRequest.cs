/*
 * Bundles a project file with a build type and an optional wait handle and callback. Every field
 * is fixed at construction except CompletionEvent, which stays writable.
 */
using DravidorDevTools.Building;

public class BuildRequest
{
	public readonly VirtualProjectBuildType BuildType;
	public readonly BuildCallback Callback;
	public System.Threading.EventWaitHandle CompletionEvent;
	public string ProjectFile { get; }

	public BuildRequest(string projectFile, VirtualProjectBuildType buildType, System.Threading.EventWaitHandle completionEvent = null, BuildCallback callback = null)
	{
		ProjectFile = projectFile;
		BuildType = buildType;
		CompletionEvent = completionEvent;
		Callback = callback;
	}
}
