/*
 * Maps each control area's brush roles to shared theme brush keys, so styles look up a brush by
 * role while many roles resolve to the same palette entry. A property with a setter holds a key
 * that other code may replace, and the replacement affects only that role. A property written with
 * => is an alias read on each access, so it follows any later change to its target. A settable
 * property initialized from another property copies that key once, when its class is initialized,
 * and does not track later changes.
 */
namespace Dravidor.GUI.Portable.CommonThemeKeys
{
    public static class Grid
    {
        /// <summary>
        /// Header fill, header line and grid lines all default to Neutral; only header text uses a
        /// different brush.
        /// </summary>
        public static object HeaderFillBrushKey { get; set; } = ThemeBrushes.Neutral;
        public static object HeaderTextBrushKey { get; set; } = ThemeBrushes.Text;
        public static object HeaderLineBrushKey { get; set; } = ThemeBrushes.Neutral;
        public static object LineBrushKey { get; set; } = ThemeBrushes.Neutral;
    }

    public static class Highlight
    {
        public static object FillBrushKey { get; set; } = ThemeBrushes.Accent;
        public static object TextBrushKey { get; set; } = ThemeBrushes.AccentText;
    }

    public static class HoverButton
    {
        /// <summary>
        /// The hover border and hover fill both use the shared Surface brush. Pushed
        /// and checked states share the Accent and AccentText pair.
        /// </summary>
        public static object HoverBorderBrushKey { get; set; } = ThemeBrushes.Surface;
        public static object HoverFillBrushKey { get; set; } = ThemeBrushes.Surface;
        public static object PushBorderBrushKey { get; set; } = ThemeBrushes.Accent;
        public static object PushFillBrushKey { get; set; } = ThemeBrushes.Accent;
        public static object PushTextBrushKey { get; set; } = ThemeBrushes.AccentText;
        public static object CheckedBorderBrushKey { get; set; } = ThemeBrushes.Accent;
        public static object CheckedFillBrushKey { get; set; } = ThemeBrushes.Accent;
        public static object CheckedTextBrushKey { get; set; } = ThemeBrushes.AccentText;
    }

    public static class Hyperlink
    {
        /// <summary>
        /// All three link states default to Accent, so a link looks the same when normal, hovered
        /// or pushed until one of these keys is reassigned.
        /// </summary>
        public static object HoverBrushKey { get; set; } = ThemeBrushes.Accent;
        public static object NormalBrushKey { get; set; } = ThemeBrushes.Accent;
        public static object PushBrushKey { get; set; } = ThemeBrushes.Accent;
    }

    public static class Menu
    {
        /// <summary>
        /// The border defaults to the background key, so the menu border is drawn with the same
        /// brush as its fill unless BorderBrushKey is reassigned.
        /// </summary>
        public static object BackgroundBrushKey { get; set; } = ThemeBrushes.MenuBackground;
        public static object BorderBrushKey { get; set; } = ThemeBrushes.MenuBackground;
        public static object ForegroundBrushKey { get; set; } = ThemeBrushes.MenuForeground;
        public static object SeparatorBrushKey { get; set; } = ThemeBrushes.Surface;
        public static object DisabledForegroundBrushKey { get; set; } = ThemeBrushes.Neutral;
        public static object SelectedItemBackgroundBrushKey { get; set; } = ThemeBrushes.MenuHighlight;
        public static object SelectedItemBorderBrushKey { get; set; } = ThemeBrushes.MenuHighlight;
        public static object HighlightedItemBackgroundBrushKey { get; set; } = ThemeBrushes.MenuHighlight;
        public static object HighlightedItemBorderBrushKey { get; set; } = ThemeBrushes.MenuHighlight;
        /// <summary>
        /// A disabled highlighted item falls back to Surface instead of MenuHighlight, which keeps
        /// it distinct from enabled highlights.
        /// </summary>
        public static object DisabledHighlightedItemBackgroundBrushKey { get; set; } = ThemeBrushes.Surface;
        public static object DisabledHighlightedItemBorderBrushKey { get; set; } = ThemeBrushes.Surface;
    }

    public static class Popup
    {
        public static object BorderBrushKey { get; set; } = ThemeBrushes.Text;
        public static object FillBrushKey { get; set; } = ThemeBrushes.Surface;
        public static object TextBrushKey { get; set; } = ThemeBrushes.Text;
    }

    public static class ScrollBar
    {
        /// <summary>
        /// The hover, pressed and glyph roles are aliases that cannot be set themselves. Changing
        /// FillBrushKey, BorderBrushKey or a thumb key also changes them.
        /// </summary>
        public static object HoverFillBrushKey => FillBrushKey;
        public static object HoverBorderBrushKey => BorderBrushKey;
        public static object PressedFillBrushKey => FillBrushKey;
        public static object PressedBorderBrushKey => BorderBrushKey;
        public static object GlyphBrushKey => ThumbBrushKey;
        public static object HoverGlyphBrushKey => HoverThumbBrushKey;
        public static object PressedGlyphBrushKey => PressedThumbBrushKey;

