using System;
using System.IO;

/// <summary>
/// The IDE's core as MainController builds it (MainWorkspace with the host's services and the
/// shell's logger), installed in a folder of its own and keeping its settings in a folder of
/// its own (~/.codevroom-tests-...), both removed when done.
/// </summary>
sealed class IdeCore : IDisposable
{
	readonly string _Name = "CodeVROOM-tests-" + Guid.NewGuid().ToString("N");
	readonly string _InstallDirectory = Directory.CreateTempSubdirectory("codevroom").FullName;

	public readonly DiagnosticsLogger Logger = new DiagnosticsLogger();

	/// <summary>A session of the IDE; the same IdeCore gives each new session the settings the last one saved.</summary>
	public MainWorkspace Start()
	{
		var host = new AppHost("CodeVROOM", typeof(IdeCore).Assembly, null);
		return new MainWorkspace(new BaseDirectories(_InstallDirectory, _InstallDirectory, false), new ViewDescriptor("CodeVROOM", _Name, "CodeVROOM"), Logger, host, "1.0", new CommandHost(Logger));
	}

	public void Dispose()
	{
		var appData = Start().AppDataFolder;
		if (Directory.Exists(appData))
			Directory.Delete(appData, true);
		Directory.Delete(_InstallDirectory, true);
	}
}
