/*
 * Public mutable fields with Avalonia brush defaults hold scroll bar colors, button visibility,
 * thumb rounding and highlight block sizing, grouped by the attribute under "Scroll Bars".
 */
using Avalonia.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    [EditorCategory("Scroll Bars")]
    public class ScrollBarTheme
    {
        public IBrush Background = Brushes.LightGray;
        public IBrush ButtonColor = Brushes.DarkGray;
        public IBrush ThumbColor = Brushes.DarkGray;
        public IBrush ThumbHoverColor = Brushes.Gray;
        public IBrush ButtonHoverColor = Brushes.Gray;
        public bool ShowButtons = true;
        /// <summary>
        /// No initializer, so this starts as false.
        /// </summary>
        public bool ThumbRounding;
        public int MinimumHighlightBlockLength = 5;
        public int MinimumHighlightBlockSpacing = 5;
    }
}
