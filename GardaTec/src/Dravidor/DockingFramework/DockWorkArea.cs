/*
 * Binds a docking work area controller to whichever window this control sits in. When the control
 * loads or joins the visual tree, it moves its closing, activation and key handlers from the old
 * window to the new one and passes the window to the controller. A controller assigned later gets
 * the same handoff.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Media;
using Avalonia;
using System.ComponentModel;
using System;
using Dravidor.Workbench.PropertyGridBundle;
using Dravidor.DockingFramework.Internal;
using System.Diagnostics.CodeAnalysis;
using Dravidor.DockingFramework;
using Avalonia.Controls.Primitives;

namespace Dravidor.DockingFramework
{
    public partial class DockWorkArea : UserControl
    {
        /// <summary>
        /// Window whose events are currently subscribed, compared with the visual root so handlers
        /// move only on a real change.
        /// </summary>
        Window _Window;

        public DockWorkArea()
        {
            InitializeComponent();
            // Both this and OnAttachedToVisualTree call AttachToWindow; the equality check makes
            // the second call a no-op.
            Loaded += (a, b) => AttachToWindow();

            DataContext = this;
        }

        #region   Dependency Properties
        public static readonly StyledProperty<WorkAreaController> ControllerProperty =
            AvaloniaProperty.Register<DockWorkArea, WorkAreaController>(nameof(Controller));

        public WorkAreaController Controller
        {
            get => GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }
        #endregion

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            AttachToWindow();
        }

        void AttachToWindow()
        {
            var win = VisualRoot as Window;
            // Same window, including both being null, means nothing to rewire.
            if (win == _Window)
                return;

            // Unsubscribe from the previous window first, so a moved control never gets events
            // from two windows.
            if (_Window != null)
            {
                _Window.Closing -= Window_Closing;
                _Window.Activated -= Window_Activated;
                _Window.KeyDown -= Window_KeyDown;
            }

            _Window = win;
            if (win != null)
            {
                win.Closing += Window_Closing;
                win.Activated += Window_Activated;
                win.KeyDown += Window_KeyDown;
            }
            // Runs even when win is null, so the controller also learns the control has left its
            // window.
            AttachWindowToController();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            (Controller as WorkAreaControllerBase)?.ProcessKeyDown(e);
        }

        void AttachWindowToController()
        {
            (Controller as WorkAreaControllerBase)?.AttachToWindow(_Window);
            var selectedTab = (Controller as WorkAreaControllerBase)?.State?.SelectedTab;
            // After reattaching, the stored selected tab becomes the only selected tab in its
            // group.
            selectedTab?.Group?.SelectOnlyTab(selectedTab);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ControllerProperty)
                AttachWindowToController();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Controller is WorkAreaControllerBase c)
            {
                // A refusal cancels the close; otherwise each tab gets a final-close notice first.
                if (c.CanShutDown(null))
                {
                    foreach (var tab in c.GetAllTabs())
                        tab.PreClose(new DockTabCloseOptions(DockTabCloseReason.FinalCloseRequest));
                }
                else
                    e.Cancel = true;
            }
        }

      
        private void Window_Activated(object sender, EventArgs e)
        {
            (Controller as WorkAreaControllerBase)?.DetectLostFocus();
        }
}
};
