/*
 * Top-level window that carries an AuxiliaryWindow2 panel while it is dragged and after it is
 * dropped. In Normal state it holds mouse capture, follows the cursor and reports hover points to
 * the DockOverlayManager. Mouse-up switches the host to Minimized; when that state change reaches
 * Host_PropertyChanged, the drag ends with a drop of the contents, and the window becomes a normal
 * or tool window. It copies its position back to the host, raises IsMovingChanged around native
 * move loops and asks the host's controller before closing.
 */
using Dravidor.DockingFramework;
using Dravidor.DockingFramework.Tools;
using Dravidor.Core.Tools;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Dravidor.DockingFramework.Internal
{
    internal partial class AuxiliaryHostingWindow : INotifyPropertyChanged
    {
        static AuxiliaryHostingWindow()
        {
            GWL_STYLE = -16;
        }

        public AuxiliaryWindow2 Host { get; }

        public bool IsMoving { get; private set; }
        public event EventHandler IsMovingChanged;

        /// <summary>
        /// WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE bracket the user's move or resize loop; handled is
        /// never set, so messages still get default processing.
        /// </summary>
        nint HwndHook(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
        {
            if (msg == WM_ENTERSIZEMOVE)
                OnIsMovingChanged(true);
            else if (msg == WM_EXITSIZEMOVE)
                OnIsMovingChanged(false);
            return IntPtr.Zero;
        }

        void OnIsMovingChanged(bool value)
        {
            IsMoving = value;
            IsMovingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Position changes before the window has loaded are not copied to the host.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            if (IsLoaded)
            {
                Host.Top = Top;
                Host.Left = Left;
            }
        }

        void Host_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AuxiliaryWindow2.State) || e.PropertyName == nameof(AuxiliaryWindow2.IsToolWindow))
                UpdateState();
        }

        /// <summary>
        /// When the host becomes Minimized during a drag, the contents are dropped at the original
        /// dock point and the drag controller is disposed and cleared, so the drop happens once.
        /// Normal means borderless with mouse capture; Minimized means a tool window or normal
        /// window according to IsToolWindow, topmost only as a tool window; other states keep the
        /// current style.
        /// </summary>
        void UpdateState()
        {
            if (Host.State == AuxiliaryWindow2.PanelState.Minimized && _DragController != null)
            {
                if (Host.MainContents != null)
                    _DragController?.HandleDrop(new DraggableElementSummary(Host.MainContents, _OriginalDockPoint));
                _DragController?.Dispose();
                _DragController = null;
            }
            ShouldCaptureMouse = Host.State == AuxiliaryWindow2.PanelState.Normal;
            AdvancedStyle = Host.State == AuxiliaryWindow2.PanelState.Normal ? AdvancedWindowStyle.Borderless : (Host.State == AuxiliaryWindow2.PanelState.Minimized ? (Host.IsToolWindow ? AdvancedWindowStyle.ToolWindow : AdvancedWindowStyle.Normal) : AdvancedStyle);
            Topmost = Host.State == AuxiliaryWindow2.PanelState.Minimized && Host.IsToolWindow;
        }

        /// <summary>
        /// Closing is cancelled unless the host's controller confirms it.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!Host.Controller.ConfirmClose(Host))
                e.Cancel = true;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Host.OnWindowClosed();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Restores any saved window state before the first Show.
        /// </summary>
        public static void RunForHost(AuxiliaryWindow2 host, Point dockPoint, DockOverlayManager dragController, DockLocation location, DockLayout.SavedWindowState wndState = null, MouseEventArgs mouseArgs = null)
        {
            var wnd = new AuxiliaryHostingWindow(host, dockPoint, dragController, mouseArgs, location);
            wndState?.ApplyToWindow(wnd, false);
            wnd.Show();
        }

        bool _ShouldCaptureMouse;
        public bool ShouldCaptureMouse { get => _ShouldCaptureMouse;
            set {
                _ShouldCaptureMouse = value;
                UpdateMouseCapture();
            }
        }
        AdvancedWindowStyle _AdvancedStyle;
        public AdvancedWindowStyle AdvancedStyle
        {
            get => _AdvancedStyle;
            set
            {
                _AdvancedStyle = value;
                ApplyAdvancedStyle();
            }
        }

        /// <summary>
        /// Capture is requested only once the window has loaded; _MouseCaptured records the last
        /// request, so CaptureMouse and ReleaseMouseCapture run only on changes. Window_Loaded
        /// calls this again to apply a request made before load.
        /// </summary>
        void UpdateMouseCapture()
        {
            var requestedCapture = IsLoaded && ShouldCaptureMouse;
            if(requestedCapture != _MouseCaptured)
            {
                _MouseCaptured = requestedCapture;
                if (requestedCapture)
                    CaptureMouse();
                else
                    ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Borderless and ToolWindow both map to a tool-window frame; any other value leaves
        /// WindowStyle unchanged.
        /// </summary>
        void ApplyAdvancedStyle()
        {
            switch(AdvancedStyle)
            {
                case AdvancedWindowStyle.Normal:
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    break;
                case AdvancedWindowStyle.Borderless:
                case AdvancedWindowStyle.ToolWindow:
                    WindowStyle = WindowStyle.ToolWindow;
                    break;
            }
        }

        /// <summary>
        /// In Normal state the cursor is converted to screen device pixels, passed to the drag
        /// controller as the hover point, and divided by the device scale to place the window's
        /// corner at the cursor. With equal scaling of 125% on both axes, a cursor at (500, 250)
        /// gives Left 400 and Top 200.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Host.State == AuxiliaryWindow2.PanelState.Normal)
            {
                var offset = PointToScreen(e.GetPosition(this));
                _DragController?.UpdateHover(new Point(offset.X, offset.Y));
                var hw = PresentationSource.FromVisual(this);
                if (hw != null)
                {
                    Top = offset.Y / hw.CompositionTarget.TransformToDevice.M11;
                    Left = offset.X / hw.CompositionTarget.TransformToDevice.M22;
                }
                else
                {
                    Top = offset.Y;
                    Left = offset.X;
                }
            }
        }

        /// <summary>
        /// Releasing the mouse ends the drag by switching the host to Minimized.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (Host.State == AuxiliaryWindow2.PanelState.Normal)
                Host.State = AuxiliaryWindow2.PanelState.Minimized;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            Host.Controller?.HandleKeyDown(e);
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateMouseCapture();
            ApplyAdvancedStyle();
        }

        void Window_SourceInitialized(object sender, EventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            HwndSource.FromHwnd(helper.Handle)?.AddHook(HwndHook);
        }

        /// <summary>
        /// A state update closes this window, while a state reset brings it to the front.
        /// </summary>
        void Host_WindowEvent(object sender, WindowEventArgs e)
        {
            if (e is WindowEventArgs.StateUpdateEventArgs)
                Close();
            else if (e is WindowEventArgs.StateResetEventArgs)
                Activate();
        }
    }
}
