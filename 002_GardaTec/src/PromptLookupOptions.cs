/// <summary>
/// Where the open workspace lives: the folder that holds its files (t113) and the workspace file.
/// The AI session history and the recorded debug sessions are kept under that folder.
/// </summary>
public class PromptLookupOptions
{
	public PromptLookupOptions(string rootPath, string workspaceFileName)
	{
		t113 = rootPath;
		WorkspaceFileName = workspaceFileName;
	}

	/// <summary>The workspace's root folder.</summary>
	public readonly string t113;

	public readonly string WorkspaceFileName;
}
