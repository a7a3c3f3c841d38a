/*
 * Breakpoint preference page, registered under Debugger\Breakpoints; it declares no settings.
 */
namespace Dravidor.IDE.Framework.Debugging
{
	[PreferencePage("Debugger\\Breakpoints")]
	public class BreakpointPreferences
	{
	}
}
