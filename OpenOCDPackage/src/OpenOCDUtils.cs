using Avalonia.Controls;
using Dravidor.GUI.Portable.Dialogs;

namespace OpenOCDPackage
{
	public static class OpenOCDUtils
	{
		/// <summary>
		/// Warns that the generic OpenOCD pages may not fit the selected board; true when the user
		/// wants to see them anyway.
		/// </summary>
		public static bool ShowOpenOCDWarning(this Control owner)
		{
			var host = AppHost.FindHost(owner, true);
			return host?.Messages.Ask("The selected device has no JTAG setup page of its own. The OpenOCD documentation will show how to connect the JTAG/SWD signals in general; check them against your board's schematic.\r\nOpen it?", CommonMessageBoxImageType.Warning) == true;
		}
	}
}
