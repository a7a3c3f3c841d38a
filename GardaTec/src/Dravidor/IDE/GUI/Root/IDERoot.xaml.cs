/*
 * Connects a MainController, the Backend property, to its hosting Window, the main menu and the
 * toolbar, and tracks frame state for the resize handles. The public AttachToWindow(wnd) is the
 * explicit setup step and needs Backend to be set already. Separately, every change of visual
 * parent looks up the containing window again. It moves the Title binding and the state and close
 * handlers to that window, and calls Backend.OnWindowLoaded the first time the window becomes
 * visible. The menu and toolbar are registered with the backend by whichever comes second: the
 * menu loading or Backend being set.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.IDE.GUI.PseudoDocuments;
using Dravidor.ObjectSystem;

namespace Dravidor.IDE.GUI.Root
{
    /// <summary>
    /// Interaktionslogik für IDERoot.xaml
    /// </summary>
    public partial class IDERoot : UserControl
    {
        /// <summary>
        /// ShowResizeControls is true only for a frameless window that is not maximized. For
        /// example, a frameless window in normal state gives true, and maximizing that window turns
        /// it false.
        /// </summary>
        public class ResizeControllerImpl : NotifyPropertyChangedImpl
        {
            bool _IsFrameless, _IsMaximized;

            public bool ShowResizeControls
            {
                get => _IsFrameless && !_IsMaximized;
            }

            public void UpdateState(bool frameless, bool maximized)
            {
                // An unchanged pair returns early, so repeated StateChanged events raise no
                // redundant notifications.
                if (_IsFrameless == frameless && _IsMaximized == maximized)
                    return;
                _IsFrameless = frameless;
                _IsMaximized = maximized;
                OnPropertyChanged(nameof(ShowResizeControls));
            }

            public void AttachToWindow(Window wnd, bool isFrameless)
            {
                // isFrameless is captured once, so later state changes update only the maximized
                // flag. The direct call after subscribing sets the current state.
                wnd.StateChanged += (s, e) => this.UpdateState(isFrameless, wnd.WindowState == WindowState.Maximized);
                this.UpdateState(isFrameless, wnd.WindowState == WindowState.Maximized);
            }
        }

        Window _Window;
        Menu _MainMenu;
        bool _AttachedToLoadedWindow;
        IDisposable _VisibilityMonitorHandle;

        public ResizeControllerImpl ResizeController { get; }

        public MainController Backend
        {
            get { return (MainController)GetValue(BackendProperty); }
            set { SetValue(BackendProperty, value); }
        }


        public static readonly DependencyProperty BackendProperty =
            DependencyProperty.Register("Backend", typeof(MainController), typeof(IDERoot));

        public bool IsFramelessWindow { get; set; }

        public IDERoot()
        {
            ResizeController = new ResizeControllerImpl();
            InitializeComponent();
        }

        public void AttachToWindow(Window wnd)
        {
            // This is the only place the flag is set. ApplyMargin gives the 5-unit maximized
            // margin only if the window was already loaded at this point.
            _AttachedToLoadedWindow = wnd.IsLoaded;

            if (wnd.Icon is BitmapFrame bf)
            {
                // From a BitmapFrame icon, only the first frame that is 16 pixels wide is used; if
                // there is none, the top bar icon stays unchanged.
                var icon = bf.Decoder.Frames.FirstOrDefault(i => i.PixelWidth == 16);
                if (icon != null)
                    this.Icon = icon;
            }
            else
                this.Icon = wnd.Icon;

            // Backend is dereferenced from here on, so it must be set before this method is
            // called.
            Backend.DockController.Tag = new WelcomeControl(Backend);

            wnd.Content = this;
            IsFramelessWindow = TopWindowBar.MakeWindowFrameless(wnd);
            Backend.Owner.AttachToWindow(wnd);
            Backend.toolWindows.AutoOpenLastProject();
            ResizeController.AttachToWindow(wnd, IsFramelessWindow);
        }

        public ImageSource Icon
        {
            set { topBar.Icon = value; }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == BackendProperty && _MainMenu != null)
            {
                // The old backend is detached only while it still holds this control's menu, so a
                // menu it was given elsewhere is not cleared.
                if (e.OldValue is MainController oldImpl && oldImpl.contextMenuController.Menu == _MainMenu)
                {
                    oldImpl.contextMenuController.Menu = null;
                    oldImpl.pageController.RegisterToolBar("Main", null);
                }
                if (e.NewValue is MainController impl)
                    AttachControls(impl);
            }
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            AttachToWindow();
        }

        private void AttachToWindow()
        {
            var window = Window.GetWindow(this);
            if (window != _Window)
            {
                // The previous window's pending visibility callback is dropped first, so
                // OnWindowLoaded cannot fire for a window this control has left.
                DisposeHelper.Dispose(ref _VisibilityMonitorHandle);

                if (_Window != null)
                {
                    _Window.StateChanged -= _Window_StateChanged;
                    _Window.Closed -= _Window_Closed;
                    _Window.DataContext = null;
                }

                _Window = window;

                if (_Window != null)
                {
                    _Window.Closed += _Window_Closed;
                    // The window's DataContext is the backend, and the Title binding, which has no
                    // explicit source, resolves against it.
                    _Window.DataContext = Backend;
                    _Window.SetBinding(Window.TitleProperty, new Binding(nameof(Backend.Title)));
                    _Window.StateChanged += _Window_StateChanged;
                    ApplyMargin();
                    _VisibilityMonitorHandle = _Window.MonitorVisibility(visible =>
                   {
                       if (visible)
                       {
                           Backend?.OnWindowLoaded(_Window);
                           // The handle disposes itself after the first visible notification, so
                           // OnWindowLoaded runs once per attached window.
                           DisposeHelper.Dispose(ref _VisibilityMonitorHandle);
                       }
                   });
                }
            }
        }

        private void _Window_Closed(object sender, EventArgs e)
        {
            Backend?.Dispose();
        }

        private void _Window_StateChanged(object sender, EventArgs e)
        {
            ApplyMargin();
        }

        private void ApplyMargin()
        {
            if (_Window == null)
                return;

            // Example: a maximized frameless window that was attached after loading gets a 5-unit
            // margin on every side. If it was attached before loading, or is not frameless, or is
            // not maximized, the margin is 0.
            if (_Window.WindowState == WindowState.Maximized && IsFramelessWindow)
                Margin = new Thickness(_AttachedToLoadedWindow ? 5 : 0);
            else
                Margin = new Thickness(0);
        }

        private void Menu_Loaded(object sender, RoutedEventArgs e)
        {
            _MainMenu = sender as Menu;
            if (_MainMenu == null)
                return;
            _MainMenu.PreviewMouseDown += Menu_PreviewMouseDown;
            // Once the real menu exists, the fallback menu is hidden. Attaching here covers the
            // case where Backend was set before the menu loaded.
            fallbackMenu.Visibility = Visibility.Collapsed;

            var backend = Backend;
            if (backend != null)
                AttachControls(backend);
        }

        private void AttachControls(MainController impl)
        {
            impl.pageController.RegisterToolBar("Main", mainToolbar);
            impl.contextMenuController.Menu = _MainMenu;
        }

        private Window OwningWindow => Window.GetWindow(this);

        private void Menu_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press on any top-level menu item stays with the menu; a press elsewhere on the
            // menu strip goes to the top bar. Items whose container has not been generated fail
            // the type test and are skipped.
            for (int i = 0; i < _MainMenu.Items.Count; i++)
            {
                if (_MainMenu.ItemContainerGenerator.ContainerFromIndex(i) is MenuItem item && item.IsMouseOver)
                    return;
            }

            topBar.ProcessMouseDown(e);
        }

        private void Grid_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
        }

        private void Grid_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                try
                {
                    // Dropped paths are passed on as if they were command-line arguments, and any
                    // failure is reported through the backend's owner instead of escaping the drop
                    // handler.
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    Backend?.OpenCommandLineArgs(files);
                }
                catch (Exception ex)
                {
                    Backend?.Owner.ReportException(ex);
                }
            }
        }
    }
}
