/// <summary>
/// Where the open workspace lives: the folder that holds its files (RootPath) and the workspace file.
/// The AI session history and the recorded debug sessions are kept under that folder.
/// </summary>
public class PromptLookupOptions
{
	public PromptLookupOptions(string rootPath, string workspaceFileName)
	{
		RootPath = rootPath;
		WorkspaceFileName = workspaceFileName;
	}

	/// <summary>The workspace's root folder.</summary>
	public readonly string RootPath;

	public readonly string WorkspaceFileName;
}
