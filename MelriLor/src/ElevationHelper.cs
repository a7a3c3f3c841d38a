/*
 * Decides whether a saved installation job must run elevated and sets up a ProcessStartInfo that
 * relaunches the current executable with privileges, through pkexec on Linux or the runas verb
 * elsewhere.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using MelriLor.Shared;

public static class ElevationHelper
{
	private static class RootUserNative
	{
		[DllImport("libc")] private static extern uint getuid();

		public static bool IsRunningAsRoot() => getuid() == 0;
	}

	public static bool NeedsElevation(InstallationJob o) 
	{
		if (!o.InstallForAllUsers) 
			return false;
		
		// Only Linux checks for root (user id 0); on other platforms this never asks for
		// elevation.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && !RootUserNative.IsRunningAsRoot())
			return true;
		return false;
	}

	public static bool NeedsElevationAtPath(string path)
	{
		try
		{
			return NeedsElevation(InstallationJob.Load(path));
		}
		catch
		{
			return false;
		}
	}
	
	public static void ConfigureElevatedStart(ProcessStartInfo i, string args)
	{
		var exePath = System.Environment.GetCommandLineArgs()[0];
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			// ChangeExtension with "" leaves a trailing dot, so "tool.dll" becomes "tool.", which
			// TrimEnd then strips to "tool".
			exePath = Path.ChangeExtension(exePath, "").TrimEnd('.');
			i.FileName = "pkexec";
			i.Arguments = "\"" + exePath + "\" " + args;
		}
		else
		{
			i.FileName = exePath;
			i.Arguments = args;
			i.Verb = "runas";
		}
	}
}
