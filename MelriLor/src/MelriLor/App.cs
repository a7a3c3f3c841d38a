using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using MelriLor.Shared;

namespace MelriLor;

public class App : Application
{
	/// <summary>
	/// The IDE's command server listens under this name (the Tag that
	/// EntryPoint.GetIDECustomization gives it), one endpoint per process.
	/// </summary>
	public const string IdePipeName = "MelriLorRemote";

	public override void Initialize()
	{
		Styles.Add(new FluentTheme());
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			var splash = new SimpleSplashScreen();
			desktop.MainWindow = new Window
			{
				Title = BuildInfo.ProductName,
				Content = splash,
				SizeToContent = SizeToContent.WidthAndHeight,
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				SystemDecorations = SystemDecorations.None,
			};
			splash.Launcher.Run(AppContext.BaseDirectory, desktop);
		}
		base.OnFrameworkInitializationCompleted();
	}

	/// <summary>
	/// Runs the direct command that the command line starts with and returns true; the process
	/// then ends with the command's exit code. Returns false when no direct command is given.
	/// </summary>
	public static bool TryHandleDirectCommands()
	{
		var exitCode = RunDirectCommand(Environment.GetCommandLineArgs().Skip(1).ToArray());
		if (exitCode == null)
			return false;
		Environment.ExitCode = exitCode.Value;
		return true;
	}

	/// <summary>
	/// Returns the exit code of the direct command that args start with, or null when they start
	/// with none. A switch that lacks its values is no direct command, as with the helper commands.
	/// </summary>
	internal static int? RunDirectCommand(string[] args)
	{
		if (args.Length == 0)
			return null;
		var product = ProductCatalog.ProductSummary;
		switch (args[0])
		{
			// --register "<main exe>" "<log>", as CommandLineBuilder.BuildRegisterArgs writes it.
			case CommandLineBuilder.RegisterArg when args.Length > 1:
				return RunLogged(args.ElementAtOrDefault(2), () => Register(product, args[1], args.ElementAtOrDefault(2)));
			// --install "<path in the installation folder>" [--log "<log>"] [--register]
			case CommandLineBuilder.InstallArg when args.Length > 1:
				int logIndex = Array.IndexOf(args, CommandLineBuilder.LogArg, 2);
				return RunLogged(logIndex > 0 ? args.ElementAtOrDefault(logIndex + 1) : null, () => Install(product, args[1], args.Skip(2).Contains(CommandLineBuilder.RegisterSwitch)));
			case CommandLineArguments.UnregisterCurrentArgument:
				return RunLogged(null, () => LinuxShortcuts.RemoveShortcuts(product, false));
			case CommandLineArguments.UnregisterAllArgument:
				return RunLogged(null, () => LinuxShortcuts.RemoveShortcuts(product, true));
			case CommandLineArguments.CloseAllArgument:
				return SendToRunningInstances("shutdown");
			// --rpc <command> [<argument>], one line of the IDE's command protocol.
			case CommandLineArguments.RpcArgument when args.Length > 1:
				return SendToRunningInstances(string.Join(" ", args.Skip(1)));
		}
		return null;
	}

	/// <summary>
	/// Runs a command with its console output going to the log file, when one is named. A failure
	/// is written there too and gives exit code 1.
	/// </summary>
	static int RunLogged(string logFile, Action command)
	{
		var console = Console.Out;
		using var log = string.IsNullOrEmpty(logFile) ? null : new StreamWriter(logFile, true) { AutoFlush = true };
		if (log != null)
			Console.SetOut(log);
		try
		{
			command();
			return 0;
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex);
			return 1;
		}
		finally
		{
			Console.SetOut(console);
		}
	}

	/// <summary>
	/// Registers the version folder that holds mainExe (a path, or a name in this program's
	/// folder): the launchers and symlink that the installation job asks for, the uninstall script
	/// of the installation folder above it, and that folder's main version.
	/// </summary>
	static void Register(InstallableProductSummary product, string mainExe, string logFile)
	{
		string targetPath = Path.GetDirectoryName(Path.GetFullPath(mainExe, AppContext.BaseDirectory));
		// Without a job file the job's defaults apply: launchers for the current user only.
		var job = InstallJobManager.FindOptionalJob(targetPath) ?? new InstallationJob();
		if (ElevationHelper.NeedsElevation(job))
		{
			// A registration for all users writes system folders, so it runs again through pkexec.
			var info = new ProcessStartInfo();
			ElevationHelper.ConfigureElevatedStart(info, CommandLineBuilder.BuildRegisterArgs(mainExe, logFile));
			using var process = Process.Start(info);
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception("The elevated registration failed with exit code " + process.ExitCode);
			return;
		}
		string installationDir = Path.GetDirectoryName(targetPath);
		LinuxShortcuts.CreateShortcuts(product, job, targetPath);
		LinuxShortcuts.UpdateShortcutState(product, job.InstallForAllUsers);
		LinuxShortcuts.WriteUninstallScript(product, installationDir, job.InstallForAllUsers);
		new AppVersionStore(installationDir).MainVersionName = Path.GetFileName(targetPath);
	}

	/// <summary>
	/// Installs this program as a version of the installation folder that holds path (the updater
	/// passes its own version folder): copies the program's folder into the version's folder, writes
	/// the version's summary and, when asked, registers it.
	/// </summary>
	static void Install(InstallableProductSummary product, string path, bool register)
	{
		var store = new AppVersionStore(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))));
		var install = store.CreateInstall(product.ProductVersion, product.MainExeName);
		string source = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
		if (Path.GetFullPath(install.directory) != source)
		{
			Console.WriteLine("Copying " + source + " to " + install.directory + "...");
			CopyDirectory(source, install.directory);
		}
		install.WriteSummary();
		if (register)
			Register(product, install.ExecutablePath, null);
	}

	static void CopyDirectory(string source, string target)
	{
		// Listed before the target is made, so a target inside the source is not copied into itself.
		var files = Directory.GetFiles(source);
		var dirs = Directory.GetDirectories(source);
		Directory.CreateDirectory(target);
		foreach (var file in files)
			File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
		foreach (var dir in dirs)
			CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
	}

	/// <summary>
	/// Sends one request line to every running IDE and prints each reply: "+result", or "-error",
	/// which gives exit code 1. An endpoint that can't be reached, such as a socket file that an
	/// ended process left behind, is reported and skipped.
	/// </summary>
	static int SendToRunningInstances(string request)
	{
		var servers = ServerLocator.DiscoverServers(IdePipeName);
		if (servers.Length == 0)
			Console.WriteLine("No running instance of " + BuildInfo.ProductName);
		int exitCode = 0;
		foreach (var server in servers)
		{
			string reply;
			try
			{
				using var session = server.Connect();
				reply = session.SendRequest(request);
			}
			catch (Exception ex)
			{
				Console.WriteLine(server + ": not reachable (" + ex.Message + ")");
				continue;
			}
			Console.WriteLine(server + ": " + (reply ?? "(closed without a reply)"));
			if (reply != null && reply.StartsWith("-"))
				exitCode = 1;
		}
		return exitCode;
	}
}
