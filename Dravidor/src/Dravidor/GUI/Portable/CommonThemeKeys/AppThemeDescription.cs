/*
 * Static classes that hand out theme brush keys for each kind of control. Settable keys start from
 * a ThemeBrushes entry and can be reassigned. Read-only keys forward to another class on every
 * read, so reassigning a base key such as Control.TextBrushKey changes every key that forwards to
 * it.
 */
namespace Dravidor.GUI.Portable.CommonThemeKeys
{
	public static class BoldPanel
	{
		public static object BorderBrushKey { get; set; } = ThemeBrushes.SurfaceBrush;
		public static object FillBrushKey { get; set; } = ThemeBrushes.BackgroundBrush;
		/// <summary>
		/// Read-only, so it follows whatever Control.TextBrushKey holds at the moment of reading.
		/// </summary>
		public static object TextBrushKey => Control.TextBrushKey;
	}

	public static class Button
	{
		public static object FillBrushKey { get; set; } = ThemeBrushes.BackgroundBrush;
		public static object BorderBrushKey { get; set; } = ThemeBrushes.BorderBrush;

		public static object DefaultButtonBorderBrushKey { get; set; } = ThemeBrushes.HighlightBrush;

		public static object HoverFillBrushKey { get; set; } = ThemeBrushes.AccentBrush;
		/// <summary>
		/// Normal and hover text both forward to the same Control key, so hovering changes the fill
		/// brush but not the text brush.
		/// </summary>
		public static object TextBrushKey => Control.TextBrushKey;
		public static object HoverTextBrushKey => Control.TextBrushKey;

		public static object PushFillBrushKey { get; set; } = ThemeBrushes.BackgroundBrush;
		public static object PushTextBrushKey { get; set; } = ThemeBrushes.ForegroundBrush;
	}

	public static class CodeAnnotation
	{
		public static object TextBrushKey { get; set; } = ThemeBrushes.BackgroundBrush;
	}

	/// <summary>
	/// Every key here forwards. PushBorderBrushKey reads HoverBorderBrushKey, which reads
	/// ActiveControl.HoverBorderBrushKey, so one assignment there changes both.
	/// </summary>
	public static class ComboBox
	{
		public static object BorderBrushKey => Control.BorderBrushKey;
		public static object FillBrushKey => Control.FillBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;

		public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
		public static object HoverTextBrushKey => TextBrushKey;

		public static object PushBorderBrushKey => HoverBorderBrushKey;
	}

	public static class ComboBoxPopup
	{
		/// <summary>
		/// The border forwards to Popup.BorderBrushKey on each read, while the fill key is settable
		/// on its own.
		/// </summary>
		public static object BorderBrushKey => Popup.BorderBrushKey;
		public static object FillBrushKey { get; set; } = ThemeBrushes.BackgroundBrush;
	}

	public static class ListBox
	{
		public static object BorderBrushKey => Control.BorderBrushKey;
		public static object FillBrushKey => Control.FillBrushKey;
		public static object TextBrushKey => Control.TextBrushKey;

		public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
	}

	/// <summary>
	/// The hover, selected and selected-inactive states start with the same highlight keys; only
	/// HoverTextBrushKey forwards to Control.
	/// </summary>
	public static class ListBoxItem
	{
		public static object HoverBorderBrushKey { get; set; } = ThemeBrushes.HighlightBrush;
		public static object HoverFillBrushKey { get; set; } = ThemeBrushes.HighlightBrush;
		public static object HoverTextBrushKey => Control.TextBrushKey;
		
		public static object SelectedBorderBrushKey { get; set; } = ThemeBrushes.HighlightBrush;
		public static object SelectedFillBrushKey { get; set; } = ThemeBrushes.HighlightBrush;
		public static object SelectedTextBrushKey { get; set; } = ThemeBrushes.HighlightForegroundBrush;

		public static object SelectedInactiveBorderBrushKey { get; set; } = ThemeBrushes.HighlightBrush;
		public static object SelectedInactiveFillBrushKey { get; set; } = ThemeBrushes.HighlightBrush;
		public static object SelectedInactiveTextBrushKey { get; set; } = ThemeBrushes.HighlightForegroundBrush;
	}

	public static class BoldListBoxItem
	{
		public static object SelectedFillBrushKey { get; set; } = ThemeBrushes.HighlightBrush;
		public static object SelectedTextBrushKey { get; set; } = ThemeBrushes.HighlightForegroundBrush;
	}


	/// <summary>
	/// Base keys read by the forwarding properties of BoldPanel, Button, ComboBox, ListBox and
	/// ListBoxItem.
	/// </summary>
	public static class Control
	{
		public static object ActiveBorderBrushKey { get; set; } = ThemeBrushes.AccentBrush;
		public static object BorderBrushKey { get; set; } = ThemeBrushes.BorderBrush;
		public static object FillBrushKey { get; set; } = ThemeBrushes.SurfaceBrush;
		public static object TextBrushKey { get; set; } = ThemeBrushes.ForegroundBrush;
	}

	/// <summary>
	/// HoverBorderBrushKey is read by ComboBox and ListBox through forwarding.
	/// </summary>
	public static class ActiveControl
	{
		public static object HoverBorderBrushKey { get; set; } = ThemeBrushes.AccentBrush;
		public static object FocusedBorderBrushKey { get; set; } = ThemeBrushes.BackgroundBrush;
	}
}
