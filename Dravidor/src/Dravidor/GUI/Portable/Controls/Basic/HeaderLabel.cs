/*
 * A Label subclass that adds nothing, so styles can single it out by type.
 */
using Avalonia;
using Avalonia.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class HeaderLabel : Label
    {
    }
}
