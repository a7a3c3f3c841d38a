/*
 * A Border subclass with no members of its own; only its type differs.
 */
using Avalonia.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class FocusTrackingBorder : Border
    {
    }
}
