using System;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// The state of the debug session, which MainWorkspace also sets as a command condition: each
	/// state is a bit of its own, so a command can name the states it is offered in.
	/// </summary>
	[Flags]
	public enum DebugSessionState
	{
		None = 0,
		/// <summary>No session and none starting.</summary>
		Idle = None,
		Starting = 1,
		Running = 2,
		Halted = 4,
		Paused = 8,
		/// <summary>Showing a recorded session.</summary>
		Historical = 16,
		/// <summary>Replaying a recorded session.</summary>
		Replaying = 32,
		SessionActive = Starting | Running | Halted | Paused | Historical | Replaying,
		HistoryAvailable = Historical | Replaying,
	}
}
