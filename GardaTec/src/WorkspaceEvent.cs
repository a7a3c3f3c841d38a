/// <summary>
/// What happened to the workspace, as its command router hands it to the listeners.
/// </summary>
public abstract class WorkspaceEvent
{
	public class Opened : WorkspaceEvent
	{
		public Opened(string rootPath)
		{
			RootPath = rootPath;
		}

		public string RootPath { get; }
	}

	public class Closed : WorkspaceEvent
	{
	}
}
