/*
 * Checks for, downloads and installs product updates, and exposes the current user-facing state as
 * the single observable Prompt property. The constructor starts a background thread. Unless
 * updates are snoozed, that thread reuses the cached update info if it is at most 5 days old, and
 * otherwise downloads it with this version and platform and caches it, then sets the first prompt.
 * The nested prompt classes move Prompt between states: an update is available, a download is in
 * progress, a download or install has finished, a new version has launched, or null after dismiss,
 * snooze or skip. Downloading, installing and waiting for registration run on their own threads,
 * so Prompt and Status change off the UI thread.
 */
using Dravidor.Core.Tools;
using System.Text.RegularExpressions;
using System.Threading;
using Dravidor.IDE.Framework.Auxiliary;
using System;
using System.Diagnostics;
using System.IO;

public class UpdateManager : NotifyPropertyChangedImpl
{
	public const int CacheLifetimeDays = 5;
	public const int SnoozeDays = 7;

	private readonly string downloadDir;
	private readonly string LocalUpdateFile;
	private readonly string updateUrl;
	private readonly string currentUpdateLocation;
	private readonly string logFile;
	private readonly string instanceUpdatesRootDir;
	private readonly IVersionInfo this_version;
	private readonly Version thisVersion;
	private readonly IWebTools webTools;

	public UpdateManager(string sharedUpdatesDir, string instanceUpdatesRootDir, ViewDescriptor updateInfo, IVersionInfo this_version, IWebTools webTools)
	{
		downloadDir = Path.Combine(sharedUpdatesDir,  "updates");
		LocalUpdateFile = Path.Combine(downloadDir, "UpdateInfo.xml");
		logFile = Path.Combine(downloadDir, "update.log");
		// The descriptor's Status is used as the base URL for the update query.
		updateUrl = updateInfo.Status;
		currentUpdateLocation = updateInfo.Id;
		this.instanceUpdatesRootDir = instanceUpdatesRootDir;
		this.this_version = this_version;
		this.webTools = webTools;
		thisVersion = this_version.GetVersion();
		// The thread starts only after every field is assigned, because Run reads them.
		new Thread(Run).Start();
	}
	/// <summary>
	/// Maps the current platform to the token sent in the query. Any other platform throws, which
	/// Run's catch absorbs, leaving updateInfo null.
	/// </summary>
	static string GetUpdatePlatform()
	{
		switch(FeatureFlags2.CurrentPlatform)
		{
			case PathMode.Windows: return "win";
			case PathMode.Linux: return "linux";
			case PathMode.MacOS: return "osx";
			default: throw new PlatformNotSupportedException();
		}
	}
	void Run()
	{
		// While snoozed, Prompt is never set and stays null.
		if (IsUpdateSnoozed()) return;

		ProductUpdateInfo updateInfo = null;
		try
		{
			if (File.Exists(LocalUpdateFile))
				if ((DateTime.Now - File.GetLastWriteTime(LocalUpdateFile)).TotalDays <= 5)
					updateInfo = ConfigSerializer.Load<ProductUpdateInfo>(LocalUpdateFile);
		}
		catch { }

		try
		{
			if (updateInfo == null)
			{
				string version = thisVersion.ToString();
				// The query has the form "<url>?version=2.0&platform=win".
				var xml = webTools.DownloadString(updateUrl + "?version=" + version + "&platform=" + GetUpdatePlatform(), null);
				updateInfo = ConfigSerializer.LoadFromString<ProductUpdateInfo>(xml);
				// A failure to write the cache is ignored, and the downloaded info is still used.
				try
				{
					Directory.CreateDirectory(downloadDir);
					File.WriteAllText(LocalUpdateFile, xml);
				}
				catch
				{
				}
			}
		}
		catch (Exception)
		{
		}

		// Runs even when no info could be obtained, because GenerateInitialPrompt can still
		// produce a LaunchedPrompt without it.
		Prompt = GenerateInitialPrompt(updateInfo);
	}

