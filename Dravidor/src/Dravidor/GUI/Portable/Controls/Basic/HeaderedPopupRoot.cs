/*
 * A ContentControl with an extra Header styled property that holds any control alongside Content;
 * this class itself never displays the header.
 */
using Avalonia;
using Avalonia.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class HeaderedPopupRoot : ContentControl
    {
        public static readonly StyledProperty<Control> HeaderProperty = AvaloniaProperty.Register<HeaderedPopupRoot, Control>(nameof(Header));

        public Control Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    }
}
