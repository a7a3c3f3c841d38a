using System;
using System.IO;
using Dravidor.GUI.Portable.Services;
using DravidorDevTools.Commands;

/// <summary>
/// Dumps a command line of the build log to a script that the user saves, to run it outside the
/// IDE: a batch file on Windows, a shell script elsewhere or for a remote (build machine) host.
/// </summary>
public static class CustomActionRunner
{
	public static void RunCommands(CustomActionBase action, RemoteHostSettings host, ErrorReporter2 owner)
	{
		var command = action as CommandLineAction ?? throw new NotSupportedException("Only command lines can be saved as a script");
		bool windows = FeatureFlags2.IsWindows() && !RemoteHostSettings.IsValid(host);
		string path = owner.Services.QueryFileName(new FileDialogOptions(FileDialogType.Save, "Save command line as", windows ? "Batch files|*.bat" : "Shell scripts|*.sh"));
		if (path == null)
			return;
		using (var writer = new StreamWriter(path))
			command.ToPortableProcessRequest().WriteScript(writer, windows);
	}
}
