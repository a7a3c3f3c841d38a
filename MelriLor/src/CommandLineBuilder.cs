/// <summary>
/// Builds process argument strings with each path wrapped in double quotes: the register form is
/// the flag, main exe name and log file, while the install form is the flag and package, then the
/// log option only for a non-null logFile, then the register switch when requested, so ("p.zip",
/// null, true) gives --install "p.zip" --register.
/// </summary>
public static class CommandLineBuilder
{
    public const string RegisterArg = "--register";
    public const string InstallArg = "--install";
    public const string RegisterSwitch = "--register";
    public const string LogArg = "--log";

    public static string BuildRegisterArgs(string mainExeName, string logFile) => $"{RegisterArg} \"{mainExeName}\" \"{logFile}\"";
    public static string BuildInstallArgs(string updatePackage, string logFile, bool wantReRegister)
    {
        string MakeInstallStateChangeCommand()
        {
            string result = $"{InstallArg} \"{updatePackage}\"";
            if (logFile != null)
                result += $" {LogArg} \"{logFile}\"";
            if (wantReRegister)
                result += " " + RegisterSwitch;
            return result;
        }
        return MakeInstallStateChangeCommand();
    }
}
