using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using MelriLor.Shared;

namespace MelriLor;

/// <summary>
/// Runs the loading stages that the splash screen shows as a row of gears. The launcher's own
/// stage comes first; the IDE bundle reports the later ones through ReportProgress, numbered as
/// its IdeBootstrapper numbers them.
/// </summary>
public class LaunchController
{
	/// <summary>
	/// The IDE reports "Creating presenter" as stage 8, its last.
	/// </summary>
	public const int ProgressStageCount = 8;

	private readonly bool _IsTemporaryDir;

	/// <param name="isTemporaryDir">The program runs from a temporary folder, such as an unpacked bundle.</param>
	public LaunchController(bool isTemporaryDir = false)
	{
		_IsTemporaryDir = isTemporaryDir;
	}

	public LoadingStage[] LoadingStages { get; } = Enumerable.Range(0, ProgressStageCount).Select(i => new LoadingStage()).ToArray();

	/// <summary>
	/// One line per stage, timed from the process start like the IDE's own load log.
	/// </summary>
	public StringBuilder LoadLog { get; } = new();

	/// <summary>
	/// A progress of N marks the first N stages as loaded; -1 leaves them as they are. Safe to
	/// call from any thread: the stages change on the UI thread, where the splash binds them.
	/// </summary>
	public void ReportProgress(string stage, int progress)
	{
		Dispatcher.UIThread.Post(() =>
		{
			for (int i = 0; i < Math.Min(progress, LoadingStages.Length); i++)
				LoadingStages[i].IsLoaded = true;
		});
	}

	/// <summary>
	/// Runs the launcher's stage on a worker thread: loading the installation job of the program
	/// in baseDir, if it has one. Then hands the start over to the IDE bundle beside the launcher
	/// (EntryPoint.BackgroundInit), which reports its stages here and closes the splash through the
	/// WPF window it is given. Where the IDE cannot be loaded (no WPF runtime, as off Windows), the
	/// failure goes to the load log and the console, and the launcher ends with exit code 1.
	/// </summary>
	public Task Run(string baseDir, IClassicDesktopStyleApplicationLifetime lifetime = null) => Task.Run(async () =>
	{
		LogLoadingStage("Launcher started in " + baseDir + (_IsTemporaryDir ? " (temporary folder)" : ""), -1);
		var jobFile = InstallJobManager.FindJobFile(baseDir);
		var job = jobFile == null ? null : InstallationJob.Load(jobFile);
		LogLoadingStage(job == null ? "No installation job" : "Installation job loaded", 1);
		try
		{
			// The IDE's shell is WPF: its application and window are made on the UI thread that
			// Avalonia (the splash, the IDE's dialogs and scheduler) runs on.
			var window = await Dispatcher.UIThread.InvokeAsync(() => LaunchWindow.Create(lifetime));
			EntryPoint.BackgroundInit(new Dictionary<string, object>
			{
				["Window"] = window,
				["BaseDir"] = baseDir,
				["InstallationJobFile"] = jobFile,
				["LoadLog"] = LoadLog,
				["ProgressCallback"] = (Action<string, int>)ReportProgress,
				["ProgressStageCount"] = ProgressStageCount,
				["IsTemporaryDir"] = _IsTemporaryDir,
			});
		}
		catch (Exception ex)
		{
			LogLoadingStage("The IDE cannot be loaded: " + ex.Message, -1);
			lock (LoadLog)
				Console.WriteLine(LoadLog.ToString());
			await Dispatcher.UIThread.InvokeAsync(() => lifetime?.Shutdown(1));
		}
	});

	private void LogLoadingStage(string msg, int progress)
	{
		lock (LoadLog)
			LoadLog.AppendLine(string.Format("[{0:f0} msec]: {1}", (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds, msg));
		ReportProgress(msg, progress);
	}

	public class LoadingStage : ILoadingStage
	{
		private bool _IsLoaded;
		public bool IsLoaded { get => _IsLoaded; set { _IsLoaded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoaded))); } }

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
