using System;
using System.IO;
using BSPEngine;

namespace OpenOCDPackage
{
	/// <summary>
	/// The OpenOCD debug method, as the IDE loads it: it creates the settings panel, names the
	/// settings type and tells the kind of each OpenOCD script.
	/// </summary>
	public class OpenOCDDebugController : ICustomSettingsTypeProvider, IOpenOCDDebugController, IOpenOCDScriptClassifier
	{
		public Type[] SettingsObjectTypes => new[] { typeof(OpenOCDSettings) };

		/// <summary>
		/// The settings panel of the debug method, for the IDE's debug settings page.
		/// </summary>
		public ICustomDebugMethodConfigurator CreateConfigurator(LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host) => new GUI.PortableOpenOCDSettingsControl(method, host, this);

		public string AdapterSpeedCommand => "adapter speed";

		public ScriptType? ClassifyScript(string scriptPath)
		{
			switch (Path.GetFileName(Path.GetDirectoryName(scriptPath))?.ToLowerInvariant())
			{
				case "interface":
					return ScriptType.Interface;
				case "target":
					return ScriptType.Target;
				case "board":
					return ScriptType.Board;
				default:
					return null;
			}
		}
	}
}
