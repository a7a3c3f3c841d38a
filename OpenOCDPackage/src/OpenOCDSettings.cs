using System.Collections.Generic;
using BSPEngine;

namespace OpenOCDPackage
{
	/// <summary>
	/// The OpenOCD debug method's settings, stored by the IDE with the project.
	/// </summary>
	public class OpenOCDSettings
	{
		public string OpenOCDBinaryPath;
		public string ScriptDirectory;
		public bool RunAsRoot;

		/// <summary>
		/// Scripts relative to the script directory, such as interface/stlink.cfg and target/stm32f4x.cfg.
		/// </summary>
		public string InterfaceScript;
		public string TargetScript;
		public OpenOCDTransport Transport;
		/// <summary>
		/// Adapter speeds in KHz: the explicit one is set before the target script runs, the
		/// normal and boosted ones (0 keeps the script's own) after it and after reset-init.
		/// </summary>
		public bool ExplicitFrequencyEnabled;
		public int ExplicitFrequency = 1000;
		public int NormalScriptFrequency;
		public int BoostedScriptFrequency;
		public bool ConnectUnderReset;
		public bool CommandLineReset;
		public int SelectedCore;
		/// <summary>
		/// Script variables (see EditableOpenOCDScriptModel) set to 1 before the target script runs.
		/// </summary>
		public List<string> EnabledScriptVariables = new List<string>();

		public ProgramMode ProgramMode = ProgramMode.Enabled;
		public bool ProgramUsingExternalTool;
		public bool ResetBeforeProgramming = true;
		public bool ResetAfterProgramming;
		public bool EnableVerboseOutput;
		public bool AlwaysPassSerialNumber;

		/// <summary>
		/// The arguments OpenOCD is started with.
		/// </summary>
		public string CommandLine = "";
		public List<string> StartupCommands = new List<string> { "target extended-remote :$$SYS:GDB_PORT$$", "mon halt", "mon reset init", "load" };

		/// <summary>
		/// The interop configuration these settings were imported from, shown as a hint.
		/// </summary>
		public string InteropModeHint;
	}

	public enum OpenOCDTransport
	{
		SWD,
		JTAG,
	}

	/// <summary>
	/// The kind of an OpenOCD script, from the folder it lies in under the script directory.
	/// </summary>
	public enum ScriptType
	{
		Interface,
		Target,
		Board,
	}

	/// <summary>
	/// Where the OpenOCD that the panel runs is deployed. Only the panel's Deployment field names it.
	/// </summary>
	public class Deployment
	{
	}
}
