/*
 * Holds the status bar background brush for the "Status Bar" theme.
 */
using System.Windows.Media;

namespace Dravidor.IDE.GUI.Root
{
    [ViewerTheme("Status Bar")]
    public class StatusBarTheme
    {
        public Brush Background = Brushes.DarkGoldenrod;
    }
}
