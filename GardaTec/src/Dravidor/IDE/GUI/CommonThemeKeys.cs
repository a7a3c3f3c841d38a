using System.Windows;

/// <summary>
/// The keys under which the WPF views find the theme's brushes and fonts in the application's
/// resources. A theme puts its values under them; until one does, the fonts are the system's
/// (ProvideDefaultFonts) and a lookup of a brush finds nothing, so the view keeps its own.
/// </summary>
public static class CommonThemeKeys
{
	public static class Control
	{
		/// <summary>The background of a control's content area (a dialog, an editor page).</summary>
		public static readonly ComponentResourceKey FillBrushKey = new ComponentResourceKey(typeof(CommonThemeKeys), "Control.FillBrush");
	}

	public static class Fonts
	{
		public static readonly ComponentResourceKey UIFontFamilyKey = new ComponentResourceKey(typeof(CommonThemeKeys), "Fonts.UIFontFamily");
		public static readonly ComponentResourceKey UIFontSizeKey = new ComponentResourceKey(typeof(CommonThemeKeys), "Fonts.UIFontSize");
		public static readonly ComponentResourceKey CodeFontFamilyKey = new ComponentResourceKey(typeof(CommonThemeKeys), "Fonts.CodeFontFamily");
		public static readonly ComponentResourceKey CodeFontSizeKey = new ComponentResourceKey(typeof(CommonThemeKeys), "Fonts.CodeFontSize");

		/// <summary>
		/// Puts the system's fonts under the font keys that no theme has set yet: the message font
		/// for the UI and a monospaced font for code. Runs again after each theme change, so a key
		/// a theme removed gets its default back.
		/// </summary>
		public static void ProvideDefaultFonts()
		{
			var resources = Application.Current?.Resources;
			if (resources == null)
				return;
			if (!resources.Contains(UIFontFamilyKey))
				resources[UIFontFamilyKey] = SystemFonts.MessageFontFamily;
			if (!resources.Contains(UIFontSizeKey))
				resources[UIFontSizeKey] = SystemFonts.MessageFontSize;
			if (!resources.Contains(CodeFontFamilyKey))
				resources[CodeFontFamilyKey] = new System.Windows.Media.FontFamily("Consolas, Courier New, Monospace");
			if (!resources.Contains(CodeFontSizeKey))
				resources[CodeFontSizeKey] = SystemFonts.MessageFontSize;
		}
	}
}
