/*
 * Shows auto-hidden dock tabs in tab lists along the four edges, and shows the chosen tab's
 * content in a light-dismiss popup placed next to that edge's list. Setting Host wires the control
 * to an AutoHideHost: it subscribes to popup requests and group focus events, installs popup
 * delegates and applies any pending window state. ShowPopup builds a PopupController for the
 * requested tab and side, publishes it on Model and keeps it in _ActiveController. Placement and
 * size are recomputed when the popup opens, the control resizes, the window moves or a resize
 * thumb drags; pinning moves the tab into the main layout.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using System.Timers;
using Avalonia.Controls.Presenters;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Metadata;
using Avalonia.Media;
using Dravidor.Core.Tools;
using Avalonia.Controls.Templates;
using DockLayout;
using Dravidor.GUI.Portable.AttachedProperties;
using Avalonia.Interactivity;

namespace Dravidor.DockingFramework.Internal
{
    partial class AutoHideHostControl : UserControl
    {
        /// <summary>
        /// Republishes the current host and popup controller as change-notifying properties,
        /// separate from the styled Host property.
        /// </summary>
        public AuxiliaryModel Model { get; } = new AuxiliaryModel();

        public class AuxiliaryModel : NotifyPropertyChangedImpl
        {
            ObjectBase _PopupController;
            public ObjectBase PopupController { get => _PopupController; set { _PopupController = value; OnPropertyChanged(nameof(PopupController)); } }

            AutoHideHost _Host;
            public AutoHideHost Host { get => _Host; private set { _Host = value; OnPropertyChanged(nameof(Host)); } }

            /// <summary>
            /// Called from OnPropertyChanged so Model.Host follows HostProperty; the setter stays
            /// private.
            /// </summary>
            internal void OnHostChanged(AutoHideHost host) => Host = host;
        }

        public AutoHideHostControl()
        {
            InitializeComponent();
            // An empty callback is assigned; the popup's position comes from PlacementTarget and
            // Placement, set in DoSetPopupLocation.
            autoHideContentPopup.CustomPopupPlacementCallback = a => { return; };
            autoHideContentPopup.IsLightDismissEnabled = true;
        }

        Window _Window;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Unsubscribes from the previous window first, so attaching again does not add a
            // second handler.
            if (_Window != null)
                _Window.PositionChanged -= _Window_LocationChanged;
            _Window = this.GetVisualParent<Window>();
            if (_Window != null)
                _Window.PositionChanged += _Window_LocationChanged;
        }

        private void _Window_LocationChanged(object sender, EventArgs e)
        {
            //The window may be moved using keyboard (without triggering the resize events in AutoHideHostControl) while the popup panel is open, so we need to adjust its placement
            UpdatePopupPlacement();
        }

        public static readonly StyledProperty<AutoHideHost> HostProperty = AvaloniaProperty.Register<AutoHideHostControl, AutoHideHost>(nameof(Host));
        public AutoHideHost Host
        {
            get { return GetValue(HostProperty); }
            set { SetValue(HostProperty, value); }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == HostProperty)
            {
                Model.OnHostChanged(e.NewValue as AutoHideHost);

                // The old host is fully released: it loses the popup handler, its PopupDelegates
                // and all four focus handlers.
                if (e.OldValue is AutoHideHost oldHost)
                {
                    oldHost.HostPopupRequested -= ShowPopup;
                    oldHost.PopupDelegates = null;
                    oldHost.LeftGroup.GotFocus -= TabGroup_FocusOnTabContents;
                    oldHost.RightGroup.GotFocus -= TabGroup_FocusOnTabContents;
                    oldHost.TopGroup.GotFocus -= TabGroup_FocusOnTabContents;
                    oldHost.BottomGroup.GotFocus -= TabGroup_FocusOnTabContents;
                }
                if (e.NewValue is AutoHideHost newHost)
                {
                    newHost.HostPopupRequested += ShowPopup;
                    newHost.PopupDelegates = new DelegateBasedPopupDelegates(this, topLevelGrid);
                    var w = this.GetVisualParent<Window>();
                    if (w != null)
                    {
                        // Exchange takes the pending state and clears it in one step, so it is
                        // applied at most once; if no window is found yet, the state stays
                        // pending.
                        var savedState = Interlocked.Exchange(ref newHost._pendingWindowState, null);
                        savedState?.ApplyToWindow(w, true);
                    }

                    newHost.LeftGroup.GotFocus += TabGroup_FocusOnTabContents;
                    newHost.RightGroup.GotFocus += TabGroup_FocusOnTabContents;
                    newHost.TopGroup.GotFocus += TabGroup_FocusOnTabContents;
                    newHost.BottomGroup.GotFocus += TabGroup_FocusOnTabContents;
                }
            }
        }

        /// <summary>
        /// Forwards focus requests from any edge group to the manager, with tabContentPresenter as
        /// the container; a null host or manager makes this a no-op.
        /// </summary>
        private void TabGroup_FocusOnTabContents(object sender, FocusOnTabContentsEventArgs e)
        {
            Host?.Manager?.FocusOnContainerContents(e.Source, tabContentPresenter);
        }

        void ShowPopup(object sender, HostPopupEventArgs e)
        {
            var host = Host;
            if (host == null)
                return;

            // A close request while the popup is already closed is ignored.
            if (!autoHideContentPopup.IsOpen && e.Mode == HostPopupMode.Close)
                return;

            // Any request with both a target dock and a tab object opens the popup for that tab; a
            // request lacking either closes it and drops the controller.
            if (e.TargetDock != null && e.Tab?.Object != null)
            {
                // Clearing first makes listeners see null before the new controller.
                Model.PopupController = null;
                Model.PopupController = _ActiveController = new PopupController(e, host);
                // Size and position are set before IsOpen, so the popup opens already placed.
                UpdatePopupPlacement();
                autoHideContentPopup.IsOpen = true;
            }
            else
            {
                autoHideContentPopup.IsOpen = false;
                Model.PopupController = _ActiveController = null;
            }
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            UpdatePopupPlacement();
        }

        public DockTabListControl TryGetTabList(Dock dock)
        {
            switch (dock)
            {
                case Dock.Left:
                    return pnlLeft;
                case Dock.Right:
                    return pnlRight;
                case Dock.Top:
                    return pnlTop;
                case Dock.Bottom:
                    return pnlBottom;
                default:
                    // Any other Dock value has no tab list, which makes UpdatePopupPlacement
                    // return early.
                    return null;
            }
        }

        PopupController _ActiveController;

        /// <summary>
        /// Side popups take the host's stored size as width and the bar's height; top and bottom
        /// popups take the bar's width and the stored size as height. For example, Left with a
        /// 30x600 list and a stored size of 250 gives a 250x600 popup.
        /// </summary>
        void UpdatePopupPlacement()
        {
            var host = Host;
            var controller = _ActiveController;
            if (controller == null)
                return;
            var dock = controller.Orientation;
            var list = TryGetTabList(dock);
            if (host == null || list == null)
                return;
            var barWidth = list.Bounds.Width;
            var barHeight = list.Bounds.Height;

            if (dock == Dock.Left || dock == Dock.Right)
            {
                autoHideContentPopup.Width = host.GetPopupWidth(dock);
                autoHideContentPopup.Height = barHeight;

            }
            else
            {
                autoHideContentPopup.Width = barWidth;
                autoHideContentPopup.Height = host.GetPopupWidth(dock);
            }
            DoSetPopupLocation(list, dock, barWidth, barHeight);
        }

        private void DoSetPopupLocation(DockTabListControl relativeTo, Dock dock, double barWidth, double barHeight)
        {
            autoHideContentPopup.PlacementTarget = relativeTo;
            // The popup opens on the side of the tab list that faces the window's interior, for
            // example to the right of the left bar.
            switch (dock)
            {
                case Dock.Left:
                    autoHideContentPopup.Placement = PlacementMode.Right;
                    break;
                case Dock.Right:
                    autoHideContentPopup.Placement = PlacementMode.Left;
                    break;
                case Dock.Top:
                    autoHideContentPopup.Placement = PlacementMode.Bottom;
                    break;
                case Dock.Bottom:
                    autoHideContentPopup.Placement = PlacementMode.Top;
                    break;
            }
        }

        /// <summary>
        /// Records the resize baseline, which ProcessDrag measures against.
        /// </summary>
        private void Thumb_DragStarted(object sender, VectorEventArgs e)
        {
            if (_ActiveController != null && sender is Thumb thumb)
                _ActiveController.ResizeStarted(thumb);
        }

        private void Thumb_DragDelta(object sender, VectorEventArgs e)
        {
            var controller = _ActiveController;
            if (controller != null)
            {
                if (sender is Thumb thumb)
                {
                    controller.ProcessDrag(thumb, e.Vector.X, e.Vector.Y);
                    UpdatePopupPlacement();
                }
            }
        }

        private void Thumb_DragCompleted(object sender, VectorEventArgs e)
        {
        }

        /// <summary>
        /// Holds the tab and side of one popup session, plus the baseline of the current resize
        /// drag.
        /// </summary>
        class PopupController : ObjectBase
        {
            AutoHideHost _Host;
            public DockableTab Tab { get; }
            public Dock Orientation { get; }

            public PopupController(HostPopupEventArgs e, AutoHideHost host)
            {
                Tab = e.Tab;
                Orientation = e.TargetDock.Value;
                _Host = host;
            }

            public int ResizeGripSize => 4;
            PixelPoint _BasePosition;
            double _BaseSize;

            public bool IsHorizontal => (Orientation == Dock.Left || Orientation == Dock.Right);

            public void ResizeStarted(Thumb thumb)
            {
                // Screen position of the thumb and the stored size when the drag starts.
                _BasePosition = thumb.PointToScreen(new Point(0, 0));
                _BaseSize = _Host.GetPopupWidth(Orientation);
            }

            public void ProcessDrag(Thumb thumb, double deltaX, double deltaY)
            {
                var pos = thumb.PointToScreen(new Point(0, 0));
                // The thumb's screen shift since the drag started plus the event's vector gives
                // the total drag.
                Vector delta = new Vector(pos.X - _BasePosition.X + deltaX, pos.Y - _BasePosition.Y + deltaY);

                double change = IsHorizontal ? delta.X : delta.Y;
                // For right and bottom popups, dragging toward the edge shrinks them. Example:
                // base 200 and X 15 give 215 on the left, but 185 on the right.
                if (Orientation == Dock.Right || Orientation == Dock.Bottom)
                    change = -change;

                // The sum is truncated to an int and clamped so the stored size never goes below
                // 0.
                int size = (int)(_BaseSize + change);
                _Host.SetPopupWidth(Orientation, Math.Max(0, size));
            }
        }


        /// <summary>
        /// Pins the open tab back into the main layout on the same side as its popup; it does
        /// nothing when no popup is active.
        /// </summary>
        private void DockAreaHeaderControl_PinButtonClicked(object sender, EventArgs e)
        {
            if(_ActiveController == null)
                return;
            var dock = _ActiveController.Orientation;
            DockTabGroup targetGroup = null;
            // Walks the chain of splits through AfterDivider. It stops at the first non-split or
            // Kind 0 split and gets or creates a group docked on that side. It also stops at a
            // split whose orientation matches the dock, using its BeforeDivider group or creating
            // one there.
            for (var group = Host.MainContents; group != null; group = group is DockSplit ds ? ds.AfterDivider : null)
                if (!(group is DockSplit split) || split.Kind == 0)
                {
                    targetGroup = group.GetOrCreateTabGroupInDock(dock, true, new DockTabGroup(group.Manager), double.NaN);
                    break;
                }
                else if (split.Orientation == dock)
                {
                    targetGroup = split.BeforeDivider.AsTabGroup<DockTabGroup>();
                    if(targetGroup == null)
                        targetGroup = split.BeforeDivider.GetOrCreateTabGroupInDock(dock, true, new DockTabGroup(split.Manager), double.NaN);
                    break;
                }

            // If the walk ends without a match, targetGroup is still null here.
            Host.GetTabListForDock(dock).DockTab(targetGroup);
        }
    }
}