	public event EventHandler<UpdateEventArgs> Notified;
	public void RaiseNotified(UpdateEventArgs e) { Notified?.Invoke(this, e); }

	private UpdatePromptBase GenerateInitialPrompt(ProductUpdateInfo updateInfo)
	{
		try
		{
			// An update is needed only if the remote version parses, is newer and has not been
			// skipped. For example, remote 2.1 against a running 2.0 counts as needed, while
			// remote 2.0 does not.
			bool updateIsNeeded = updateInfo != null &&
								  Version.TryParse(updateInfo.RawVersion, out var newVersion) &&
								  newVersion > thisVersion &&
								  !IsVersionSkipped(newVersion);
			if (instanceUpdatesRootDir != null)
			{
				// The store is rooted at the parent folder of the instance updates directory.
				var store = new InstallationStore(Path.GetDirectoryName(instanceUpdatesRootDir));
				if (updateIsNeeded)
				{
					//Usual update prompt
					var instance = store.FindVersion(updateInfo.RawVersion, true);
					if (instance != null)
						return new UpdatePromptBase.InstalledPrompt(this, updateInfo, instance); //Update has already been downloaded
					else
						return new UpdatePromptBase.AvailableUpdatePrompt(this, updateInfo, false);	  //Application not yet downloaded
				}
				else
				{
					// The recorded main version differs from the running one, so this run is a
					// newer copy that has not been registered yet.
					if (Version.TryParse(store.MainVersion, out var currentVersion) && currentVersion != thisVersion)
					{
						//We have been auto-updated to a new version (not using the installer)
						var instance = store.FindVersion(thisVersion.ToString(), true);
						if (instance != null)
							return new UpdatePromptBase.LaunchedPrompt(this, currentVersion, instance);
					}
				}
			}
			else
			{
				// With no instance root, the prompt is marked stand-alone.
				if (updateIsNeeded)
					return new UpdatePromptBase.AvailableUpdatePrompt(this, updateInfo, true);   //No updater version but update is available
			}
		}
		catch
		{
		}

		// Any failure, and any case not matched above, leaves no prompt.
		return null;
	}

	/// <summary>
	/// Runs on the download thread. The file is downloaded to update.tmp and then moved into place,
	/// and every failure is shown on the progress prompt instead of being thrown.
	/// </summary>
	void PerformUpdate(UpdatePromptBase.ProgressPrompt updatePrompt, ProductUpdateInfo updateInfo)
	{
		try
		{
			string tmpPath = Path.Combine(downloadDir, "update.tmp");
			string url = updateInfo.URL.Trim();
			string targetFileName = FileNameHelper.GetFileName(url);
			string targetPath = Path.Combine(downloadDir, targetFileName);
			// Path.GetExtension returns an empty string when there is no extension, so a URL whose
			// file name has no extension is rejected here.
			if (!(Path.GetExtension(targetPath).StartsWith(".")))
				throw new Exception("Unexpected installer extension: " + Path.GetExtension(targetPath));

			Directory.CreateDirectory(downloadDir);
			using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.ReadWrite))
			using (var stream = webTools.DownloadStream(new HttpRequest(url, null), null))
			{
				// Progress is the fraction downloaded, so 5 MB of 20 MB gives 0.25. A size of zero
				// or less is unknown and reported as -1.
				BinaryTools.CopyData(stream, fs, (readSoFar, fileSize) => updatePrompt.Status = new StatusReport("Downloading " + updateInfo.EffectiveUserFriendlyVersion + "...",
					fileSize <= 0 ? -1 : (readSoFar * 1.0/fileSize)));
			}

			// The existing file is removed first so the later File.Move into this path does not
			// fail.
			if (File.Exists(targetPath))
				File.Delete(targetPath);

