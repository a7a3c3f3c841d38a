/*
 * A custom title bar control finds its host window through AppHost.FindWindow and turns pointer
 * presses and button clicks into window actions. It also exposes a content template and an icon as
 * styled properties. A left press drags a window in normal state, and a double click toggles
 * between maximized and normal. The click handlers close, minimize, maximize or restore the host
 * window. Measured sizes are rounded to whole units.
 */
using Avalonia.Controls.Mixins;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia;
using System;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable;

namespace Dravidor.GUI.Portable.Dialogs
{
    public partial class TopWindowBar : UserControl
    {
        public static readonly StyledProperty<Avalonia.Markup.Xaml.Templates.DataTemplate> MainContentTemplateProperty = AvaloniaProperty.Register<TopWindowBar, Avalonia.Markup.Xaml.Templates.DataTemplate>(nameof(MainContentTemplate));
        public static readonly StyledProperty<Avalonia.Media.IImage> IconProperty = AvaloniaProperty.Register<TopWindowBar, Avalonia.Media.IImage>(nameof(Icon));

        public Avalonia.Markup.Xaml.Templates.DataTemplate MainContentTemplate
        {
            get => GetValue(MainContentTemplateProperty);
            set => SetValue(MainContentTemplateProperty, value);
        }

        public Avalonia.Media.IImage Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// Rounds the base measurement to whole units, so 120.4 by 31.6 becomes 120 by 32.
        /// </summary>
        protected override Size MeasureOverride(Size b)
        {
            var sz = base.MeasureOverride(b);
            return new Size(Math.Round(sz.Width), Math.Round(sz.Height));
        }

        /// <summary>
        /// The window is looked up on each access, so this can be null before the bar is placed in
        /// a window.
        /// </summary>
        Avalonia.Controls.Window OwningWindow => AppHost.FindWindow(this);
        /// <summary>
        /// Returns without a host window and acts only on left presses. Any exception from the
        /// state change or the drag is caught and ignored.
        /// </summary>
        public void ProcessMouseDown(Avalonia.Input.PointerPressedEventArgs e)
        {
            var wnd = OwningWindow;
            if (wnd == null)
                return;
            try
            {
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    // The toggle runs before the drag check, so a double click that maximizes
                    // starts no drag, while one that restores to normal does.
                    if (e.ClickCount == 2)
                    {
                        if (wnd.WindowState == WindowState.Normal)
                            wnd.WindowState = WindowState.Maximized;
                        else if (wnd.WindowState == WindowState.Maximized)
                            wnd.WindowState = WindowState.Normal;
                    }

                    if (wnd.WindowState == WindowState.Normal)
                        wnd.BeginMoveDrag(e);
                }
            }
            catch { }

        }

        private void Close_Click(object s, Avalonia.Interactivity.RoutedEventArgs e) => OwningWindow?.Close();

        private void Minimize_Click(object s, Avalonia.Interactivity.RoutedEventArgs e) => OwningWindow.WindowState = Avalonia.Controls.WindowState.Minimized;
        private void Maximize_Click(object s, Avalonia.Interactivity.RoutedEventArgs e) => OwningWindow.WindowState = Avalonia.Controls.WindowState.Maximized;
        private void Restore_Click(object s, Avalonia.Interactivity.RoutedEventArgs e) => OwningWindow.WindowState = Avalonia.Controls.WindowState.Normal;

        public static bool MakeWindowFrameless(Avalonia.Controls.Window window)
        {
            return false;
        }

        /// <summary>
        /// Forwards presses on the bar to ProcessMouseDown.
        /// </summary>
        private void Bar_PointerPressed(object s, Avalonia.Input.PointerPressedEventArgs e) => ProcessMouseDown(e);
    }
}
