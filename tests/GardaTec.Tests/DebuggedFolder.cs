using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using Dravidor.IDE.Framework.Debugging;
using Xunit;

/// <summary>
/// A folder opened as a workspace in the IDE's core, its folder project naming a C program built
/// with gcc as the program to debug; the debugger starts gdb on it as Start Debugging does.
/// </summary>
sealed class DebuggedFolder : IDisposable
{
	public readonly string Folder = Directory.CreateTempSubdirectory("debugging").FullName;
	readonly IdeCore _Core = new IdeCore();
	public MainWorkspace Ide;
	public DebugLifecycleEventArgs.DebugStopped Ended;

	/// <summary>A test that failed midway leaves no gdb (nor its program) behind.</summary>
	public void Dispose()
	{
		foreach (int gdb in GdbProcesses())
			Process.GetProcessById(gdb).Kill(true);
		_Core.Dispose();
		Directory.Delete(Folder, true);
	}

	public string Build(string source)
	{
		File.WriteAllText(Path.Combine(Folder, "prog.c"), source);
		using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -pthread -o prog prog.c") { WorkingDirectory = Folder }))
			Assert.True(gcc.WaitForExit(60000) && gcc.ExitCode == 0, "gcc builds the program");
		return Path.Combine(Folder, "prog");
	}

	/// <summary>Opens the folder as a workspace, its project naming <paramref name="program"/> as the program to debug (as its properties page saves it).</summary>
	public void Open(string program)
	{
		var settings = new ProjectModels.FolderBasedProject();
		settings.Configurations.Add(new ProjectModels.FolderBasedProject.Configuration { Name = "Debug", DebuggedProgram = program });
		using (var file = File.Create(Path.Combine(Folder, Path.GetFileName(Folder) + ".sysproj")))
			ConfigSerializer.Write(settings, file);
		Ide = _Core.Start();
		Ide.workspace.OpenWorkspaceFile(Folder, false);
		Ide.debugger.StateChanged += (sender, e) => Ended = e as DebugLifecycleEventArgs.DebugStopped ?? Ended;
	}

	/// <summary>Runs the IDE's UI thread until the condition gives a value; the debugger's work arrives there from its worker.</summary>
	internal static T WaitFor<T>(Func<T> condition) where T : class
	{
		var clock = Stopwatch.StartNew();
		while (clock.Elapsed < TimeSpan.FromSeconds(30))
		{
			Dispatcher.UIThread.RunJobs();
			if (condition() is T result)
				return result;
			Thread.Sleep(10);
		}
		throw new TimeoutException("The IDE did not get there in time");
	}

	/// <summary>The gdb processes this test process started that still run.</summary>
	public static int[] GdbProcesses() => Process.GetProcessesByName("gdb").Where(p =>
	{
		try
		{
			string stat = File.ReadAllText("/proc/" + p.Id + "/stat");
			return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == Environment.ProcessId.ToString();
		}
		catch (IOException)
		{
			return false;
		}
	}).Select(p => p.Id).ToArray();
}
