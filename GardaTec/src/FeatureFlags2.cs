using System;

/// <summary>
/// What the IDE knows about the platform it runs on: the operating system, its path conventions,
/// and whether the Windows-only parts (the WPF shell's system fonts) are there.
/// </summary>
public static class FeatureFlags2
{
	/// <summary>The operating system: Windows, MacOS or Linux.</summary>
	public static PathMode CurrentPlatform => OperatingSystem.IsWindows() ? PathMode.Windows : OperatingSystem.IsMacOS() ? PathMode.MacOS : PathMode.Linux;

	/// <summary>The path conventions of the running system: Windows, or Unix on Linux and macOS.</summary>
	public static PathMode HostPathMode => OperatingSystem.IsWindows() ? PathMode.Windows : PathMode.Unix;

	/// <summary>The conventions the IDE's file system keeps paths in: the host's own.</summary>
	public static PathMode PathMode => HostPathMode;

	public static bool IsWindows() => OperatingSystem.IsWindows();

	/// <summary>Whether the Windows-only parts of the shell (its WPF system fonts) are available.</summary>
	public static bool IsEnabled() => OperatingSystem.IsWindows();
}