			bool isMacImage = (FeatureFlags2.CurrentPlatform == PathMode.MacOS) && (Path.GetExtension(targetPath) == ".dmg");
			// With no instance root and no macOS disk image, the file is only moved into place,
			// and the user is told it is ready to run by hand.
			if (instanceUpdatesRootDir == null && !isMacImage)
			{
				File.Move(tmpPath, targetPath);
				Prompt = new UpdatePromptBase.DownloadedPrompt(this, targetPath, updateInfo);
			}
			else
			{
				// Other files with the same extension in the download folder are removed, except
				// one whose name matches the target regardless of case. Delete failures are
				// ignored.
				foreach(var oldtarget in Directory.GetFiles(downloadDir, "*" + Path.GetExtension(targetPath)))
				{
					if (StringComparer.OrdinalIgnoreCase.Compare(Path.GetFileName(oldtarget), targetFileName)==0)
						continue;
					try
					{
						File.Delete(oldtarget);
					}
					catch
					{
					}
				}
				File.Move(tmpPath, targetPath);

				if (FeatureFlags2.CurrentPlatform == PathMode.MacOS)
				{
					// On macOS the image is handed to "open", and a nonzero exit code counts as
					// failure.
					var proc = new Process() { StartInfo = { FileName = "open", Arguments = '"' + targetPath + '"' } };
					proc.Start();
					proc.WaitForExit();
					if (proc.ExitCode != 0)
						throw new Exception("Update failed. Examine " + logFile + " for more details");
				}
				else if (FeatureFlags2.CurrentPlatform == PathMode.Linux)
				{
					// The archive is extracted into a freshly emptied tmp folder.
					var tmpDir = Path.Combine(downloadDir, "tmp");
					if (Directory.Exists(tmpDir))
						Directory.Delete(tmpDir, true);
					Directory.CreateDirectory(tmpDir);
					var proc = new Process() { StartInfo = { FileName = "tar", Arguments = "xf \"" + targetPath + "\"", WorkingDirectory = tmpDir } };
					proc.Start();
					proc.WaitForExit();
					if (proc.ExitCode != 0)
						throw new Exception("Failed to unpack " + targetPath + ".");

					// The executable to look for has the same name as the running program, without
					// its extension.
					string expectedExeName = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);

					// "uname -m" gives the machine architecture, for example x86_64, which selects
					// the matching build.
					var uname = new Process();
					uname.StartInfo.FileName = "uname";
					uname.StartInfo.Arguments = "-m";
					uname.StartInfo.RedirectStandardOutput = true;
					uname.StartInfo.UseShellExecute = false;
					uname.Start();
					uname.WaitForExit();
					string unameOut = uname.StandardOutput.ReadToEnd().Trim();

					string exePath = null;
					// Each folder under content may hold a UnameRegex.txt pattern to test against
					// the uname output. The loop does not stop at a match, so the last matching
					// folder wins, and an invalid pattern is ignored.
					foreach (var dir in Directory.GetDirectories(Path.Combine(tmpDir, "content")))
					{
						var path = Path.Combine(dir, "UnameRegex.txt");
						if (File.Exists(path))
						{
							try
							{
								var regex = File.ReadAllText(path).Trim();
								var match = Regex.Match(unameOut, regex);
								if (match.Success)
								{
									exePath = Path.Combine(dir, expectedExeName);
								}
							}
							catch { }
						}
					}

					if (exePath == null)
						throw new Exception("No platform matches " + unameOut);
					if (!File.Exists(exePath))
						throw new Exception("Missing " + exePath);

					// With autoregister false this passes `--install "<root>" --log "<logFile>"`.
					var proc2 = new Process() { StartInfo = { FileName = exePath, Arguments = CommandLineArgs.BuildInstallArgs(instanceUpdatesRootDir, logFile, false) } };
					proc2.Start();
					proc2.WaitForExit();
					if (proc2.ExitCode != 0)
						throw new Exception("Update failed. Examine " + logFile + " for more details");
					// Cleanup failures do not fail an install that has already succeeded.
					try
					{
						Directory.Delete(tmpDir, true);
						File.Delete(targetPath);
					}
					catch
					{
					}
				}
				else
				{
					// On the remaining platform the downloaded file is itself run as the
					// installer, with the same install arguments.
					var proc = new Process() { StartInfo = { FileName = targetPath, Arguments = CommandLineArgs.BuildInstallArgs(instanceUpdatesRootDir, logFile, false) } };
					proc.Start();
					proc.WaitForExit();
					if (proc.ExitCode != 0)
						throw new Exception("Update failed. Examine " + logFile + " for more details");
					try
					{
						File.Delete(targetPath);
					}
					catch
					{
					}
				}

