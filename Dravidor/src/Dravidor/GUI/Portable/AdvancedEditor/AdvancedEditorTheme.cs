/*
 * Default appearance settings for the editor (timing intervals, widths, paddings, an opacity and
 * brushes), held as public mutable fields. Several members are read-only properties that return
 * another field. OutlineBarForeground, CollapsibleRegionBannerText and VerticalSplitterColor
 * therefore follow LineNumberText, and OutlineBarPadding follows LineNumberBarPadding, so changing
 * the source field changes them too.
 */
using Avalonia.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    [EditorCategory("Editor")]
    public class AdvancedEditorTheme
    {
        public int CaretBlinkInterval = 500;
        public int AutoScrollInterval = 100;
        public int EndOfLineSelectionWidth = 5;

        public int LineStatusBarWidth = 6;

        public int StaleLineOpacity = 50;

        public IBrush Background = Brushes.White;
        public IBrush Foreground = Brushes.Black;
        public IBrush LineNumberText = Brushes.DarkGray;
        public IBrush OutlineBarForeground => LineNumberText;
        public int OutlineBarPadding => LineNumberBarPadding;

        public IBrush CollapsibleRegionBannerText => LineNumberText;
        public IBrush TextHighlight = Brushes.LightSkyBlue;

        public IBrush EditedLineFill=Brushes.DarkMagenta;
        public IBrush EditedLineBorder = Brushes.Yellow;

        public int LineNumberBarPadding = 5;

        public IBrush VerticalSplitterColor => LineNumberText;
        public int VerticalSplitterThickness = 1;
        public int VerticalSplitterPadding = 5;
    }
}
