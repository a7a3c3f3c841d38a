namespace Dravidor.GUI.Portable.CommonThemeKeys
{
    /// <summary>
    /// The shared brushes that the theme keys start from. Each is the resource key of the matching
    /// brush of the application's Fluent theme, so keys resolve before a theme file overrides them.
    /// </summary>
    public static class ThemeBrushes
    {
        public static readonly object Surface = "SystemControlBackgroundChromeMediumLowBrush";
        public static readonly object SurfaceBrush = Surface;
        public static readonly object Text = "SystemControlForegroundBaseHighBrush";
        public static readonly object ForegroundBrush = Text;
        public static readonly object Neutral = "SystemControlForegroundBaseMediumLowBrush";
        public static readonly object BorderBrush = "SystemControlForegroundBaseMediumBrush";
        public static readonly object BackgroundBrush = "SystemControlBackgroundAltHighBrush";
        public static readonly object PanelBackground = "SystemControlBackgroundChromeMediumBrush";
        public static readonly object Accent = "SystemControlHighlightAccentBrush";
        public static readonly object AccentBrush = "SystemControlBackgroundAccentBrush";
        public static readonly object AccentText = "SystemControlForegroundAltHighBrush";
        public static readonly object HighlightBrush = "SystemControlHighlightListAccentLowBrush";
        public static readonly object HighlightForegroundBrush = "SystemControlHighlightAltBaseHighBrush";
        public static readonly object MenuBackground = "SystemControlBackgroundChromeMediumLowBrush";
        public static readonly object MenuForeground = Text;
        public static readonly object MenuHighlight = "SystemControlHighlightListLowBrush";
        public static readonly object TooltipBackground = "SystemControlBackgroundChromeMediumBrush";
        public static readonly object ScrollBarThumb = "SystemControlForegroundChromeGrayBrush";
        public static readonly object ScrollBarBorder = Neutral;
        public static readonly object Separator = Neutral;
        public static readonly object WindowBorder = BorderBrush;
    }
}
