using Avalonia.Controls;

namespace SeggerEDP.GUI
{
	static class WindowHelper
	{
		/// <summary>
		/// The host of the IDE window that shows the control; with fallBackToMainHost, the last
		/// created host when the window has none.
		/// </summary>
		public static AppHost GetWindowHandle(Control control, bool fallBackToMainHost) => AppHost.FindHost(control, fallBackToMainHost);

		public static void OpenURL(string url) => AppHost.OpenPath(url);
	}
}
