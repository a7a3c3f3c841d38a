using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Role and Flag exist for styles to select on. The PopupFooter role also gives the border the
    /// look of a popup's footer by itself (a separator line above it, the chrome background and
    /// some padding), because popups built in code have no style for it; values set on the
    /// border itself, or by a style, still win.
    /// </summary>
    public class BorderWithRole : UserControl
    {
        public static readonly StyledProperty<BorderRole> RoleProperty = AvaloniaProperty.Register<BorderWithRole, BorderRole>(nameof(Role));
        public static readonly StyledProperty<bool> FlagProperty = AvaloniaProperty.Register<BorderWithRole, bool>(nameof(Flag));

        public BorderRole Role { get => GetValue(RoleProperty); set => SetValue(RoleProperty, value); }

        public bool Flag { get => GetValue(FlagProperty); set => SetValue(FlagProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == RoleProperty)
                ApplyRoleLook((BorderRole)change.NewValue!);
        }

        private System.Collections.Generic.List<System.IDisposable?> _RoleLook = new System.Collections.Generic.List<System.IDisposable?>();

        private void ApplyRoleLook(BorderRole role)
        {
            foreach (var d in _RoleLook)
                d?.Dispose();
            _RoleLook.Clear();
            if (role != BorderRole.PopupFooter)
                return;
            _RoleLook.Add(Bind(BackgroundProperty, this.GetResourceObservable("SystemControlBackgroundChromeMediumLowBrush"), BindingPriority.Template));
            _RoleLook.Add(Bind(BorderBrushProperty, this.GetResourceObservable("SystemControlForegroundBaseLowBrush"), BindingPriority.Template));
            _RoleLook.Add(SetValue(BorderThicknessProperty, new Thickness(0, 1, 0, 0), BindingPriority.Template));
            _RoleLook.Add(SetValue(PaddingProperty, new Thickness(5, 3, 5, 3), BindingPriority.Template));
        }
    }
}
