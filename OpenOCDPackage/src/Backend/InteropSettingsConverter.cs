/*
 * Builds OpenOCDSettings from a VS Code launch.json reached through the interop context. It takes
 * the first configuration whose servertype is "openocd" and passes its server path, config files
 * and launch commands through the context's path conversion. From these it assembles an OpenOCD
 * command line. When override launch commands are present, it replaces the GDB startup commands
 * with a fixed list.
 */
using System;
using System.Text;
using BSPEngine;

namespace OpenOCDPackage.Backend
{
	public static class InteropSettingsConverter
	{
		//String we visually hint as the interop file name for the default interop configuration.
		public const string DefaultInteropConfigurationHint = "(default)";
		
		public static OpenOCDSettings BuildSettingsFromInteropFiles(IInteropContext interop, string configurationName)
		{
			// A null configurationName falls back to the "(default)" hint, so the mode hint is
			// always set even if nothing else is.
			OpenOCDSettings ret = new OpenOCDSettings { InteropModeHint = configurationName ?? DefaultInteropConfigurationHint };
			// Only a JsonDocumentHost can supply launch.json; any other context yields null here,
			// and the returned settings then carry just the mode hint.
			var vscodeLaunchFile = (interop as JsonDocumentHost)?.GetDeserializedLaunchJson();
			if (vscodeLaunchFile != null)
			{
				var vscodeLaunchConfigs = vscodeLaunchFile.GetNodeByKeyAndType("configurations") as JsonNode.JsonArrayNode;
				if (vscodeLaunchConfigs != null && vscodeLaunchConfigs.values.Length > 0)
				{
					foreach (var config in vscodeLaunchConfigs.values)
					{
						var xmlcfg = JsonDeserializer.Deserialize<VSCodeLaunchConfiguration>(config, false);
						if (xmlcfg.servertype == "openocd")
						{
							SynchronizeOpenOCDConfiguration(ret, xmlcfg, interop);
							// Stopping at the first match keeps later openocd entries from
							// overwriting the settings already copied.
							break;
						}
					}
				}
			}
			return ret;
		}

		private static void SynchronizeOpenOCDConfiguration(OpenOCDSettings ret, VSCodeLaunchConfiguration launchConfiguration, IInteropContext interopEngine)
		{
			ret.OpenOCDBinaryPath = interopEngine.ConvertToDestinationIfNeeded(launchConfiguration.serverpath);

			StringBuilder cmdline = new StringBuilder();
			// Config files become -f arguments ahead of the -c commands, each quoted. For example,
			// configFiles ["a.cfg"] and commands ["init"] give: -f "a.cfg" -c "init" once the
			// trailing space is trimmed.
			foreach (var cfg in launchConfiguration.configFiles ?? Array.Empty<string>())
				cmdline.AppendFormat("-f \"{0}\" ", interopEngine.ConvertToDestinationIfNeeded(cfg));
			foreach (var cmd in launchConfiguration.openOCDLaunchCommands ?? Array.Empty<string>())
			{
				cmdline.AppendFormat("-c \"{0}\" ", interopEngine.ConvertToDestinationIfNeeded(cmd));
			}

			ret.CommandLine = cmdline.ToString().TrimEnd();

			// The override entries themselves are never copied; their mere presence, even as an
			// empty array, switches to the preset list.
			if (launchConfiguration.overrideLaunchCommands != null)
			{
				// Since the commands in the build file are not OpenOCD-aware, we just replace the target startup commands with a preset set of generic ones.
				ret.StartupCommands.Clear();
				ret.StartupCommands.Add("set remotetimeout 60");
				ret.StartupCommands.Add("target extended-remote :$$SYS:GDB_PORT$$");
				ret.StartupCommands.Add("mon halt");
				ret.StartupCommands.Add("mon reset init");
				ret.StartupCommands.Add("load");
			}
		}
	}

	/// <summary>
	/// Field names match launch.json keys so JsonDeserializer can fill them; ToString shows the
	/// configuration name.
	/// </summary>
	public class VSCodeLaunchConfiguration
	{
		public string name;
		public string cwd;
		public string executable;
		public string request;
		public string type;
		public string servertype;
		public string serverpath;
		public string gdbPath;
		public string[] debuggerArgs;
		public string device;
		public string showDevDebugOutput;
		public string[] configFiles;
		public string svdFile;
		public string runToEntryPoint;
		public string[] overrideLaunchCommands;
		public string[] openOCDLaunchCommands;

		public override string ToString()
		{
			return name;
		}
	}
}
