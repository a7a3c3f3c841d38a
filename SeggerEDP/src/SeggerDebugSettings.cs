using BSPEngine;

namespace SeggerEDP
{
	/// <summary>
	/// The J-Link debug method's settings, stored by the IDE with the project.
	/// </summary>
	public class SeggerDebugSettings
	{
		public ConnectionMode ConnectionMode;
		public string USBSerialNumber;
		public string RemoteIPAddress;
		/// <summary>
		/// The J-Link name of the debugged device; null picks the device of the project's MCU.
		/// </summary>
		public string DeviceID;
		public string DebugInterface = "SWD";
		public string DebugSpeed = "auto";
		public ProgramMode ProgramMode = ProgramMode.Enabled;
		public bool ProgramUsingExternalTool;
		public bool ResetBeforeProgramming = true;
		public bool ResetAfterProgramming;
		/// <summary>
		/// Extra arguments of the J-Link GDB server.
		/// </summary>
		public string CommandLine = "";
		public string[] StartupCommands = { "target remote :$$SYS:GDB_PORT$$", "mon halt", "mon reset", "load" };
		/// <summary>
		/// Passed to qSeggerSTRACE:config when instruction tracing starts.
		/// </summary>
		public string STraceConfigurationLine;

		public static SeggerDebugSettings DefaultSettings => new SeggerDebugSettings();
	}
}
