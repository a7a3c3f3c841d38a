using System.IO;

namespace MelriLor.Shared;

public static class InstallJobManager
{
	/// <summary>
	/// The uninstall script removes this file from the installation folder, which holds one
	/// folder per version.
	/// </summary>
	public const string JobFileName = "InstallJob.xml";

	/// <summary>
	/// Looks for the job file in the application folder, then in the installation folder above
	/// it. Returns null when neither has one; a file that is there but unreadable throws.
	/// </summary>
	public static InstallationJob FindOptionalJob(string appDirectory)
	{
		var file = FindJobFile(appDirectory);
		return file == null ? null : InstallationJob.Load(file);
	}

	/// <summary>The path of the job file that FindOptionalJob reads, or null when there is none.</summary>
	public static string FindJobFile(string appDirectory)
	{
		var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory));
		foreach (var candidate in new[] { dir, Path.GetDirectoryName(dir) })
		{
			if (candidate != null && File.Exists(Path.Combine(candidate, JobFileName)))
				return Path.Combine(candidate, JobFileName);
		}
		return null;
	}
}
