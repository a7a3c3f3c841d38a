using System;
using BSPEngine;

namespace SeggerEDP
{
	/// <summary>
	/// The J-Link debug method, as the IDE loads it: it creates the settings panel, names the
	/// settings type and hands out the instruction tracer of a running J-Link GDB server.
	/// </summary>
	public partial class SeggerDebugController : ICustomSettingsTypeProvider
	{
		public Type[] SettingsObjectTypes => new[] { typeof(SeggerDebugSettings) };

		/// <summary>
		/// Connects to the J-Link GDB server that listens on gdbPort on this machine.
		/// </summary>
		public IInstructionTracer CreateInstructionTracer(int gdbPort, object settings)
		{
			return new SeggerSTraceClient(gdbPort, settings as SeggerDebugSettings ?? SeggerDebugSettings.DefaultSettings);
		}
	}
}
