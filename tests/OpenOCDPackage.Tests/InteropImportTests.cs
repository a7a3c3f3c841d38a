using System.IO;
using OpenOCDPackage.Backend;
using Xunit;

namespace OpenOCDPackage.Tests
{
	public class InteropImportTests
	{
		[Fact]
		public void LaunchJsonBuildsCommandLineAndStartupCommands()
		{
			var dir = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(dir, ".vscode"));
			File.WriteAllText(Path.Combine(dir, ".vscode", "launch.json"), @"{
  // VS Code allows comments here
  ""configurations"": [
    { ""name"": ""J-Link"", ""servertype"": ""jlink"", ""configFiles"": [ ""ignored.cfg"" ] },
    { ""name"": ""OpenOCD"", ""servertype"": ""openocd"", ""serverpath"": ""${workspaceFolder}/tools/openocd"",
      ""configFiles"": [ ""${workspaceFolder}/board.cfg"", ""target/stm32f4x.cfg"" ],
      ""openOCDLaunchCommands"": [ ""init"" ], ""overrideLaunchCommands"": [ ""monitor reset"" ] },
  ]
}");

			var settings = InteropSettingsConverter.BuildSettingsFromInteropFiles(new JsonDocumentHost(dir), null);

			Assert.Equal(InteropSettingsConverter.DefaultInteropConfigurationHint, settings.InteropModeHint);
			Assert.Equal(dir + "/tools/openocd", settings.OpenOCDBinaryPath);
			Assert.Equal($"-f \"{dir}/board.cfg\" -f \"target/stm32f4x.cfg\" -c \"init\"", settings.CommandLine);
			Assert.Equal(new[] { "set remotetimeout 60", "target extended-remote :$$SYS:GDB_PORT$$", "mon halt", "mon reset init", "load" }, settings.StartupCommands);
		}
	}
}
