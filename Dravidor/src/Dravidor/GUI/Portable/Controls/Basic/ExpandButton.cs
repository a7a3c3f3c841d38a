/*
 * A ToggleButton subclass that reports ToggleButton as its style key, so ToggleButton themes and
 * styles apply.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class ExpandButton : ToggleButton
    {
        protected override System.Type StyleKeyOverride => typeof(Avalonia.Controls.Primitives.ToggleButton);
    }
}
