/*
 * Icon sets for common actions and debugger actions, each starting at None.
 */
using Dravidor.Core.Settings;

namespace GardaTec
{
	[IconEnum("Common/Actions")]
	public enum CommonActionIcons
	{
		None,
		Favorite,
		Build,
		ViewLog,
		Edit,
	}

	[IconEnum("Debugger/Actions")]
	public enum DebuggerActionIcons
	{
		None,
		Breakpoint,
		Start,
	}
}
