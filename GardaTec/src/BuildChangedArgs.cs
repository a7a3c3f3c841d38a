/*
 * Event arguments for ProjectBuilder's ActiveBuildChanged: one subclass carries the new active
 * runner, which may be null, and the other a build operation plus whether it was added or removed.
 */
using System;

public class BuildChangedArgs : EventArgs
{
	public BuildChangedArgs()
	{
	}

	public class ActiveBuildChangedArgs : BuildChangedArgs
	{
		public readonly ProjectBuildRunner Build;

		public ActiveBuildChangedArgs(ProjectBuildRunner build)
		{
			Build = build;
		}
	}

	public class BuildSourceChangedArgs : BuildChangedArgs
	{
		public readonly SimpleBuildOperation Source;
		public readonly bool IsAdded;

		public BuildSourceChangedArgs(SimpleBuildOperation source, bool isAdded)
		{
			Source = source;
			IsAdded = isAdded;
		}
	}
}
