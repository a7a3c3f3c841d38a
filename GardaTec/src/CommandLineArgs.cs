/// <summary>
/// Builds the argument strings handed to a launched installer or executable. For example,
/// `BuildInstallArgs("/a", null, true)` gives `--install "/a" --register`, and
/// `BuildRegisterArgs("/a", "/b")` gives `--register "/a" "/b"`.
/// </summary>
public static class CommandLineArgs
{
	public const string RegisterFlag = "--register";
	public const string InstallFlag = "--install";
	public const string RegisterSwitch = "--register";

	public static string BuildRegisterArgs(string instanceRootDir, string updateRootDir)
	{
		return RegisterFlag + " \"" + instanceRootDir + "\" \"" + updateRootDir + "\"";
	}

	public const string LogFlag = "--log";

	public static string BuildInstallArgs(string instanceRootDir, string? logFile, bool autoregister)
	{
		string output = InstallFlag + " \"" + instanceRootDir + "\"";
		if (logFile != null)
			output += " " + LogFlag + " \"" + logFile + "\"";
		if(autoregister)
			output += " " + RegisterFlag;
		return output;
	}
}
