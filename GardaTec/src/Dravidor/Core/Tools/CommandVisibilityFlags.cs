using System;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// Conditions that enable or show commands: set in the command registry's conditions, and
	/// named in a command's GlobalConditionMask.
	/// </summary>
	[Flags]
	public enum CommandVisibilityFlags
	{
		None = 0,
		WhileRunning = 1,
		WhileStopped = 2,
		Debugging = WhileRunning | WhileStopped,
		Visible = 4,
		Enabled = 8,
	}
}
