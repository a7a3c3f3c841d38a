/// <summary>
/// Extension constants for workspace, project and side files, plus a file-dialog filter string for
/// workspaces.
/// </summary>
public class FileExtensions
{
	public const string WorkspaceExtension = ".sysworkspace";
	public const string WorkspaceFileFilter = "Dravidor Workspace Files|*.sysworkspace";
	public const string ProjectExtension = ".sysproj";
	public const string ProjectSideExtension = ".dravidoride";
}
