/*
 * An empty UserControl subclass whose distinct type lets styles match it.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class DockedTipBorder : UserControl
    {
    }
}