        public static object FillBrushKey { get; set; } = ThemeBrushes.Surface;
        public static object BorderBrushKey { get; set; } = ThemeBrushes.ScrollBarBorder;
        public static object ThumbBrushKey { get; set; } = ThemeBrushes.ScrollBarThumb;
        public static object HoverThumbBrushKey { get; set; } = ThemeBrushes.ScrollBarThumb;
        public static object PressedThumbBrushKey { get; set; } = ThemeBrushes.ScrollBarThumb;
    }

    public static class TextBox
    {
        public static object ReadOnlyFillBrushKey { get; set; } = ThemeBrushes.Surface;
    }

    public static class TabControl
    {
        /// <summary>
        /// Every role here is read-only and delegates, so tab styling is changed through the
        /// Control and ListBoxItem keys. The selected and hovered tab borders take one extra step
        /// through this class's own BorderBrushKey.
        /// </summary>
        public static object BorderBrushKey => Control.BorderBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object FillBrushKey => Control.FillBrushKey;
        public static object SelectedTabFillBrushKey => ListBoxItem.SelectedFillBrushKey;
        public static object SelectedTabBorderBrushKey => BorderBrushKey;
        public static object SelectedTabTextBrushKey => ListBoxItem.SelectedTextBrushKey;
        public static object HoveredTabFillBrushKey => ListBoxItem.HoverFillBrushKey;
        public static object HoveredTabBorderBrushKey => BorderBrushKey;
        public static object HoveredTabTextBrushKey => ListBoxItem.HoverTextBrushKey;
    }

    public static class ToolBar
    {
        public static object FillBrushKey { get; set; } = ThemeBrushes.Surface;
        public static object TextBrushKey { get; set; } = ThemeBrushes.Text;
        public static object SeparatorBrushKey { get; set; } = ThemeBrushes.Separator;
    }

    public static class Tooltip
    {
        /// <summary>
        /// Border and fill share TooltipBackground, so by default the border uses the same brush as
        /// the fill.
        /// </summary>
        public static object BorderBrushKey { get; set; } = ThemeBrushes.TooltipBackground;
        public static object FillBrushKey { get; set; } = ThemeBrushes.TooltipBackground;
        public static object TextBrushKey { get; set; } = ThemeBrushes.Text;
    }

    public static class DockedTip
    {
        /// <summary>
        /// These have the same defaults as Tooltip but are separate properties, so reassigning a
        /// Tooltip key does not affect docked tips.
        /// </summary>
        public static object BorderBrushKey { get; set; } = ThemeBrushes.TooltipBackground;
        public static object FillBrushKey { get; set; } = ThemeBrushes.TooltipBackground;
        public static object TextBrushKey { get; set; } = ThemeBrushes.Text;
    }

    public static class Wizard
    {
        public static object PageFillBrushKey { get; set; } = ThemeBrushes.Surface;
    }

    public static class Other
    {
        /// <summary>
        /// The group header fill follows ScrollBar.FillBrushKey on every read. The inner tool
        /// window border below copies Control.BorderBrushKey only once, at initialization.
        /// </summary>
        public static object GroupHeaderFillBrushKey => ScrollBar.FillBrushKey;
        public static object InnerToolWindowBorderBrushKey { get; set; } = Control.BorderBrushKey;
    }

    public static class ThemedWindow
    {
        public static object BorderBrushKey { get; set; } = ThemeBrushes.WindowBorder;
    }

    public static class SuggestionPopup
    {
        /// <summary>
        /// Every suggestion popup role aliases another class's key; the list border takes the
        /// pushed button border rather than a popup border.
        /// </summary>
        public static object ListBorderBrushKey => HoverButton.PushBorderBrushKey;
        public static object FillBrushKey => Popup.FillBrushKey;
        public static object TextBrushKey => Popup.TextBrushKey;
        public static object SelectedFillBrushKey => BoldListBoxItem.SelectedFillBrushKey;
        public static object SelectedTextBrushKey => BoldListBoxItem.SelectedTextBrushKey;
    }

    public static class DockedSettingsView
    {
        /// <summary>
        /// The list and page backgrounds both default to PanelBackground.
        /// </summary>
        public static object ListBackgroundBrushKey { get; set; } = ThemeBrushes.PanelBackground;
        public static object PageBackgroundBrushKey { get; set; } = ThemeBrushes.PanelBackground;
    }
}
