/*
 * A Button subclass that reports Button as its style key, so Button themes apply.
 */
using Avalonia;
using Avalonia.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class HoverButton : Button
    {
        protected override System.Type StyleKeyOverride => typeof(Avalonia.Controls.Button);
    }
}