				// Re-evaluates the state, so an installed and present version now produces an
				// InstalledPrompt.
				Prompt = GenerateInitialPrompt(updateInfo);
			}
		}
		catch (Exception ex)
		{
			// Prompt stays on the progress prompt, which now shows the error.
			updatePrompt.Status = new StatusReport(ex);
		}
	}

	private bool IsUpdateSnoozed()
	{
		var path = Path.Combine(downloadDir, "Snooze.txt");
		if(File.Exists(path))
			return (DateTime.Now - File.GetLastWriteTime(path)).TotalDays<=7;
		return false;
	}

	private bool IsVersionSkipped(Version v)
	{
		var path = Path.Combine(downloadDir, "SkippedUpdateVersion.txt");
		if (!File.Exists(path))  return false;
		try
		{
			// The comparison is by exact text, so a file containing "2.1" skips Version 2.1 but
			// not 2.1.0.
			return (File.ReadAllText(path).Trim() == v.ToString());
		}
		catch
		{
			return false;
		}
	}

	private void StartDownload(ProductUpdateInfo updateInfo)
	{
		// Prompt is switched to the progress state before the thread starts, so the download can
		// report into it straight away.
		var progress = new UpdatePromptBase.ProgressPrompt(this, "Downloading update...");
		Prompt = progress;
		new Thread(() => PerformUpdate(progress, updateInfo)).Start();
	}

	private IUpdatePrompt prompt;
	public IUpdatePrompt Prompt
	{
		get => prompt;
		// Every change raises a change notification, including changes made on background threads.
		private set
		{
			prompt = value;
			OnPropertyChanged(nameof(Prompt));
		}
	}

	private abstract class UpdatePromptBase : NotifyPropertyChangedImpl, IUpdatePrompt
	{
		protected UpdateManager owner;

		protected UpdatePromptBase(UpdateManager owner)
		{
			this.owner = owner;
		}

		public void Dismiss()
		{
			// Dismissing any prompt clears the manager's current prompt.
			owner.Prompt = null;
		}

		public class DefaultPrompt : UpdatePromptBase
		{
			public DefaultPrompt(UpdateManager owner) : base(owner)
			{
			}
		}

		public class AvailableUpdatePrompt : UpdatePromptBase, IUpdateReadyPrompt
		{
			ProductUpdateInfo Info;
			private readonly bool isStandalone;

			public AvailableUpdatePrompt(UpdateManager owner, ProductUpdateInfo info, bool isStandalone) : base(owner)
			{
				Info = info;
				this.isStandalone = isStandalone;
			}

			public string Message
			{
				get { return "Update to version " + Info.EffectiveUserFriendlyVersion + " is available"; }
			}

			public bool IsStandalone => isStandalone;

			public void Snooze()
			{
				var path = Path.Combine(owner.downloadDir, "Snooze.txt");

				try
				{
					Directory.CreateDirectory(owner.downloadDir);
					// Only the file's timestamp is used by IsUpdateSnoozed.
					File.WriteAllText(path, "Updates paused for a week");
				}
				catch
				{
				}

				owner.Prompt = null;
			}

			public void SkipVersion()
			{
				var path = Path.Combine(owner.downloadDir, "SkippedUpdateVersion.txt");
				try
				{
					Directory.CreateDirectory(owner.downloadDir);
					// The raw version text stored here is what IsVersionSkipped compares against.
					File.WriteAllText(path, Info.RawVersion);
				}
				catch
				{
				}

				owner.Prompt = null;
			}

			public void Download()
			{
				owner.StartDownload(Info);
			}
		}

		public class ProgressPrompt : UpdatePromptBase, IUpdateHasStatusPrompt
		{
			public ProgressPrompt(UpdateManager owner, string prompt) : base(owner)
			{
				// A progress value of -1 marks an indeterminate state.
				Status = new StatusReport(prompt, -1);
			}

			private StatusReport status;
			public StatusReport Status
			{
				get => status;
				set
				{
					status = value;
					OnPropertyChanged(nameof(Status));
				}
			}
		}

		public class InstalledPrompt : UpdatePromptBase, IUpdateInstalledPrompt
		{
			private ProductUpdateInfo info;
			private InstallationStore.InstalledVersion instance;
			private readonly string message;

			public InstalledPrompt(UpdateManager owner, ProductUpdateInfo info, InstallationStore.InstalledVersion instance) : base(owner)
			{
				this.info = info;
				this.instance = instance;
				message = "Version " + info.EffectiveUserFriendlyVersion + " has been installed and is ready to run.";
			}

			public string Message => message;

			public void Run(bool uninstallCurrentVersion)
			{
				// Passing true hands the new executable's path to Notified handlers, with a null
				// verb. Passing false starts the new executable directly.
				if (uninstallCurrentVersion)
					owner.RaiseNotified(new UpdateEventArgs(null, instance.ExecutablePath));
				else
					new Process() { StartInfo = { FileName = instance.ExecutablePath } }.Start();
			}
		}

		public class DownloadedPrompt : UpdatePromptBase, IManualUpdateDownloadedPrompt
		{
			private readonly string installerPath;
			private readonly string m_Message;
			private readonly string m_NewVersion;

			public string ExecutablePath => installerPath;
			public DownloadedPrompt(UpdateManager owner, string installerPath, ProductUpdateInfo info) : base(owner)
			{
				this.installerPath = installerPath;
				m_Message = "Version " + info.EffectiveUserFriendlyVersion + " (stand-alone executable) has been downloaded successfully.";
				m_NewVersion = info.RawVersion;
			}
			public string Message => m_Message;

			public string Version => m_NewVersion;
		}

		public class LaunchedPrompt : UpdatePromptBase, IUpdateLaunchedPrompt
		{
			private readonly InstallationStore.InstalledVersion instanceEntry;
			private readonly string message;
			public LaunchedPrompt(UpdateManager owner, Version oldVersion, InstallationStore.InstalledVersion instance) : base(owner)
			{
				// The running version is reported as the new version.
				message = $"Successfully updated from version {oldVersion} to {owner.thisVersion}. Confirm update to switch shortcuts.";
				this.instanceEntry = instance;
			}
			public string Message => message;
			public void Launch()
			{
				var proc = new Process();
				proc.StartInfo.FileName = instanceEntry.ExecutablePath;
				// Runs the new executable as `--register "<instance root>" "<version folder>"`,
				// then waits for it on its own thread while a progress prompt is shown.
				proc.StartInfo.Arguments = CommandLineArgs.BuildRegisterArgs(owner.instanceUpdatesRootDir, instanceEntry.folder);
				proc.Start();
				var status = new ProgressPrompt(owner, "Updating main version...");
				owner.Prompt = status;
				new Thread(() => { WaitForInstaller(status, proc); }).Start();
			}

			private void WaitForInstaller(ProgressPrompt current, Process proc)
			{
				try
				{
					proc.WaitForExit();
					// A nonzero exit code becomes an error status. Success clears the prompt.
					if (proc.ExitCode != 0)
						throw new Exception("Failed to register new version");
					owner.Prompt = null;
				}
				catch (Exception ex)
				{
					current.Status = new StatusReport(ex);
				}
			}
		}
	}
}
