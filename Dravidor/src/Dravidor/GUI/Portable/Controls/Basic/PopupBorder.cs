/*
 * Wraps the control passed to its only constructor as its Content.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class PopupBorder : UserControl
    {
        public PopupBorder(Control content)
        {
            Content = content;
        }
    }
}
