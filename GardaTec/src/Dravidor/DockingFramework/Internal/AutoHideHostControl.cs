/*
 * Shows the auto-hide tab strips on four sides and a popup that displays a collapsed tab's content
 * next to its strip. Assigning Host detaches handlers from the previous host and attaches them to
 * the new one: its AutoHideChanged event and the ActiveObjectChanged event of each side group.
 * ShowPopup builds a PopupController for the tab and side, and the Thumb drag handlers route
 * resizing through it. UpdatePopupPlacement then sizes and anchors the popup from the host's
 * stored size and the strip's actual size; it runs again on window moves, render-size changes and
 * every drag step. The pin button moves all tabs of the active side into a docked group of the
 * main layout.
 */
using Dravidor.Core.Tools;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dravidor.DockingFramework.Internal
{
    internal partial class AutoHideHostControl
    {
        /// <summary>
        /// Exposes the active popup controller and the current host to bindings with change
        /// notification; Host can only be changed through OnHostChanged.
        /// </summary>
        public class AuxiliaryModel : NotifyPropertyChangedImpl
        {
            IDockGripHost _PopupController;
            public IDockGripHost PopupController
            {
                get => _PopupController;
                set
                {
                    _PopupController = value;
                    OnPropertyChanged(nameof(PopupController));
                }
            }

            AutoHideHost _Host;
            public AutoHideHost Host
            {
                get => _Host; private set
                {
                    _Host = value;
                    OnPropertyChanged(nameof(Host));
                }
            }


            internal void OnHostChanged(AutoHideHost host)
            {
                Host = host;
            }
        }

        /// <summary>
        /// Holds the state of one open popup: the tab and side are fixed at construction, and
        /// ResizeStarted records the baseline that ProcessDrag measures against, so ResizeStarted
        /// must run first or the baseline stays at zero.
        /// </summary>
        class PopupController : IDockGripHost
        {
            public DockableTab Tab { get; }
            public Dock Orientation { get; }
            public int ResizeGripSize => 4;

            AutoHideHost _Host;

            /// <summary>
            /// True for the left and right sides, where resizing changes the popup's width along X;
            /// top and bottom sides resize height along Y.
            /// </summary>
            public bool IsHorizontal => Orientation == Dock.Left || Orientation == Dock.Right;



            public PopupController(AutoHideChangedEventArgs evt, AutoHideHost host)
            {
                Tab = evt.Tab;
                // DockSide.Value throws on null, but ShowPopup only constructs a controller after
                // checking that DockSide is set.
                Orientation = evt.DockSide.Value;
                _Host = host;
            }

            Point _BasePosition;
            double _BaseSize;
            /// <summary>
            /// Captures the thumb's screen position and the host's stored size for this side at the
            /// start of a drag.
            /// </summary>
            public void ResizeStarted(Thumb source)
            {
                _BasePosition = source.PointToScreen(new Point(0, 0));
                _BaseSize = _Host.GetSize(Orientation);
            }
            /// <summary>
            /// The thumb moves with the popup edge, so the shift of its screen position since
            /// ResizeStarted is the edge movement in device pixels, divided by the device scale to
            /// get device-independent units, then the event's own offset is added. Example: on the
            /// left side at 150% scaling, the thumb has moved 30 device pixels and dx is 4, so 30 /
            /// 1.5 + 4 = 24, and a base size of 200 becomes 224.
            /// </summary>
            public void ProcessDrag(Thumb source, double dx, double dy)
            {
                var newPos = source.PointToScreen(new Point(0, 0));

                var delta = new Vector(newPos.X - _BasePosition.X, newPos.Y - _BasePosition.Y);
                double realDelta = IsHorizontal ? delta.X : delta.Y;

                var source_src = PresentationSource.FromVisual(source);
                if (source_src?.CompositionTarget != null)
                {
                    var m = source_src.CompositionTarget.TransformToDevice;
                    var scaling = IsHorizontal ? m.M11 : m.M22;
                    // Skips the division when the transform reports no positive scale, keeping the
                    // raw pixel delta.
                    if (scaling > 0)
                        realDelta /= scaling;
                }

                realDelta += IsHorizontal ? dx : dy;

                // On the right and bottom sides the popup grows toward negative coordinates, so
                // the delta is negated to make dragging away from the strip enlarge it.
                if (Orientation == Dock.Right || Orientation == Dock.Bottom)
                    realDelta = -realDelta;

                // The new size is truncated to an int and clamped at zero, so it is never
                // negative.
                var size = (int)(_BaseSize + realDelta);

                _Host.SetSize(Orientation, Math.Max(0, size));
            }
        }

        static readonly DependencyPropertyBuilder<AutoHideHost> HostProperty;
        /// <summary>
        /// Kept so the LocationChanged handler can be removed from the old window when the control
        /// is moved to another one.
        /// </summary>
        Window _Window;
        /// <summary>
        /// Null while the popup is closed; the resize and pin handlers do nothing in that case.
        /// </summary>
        PopupController _ActiveController;

        static AutoHideHostControl()
        {
            HostProperty = DependencyPropertyBuilder<AutoHideHost>.Register<AutoHideHostControl>("Host", null, PropertyFlags.None);
        }

        public AutoHideHostControl()
        {
            Model = new AuxiliaryModel();
            InitializeComponent();
        }

        /// <summary>
        /// Rebinds LocationChanged to whatever window now contains the control, so the popup keeps
        /// its place when that window moves.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            if (_Window != null)
                _Window.LocationChanged -= Window_LocationChanged;

            _Window = Window.GetWindow(this);
            if (_Window != null)
                _Window.LocationChanged += Window_LocationChanged;
        }

        void Window_LocationChanged(object sender, EventArgs e)
        {
            UpdatePopupPlacement();
        }

        public AutoHideHost Host { get => HostProperty.GetValue(this); set => HostProperty.SetValue(this, value); }
		public AuxiliaryModel Model { get; }


        /// <summary>
        /// On a Host change the old host loses every subscription and its Settings, and the new
        /// host gains them. Any SavedState is taken with Interlocked.Exchange, so it is applied at
        /// most once. That happens only if the control is already inside a window; otherwise the
        /// state is left on the host.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (HostProperty.Matches(e.Property))
            {
                Model.OnHostChanged(e.NewValue as AutoHideHost);

                if (e.OldValue is AutoHideHost old)
                {
                    old.AutoHideChanged -= ShowPopup;
                    old.Settings = null;
                    old.LeftGroup.ActiveObjectChanged -= TabGroup_FocusOnTabContents;
                    old.RightGroup.ActiveObjectChanged -= TabGroup_FocusOnTabContents;
                    old.TopGroup.ActiveObjectChanged -= TabGroup_FocusOnTabContents;
                    old.BottomGroup.ActiveObjectChanged -= TabGroup_FocusOnTabContents;
                }
                if (e.NewValue is AutoHideHost @new)
                {
                    @new.AutoHideChanged += ShowPopup;
                    @new.Settings = new ContainerWindowInfo(this, topLevelGrid);
                    var window = Window.GetWindow(this);
                    if (window != null)
                        Interlocked.Exchange(ref @new.SavedState, null)?.ApplyToWindow(window, true);
                    @new.LeftGroup.ActiveObjectChanged += TabGroup_FocusOnTabContents;
                    @new.RightGroup.ActiveObjectChanged += TabGroup_FocusOnTabContents;
                    @new.TopGroup.ActiveObjectChanged += TabGroup_FocusOnTabContents;
                    @new.BottomGroup.ActiveObjectChanged += TabGroup_FocusOnTabContents;
                }
            }
        }

        /// <summary>
        /// Moves focus to the newly active tab's content in tabContentPresenter; nothing happens
        /// when Host or its Controller is null.
        /// </summary>
        void TabGroup_FocusOnTabContents(object sender, DockableObjectEventArgs ev)
        {
            Host?.Controller?.FocusTab(ev.DockableObject, tabContentPresenter);
        }

        void ShowPopup(object sender, AutoHideChangedEventArgs ev)
        {
            var host = Host;
            if (host == null)
                return;
            // A Float action arriving while the popup is closed is ignored, leaving the popup
            // closed and the controller unchanged.
            if (!autoHideContentPopup.IsOpen && ev.Source == WindowAction.Float)
                return;

            if (ev.DockSide != null)
            {
                if (ev.Tab?.Object != null)
                {
                    // The setter always raises a notification, so clearing first makes bindings
                    // see null between the previous controller and the new one.
                    Model.PopupController = null;
                    Model.PopupController = _ActiveController = new PopupController(ev, host);
                    UpdatePopupPlacement();
                    autoHideContentPopup.IsOpen = true;
                    return;
                }
            }
            // Reached when the event has no side or no tab object: the popup closes and the
            // controller is dropped.
            autoHideContentPopup.IsOpen = false;

            Model.PopupController = _ActiveController = null;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdatePopupPlacement();
        }

        public DockTabListControl TryGetTabList(Dock orientation)
        {
            switch (orientation)
            {
                case Dock.Left: return pnlLeft;
                case Dock.Right: return pnlRight;
                case Dock.Top: return pnlTop;
                case Dock.Bottom: return pnlBottom;
            }
            return null;
        }

        /// <summary>
        /// Side strips take their width from the host's stored size and their height from the
        /// strip; top and bottom strips do the reverse. Example: on the left with a stored size of
        /// 250 and a 600-high strip, the popup becomes 250 by 600.
        /// </summary>
        void UpdatePopupPlacement()
        {
            var host = Host;
            PopupController controller = _ActiveController;
            if (controller == null)
                return;
            var orientation = controller.Orientation;

            var slot = TryGetTabList(orientation);

            if (host == null || slot == null)
                return;

            var width = slot.ActualWidth;
            var height = slot.ActualHeight;

            if (orientation == Dock.Left || orientation == Dock.Right)
            {
                autoHideContentPopup.Width = host.GetSize(orientation);
                autoHideContentPopup.Height = height;
            }
            else
            {
                autoHideContentPopup.Width = width;
                autoHideContentPopup.Height = host.GetSize(orientation);
            }

            DoSetPopupLocation(slot, orientation, width, height);
        }

        /// <summary>
        /// Anchors the popup to the strip and opens it on the side facing inward, so a left strip
        /// shows its popup to its right.
        /// </summary>
        void DoSetPopupLocation(DockTabListControl target, Dock orientation, double width, double height)
        {
            autoHideContentPopup.PlacementTarget = target;
            switch (orientation)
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

        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (sender is Thumb thumb)
                _ActiveController?.ResizeStarted(thumb);
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var controller = _ActiveController;
            if (controller == null)
                return;

            if (sender is Thumb thumb)
            {
                controller.ProcessDrag(thumb, e.HorizontalChange, e.VerticalChange);
                // Reapplies size and placement after each drag step, because ProcessDrag has just
                // changed the host's stored size.
                UpdatePopupPlacement();
            }
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Walks the main layout from MainContents: splits docked on other sides are skipped
        /// through OtherChild. At a split docked on this side, the first DockTabGroup inside its
        /// ModeChild is reused, or a new one is split off. Any other node gets a new group split
        /// off on this side. All tabs from this side's auto-hide group are then moved into that
        /// group.
        /// </summary>
        private void DockAreaHeaderControl_PinButtonClicked(object sender, EventArgs e)
        {
            if (_ActiveController == null)
                return;
            var orientation = _ActiveController.Orientation;
            DockTabGroup group = null;
            for (var c = Host.MainContents; c != null; )
            {
                if (c is DockSplit spt && spt.Mode != DockSplitMode.DockNone)
                {
                    if (spt.DockSide == orientation)
                    {
                        group = spt.ModeChild.FindElement<DockTabGroup>();
                        if (group != null)
                            break;
                        group = spt.ModeChild.Split2<DockTabGroup>(orientation, true, new DockTabGroup(spt.Controller), double.NaN);
                        break;
                    }
                    else
                        c = spt.OtherChild;
                }
                else
                {
                    group = c.Split2<DockTabGroup>(orientation, true, new DockTabGroup(c.Controller), double.NaN);
                    break;
                }
            }
            Host.GetGroup(orientation).MoveAllTabsTo(group);
        }


    }

}
