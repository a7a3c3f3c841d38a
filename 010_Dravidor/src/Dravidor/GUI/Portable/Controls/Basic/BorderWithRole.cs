using Avalonia;
using Avalonia.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Role and Flag carry no logic here; they exist for styles to select on.
    /// </summary>
    public class BorderWithRole : UserControl
    {
        public static readonly StyledProperty<BorderRole> RoleProperty = AvaloniaProperty.Register<BorderWithRole, BorderRole>(nameof(Role));
        public static readonly StyledProperty<bool> FlagProperty = AvaloniaProperty.Register<BorderWithRole, bool>(nameof(Flag));

        public BorderRole Role { get => GetValue(RoleProperty); set => SetValue(RoleProperty, value); }

        public bool Flag { get => GetValue(FlagProperty); set => SetValue(FlagProperty, value); }
    }
}
