/*
 * Coordinates a docking layout: one root element plus separately registered auxiliary windows, all
 * reached through `RootContents` and the `containers` list. Tabs are enumerated across both, so
 * layouts can be saved with `GetLayout`, rebuilt with `ApplyLayout` and `ConstructFromLayout`, or
 * reshuffled with `SetLocationProvider`. Placement requests resolve a target tab group by walking
 * a location path from the auto-hide host. Any of these can reset the whole layout when the root
 * is not an auto-hide host. Drag operations keep a single current `dragSession`, which is replaced
 * on each new drag and cleared only by the session that owns it.
 */
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;
using Dravidor.DockingFramework.Internal;
using Dravidor.GUI.Portable.AttachedProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

class DockManager : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IDockingHost
{
    private DockElement rootContents;
    private readonly ThemeHost theme;
    public readonly ActiveTabTracker layoutState;
    internal readonly ErrorReporter2 host;
    private DockOverlayManager dragSession;
    public readonly bool allowAuxiliary;

    public DockElement RootContents
    {
        get => rootContents;
        private set
        {
            // Setting this raises change notifications for "MainContents" and
            // "MainPresentableContents", the names bindings observe.
            rootContents = value;
            OnPropertyChanged("MainContents");
            OnPropertyChanged("MainPresentableContents");
        }
    }

    public IDockable MainPresentableContents => rootContents;
    public ThemeHost Theme => theme;

    /// <summary>
    /// Returns false when a `Closing` handler cancels, or when a handler sets IsEnabled and any
    /// tab's CanClose refuses; the first refusal stops the check. A null element means every tab of
    /// every registered container is considered.
    /// </summary>
    internal bool ConfirmClose(DockElement element)
    {
        IEnumerable<DockableTab> tabs;
        if (element == null)
            tabs = Containers.SelectMany(x => x.GetTabs());
        else
            tabs = element.GetTabs();

        var effectiveTabs = tabs.ArraySelect(x => x.Object);
        var args = new LayoutChangedEventArgs(element == null, effectiveTabs);
        Closing?.Invoke(this, args);
        if (args.IsCancelled)
            return false;
        if (args.IsEnabled)
        {
            foreach (var t in effectiveTabs)
            {
                if (!t.CanClose())
                    return false;
            }
        }
        return true;
    }

    public int AutoHideDelayMs = 300;
    public readonly DockMruList TabRegistry = new DockMruList();

    private List<DockHost> containers = new List<DockHost>();

    public DockManager(ErrorReporter2 host, ThemeHost theme, bool allowAuxiliary)
    {
        layoutState = new ActiveTabTracker();
        this.theme = theme;
        this.host = host;
        this.allowAuxiliary = allowAuxiliary;
    }

    /// <summary>
    /// Returns the auto-hide host's main contents when they are a tab group, creating one if they
    /// are empty. Otherwise it falls back to the host's GetTabGroup and throws if that gives
    /// nothing. Calling this may reset the whole layout through GetAutoHideHost.
    /// </summary>
    private DockTabGroup GetMainGroup()
    {
        var autoHideHost = GetAutoHideHost();
        var group = autoHideHost.MainContents as DockTabGroup;
        if (autoHideHost.MainContents == null)
            autoHideHost.MainContents = group = new DockTabGroup(this);
        return group ?? autoHideHost.GetTabGroup() ?? throw new Exception("No main tab group");
    }

    private IToolWindow DockInFreeSpace(DockTabGroup initialGroup, DockableDocument document, VisibilityMode mode)
    {
        var newTab = initialGroup.AddTab(document as IDockableTab, mode);
        // Tabs added here are recorded in the MRU list; tabs added through CreateWindow are not.
        TabRegistry.AddToMru(newTab);
        return newTab;
    }

    public void FocusTab(IDockableTab tab, UIElement control)
    {
        // Focusing runs at idle priority, after higher-priority dispatcher work has been
        // processed; failures go to ErrorRaised instead of escaping the dispatcher callback.
        host.Scheduler.Async(new Action(() =>
        {
            try
            {
                // Moves focus to the first focusable element inside the control, and focuses the
                // control itself only when that left keyboard focus outside it.
                control.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                if (!control.IsKeyboardFocusWithin)
                    Keyboard.Focus(control);
            }
            catch (Exception ex)
            {
                ReportError(ex, "failed to focus on tab");
            }
        }), DispatchPriority.Idle);
    }

    public event EventHandler<ErrorEventArgs> ErrorRaised;

    internal void ReportError(Exception ex, string msg)
    {
        ErrorRaised?.Invoke(this, new ErrorEventArgs(ex, msg));
    }

    internal IEnumerable<DockHost> Containers => containers;

    public event Action<KeyRoutingInfo.KeyInfo> KeyPressed;
    public event EventHandler<LayoutChangedEventArgs> Closing;
    public event EventHandler<LayoutChangedEventArgs2> LayoutChanged;

    internal void BeginDrag(Func<DraggableElementSummary> summaryProvider, Rect visibleRectOfDraggedWindow, Point capturedMousePositionOnWindow, bool isToolWindow, MouseEventArgs mouseEventArgs, DragCaptureHandler capture)
    {
        // Only one drag session is live; starting a new drag disposes the previous one.
        dragSession?.Dispose();
        var session = dragSession = new DockOverlayManager(this, capture);
        // With a capture handler, the handler drives hover and drop from mouse events and this
        // method returns at once.
        if (capture != null)
        {
            capture.StartCapture(session, summaryProvider);
            return;
        }

        if (!session.HasOwner)
        {
            var summary = summaryProvider?.Invoke();
            // A drag without an owner hosts the dragged element in a new auxiliary window placed
            // at the dragged window's visible rectangle.
            if (summary.HasValue && summary.Value.Element != null)
                AuxiliaryHostingWindow.RunForHost(new AuxiliaryWindow2(this, visibleRectOfDraggedWindow, isToolWindow) { MainContents = summary.Value.Element }, capturedMousePositionOnWindow, session, summary.Value.OriginalDockPoint, null, mouseEventArgs);
        }
    }

    internal void ScheduleDropTargetUpdate(DockContext context, DockElement newGroup, DockableTab droppedTab, bool isTopLevel)
    {
        // Only queues a rebuild of the current session's overlays at normal priority; the
        // arguments are not consulted.
        host.Scheduler.Async(new Action(UpdateDropTargets), DispatchPriority.Normal);
    }

    internal void RegisterContainer(DockHost container)
    {
        containers.Add(container);
        // Any StateChanged event from a container unregisters it, so a container registered twice
        // keeps one entry after its first event.
        container.StateChanged += (sender, e) => containers.Remove(container);
    }

    internal void ReleaseDragSession(DockOverlayManager session)
    {
        // A session that was already replaced by a newer drag must not clear the newer one.
        if (dragSession == session)
            dragSession = null;
    }

    public DockLayout GetLayout()
    {
        // One name registry is shared by the root and every auxiliary window. RootContents must be
        // set, or BuildLayout is called on null.
        var registry = new LayoutNameRegistry();
        var layout = new DockLayout()
        {
            RootElement = RootContents.BuildLayout(registry)
        };
        foreach (var wnd in containers.OfType<AuxiliaryWindow2>())
        {
            var wndLayout = wnd.BuildLayout(registry) as DockLayout.AuxiliaryWindow;
            // Windows whose BuildLayout does not yield an AuxiliaryWindow layout are left out.
            if (wndLayout != null)
                layout.ExtraWindows.Add(wndLayout);
        }
        return layout;
    }

    public void ResetLayout(bool destroyTabContents)
    {
        // Tab contents are told about the reset only when they are to be destroyed;
        // SetLocationProvider passes false to keep the tabs for reinsertion.
        if (RootContents != null && destroyTabContents)
        {
            foreach (var t in RootContents.GetTabs())
                t.NotifyDockAction(new DockPosition(LoadStage.Linking));
        }
        RootContents = null;
        // The windows are copied to an array first so the loop keeps working if the container list
        // changes while windows are notified.
        var singles = containers.OfType<AuxiliaryWindow2>().ToArray();
        foreach (var w in singles)
            w.NotifyStateChanged(destroyTabContents);
        containers.Clear();
        TabRegistry.ClearMru();
    }

    public void ResetLayout()
    {
        ResetLayout(true);
    }

    /// <summary>
    /// Lazily yields root tabs first, then the tabs of each auxiliary window, taken from a snapshot
    /// of the container list.
    /// </summary>
    internal IEnumerable<DockableTab> EnumerateTabs()
    {
        if (RootContents != null)
        {
            foreach (var o in RootContents.GetTabs())
                yield return o;
        }
        foreach (var w in containers.OfType<AuxiliaryWindow2>().ToArray())
        {
            foreach (var o in w.GetTabs())
                yield return o;
        }
    }

    public void SetLocationProvider(Func<IDockableTab, DockableObjectLocation> getNewLocation)
    {
        // Targets and active flags are captured before ResetLayout(false), because after it
        // EnumerateTabs no longer sees these tabs.
        var newPositions = new List<PendingDock>();
        foreach (var t in EnumerateTabs())
        {
            if (t?.Object != null)
                newPositions.Add(new PendingDock(t, getNewLocation(t.Object)));
        }
        // Sorting by CompareLocationsForApplyingOrder fixes the order in which groups and splits
        // are created below.
        newPositions.Sort((a, b) => DockableObjectLocation.CompareLocationsForApplyingOrder(a.Location, b.Location));
        foreach (var p in newPositions)
        {
            // A null location closes the tab instead of moving it.
            if (p.Location == null)
                p.Tab.Group?.CloseTab(p.Tab);
        }
        ResetLayout(false);
        foreach (var p in newPositions)
        {
            if (p.Location != null)
                DockableAt(p.Location)?.InsertTabs(int.MaxValue, new[] { p.Tab }, p.WasActive ? p.Tab : null);
        }
    }

    public IEnumerable<IDockableTab> GetContents()
    {
        return EnumerateTabs().Select(x => x.Object).WhereNotNull();
    }

    /// <summary>
    /// Invalidates empty tab groups in up to 10 passes, since removing one can change the tree the
    /// next pass walks. The set makes each group invalidated at most once, and a pass with no
    /// removals ends early. Requires RootContents to be non-null.
    /// </summary>
    public void Refresh()
    {
        var seenTabGroups = new HashSet<DockTabGroup>();
        for (int i = 0; i < 10; i++)
        {
            bool hadRemovals = false;
            foreach (var t in RootContents.GetDescendants().OfType<DockTabGroup>().ToArray())
            {
                if (t.Tabs.Length == 0 && seenTabGroups.Add(t))
                {
                    t.Invalidate();
                    hadRemovals = true;
                }
            }
            if (!hadRemovals)
                break;
        }
    }

    /// <summary>
    /// Finds documents outside the main group and calls their group's TryCloseTab with the main
    /// group as the second argument. It returns true when at least one such document existed,
    /// whatever those calls did.
    /// </summary>
    public bool HasLayout()
    {
        var mainGroup = GetMainGroup();
        var existingDocuments = EnumerateTabs().Where(t => t.Object is DockableDocument && t.Group != mainGroup).ToArray();
        if (existingDocuments.Length == 0)
            return false;
        foreach (var d in existingDocuments)
            d.Group.TryCloseTab(d, mainGroup);
        return true;
    }

    private AutoHideHost GetAutoHideHost()
    {
        var autoHideHost = RootContents as AutoHideHost;
        // A root that is not an auto-hide host, including null, triggers a full reset that
        // destroys tab contents before a fresh host is installed.
        if (autoHideHost == null)
        {
            ResetLayout();
            RootContents = autoHideHost = new AutoHideHost(this);
        }
        return autoHideHost;
    }

    public void ApplyLayout(DockLayout layout, ITabFactory restorer, bool respectSavedWindowPositions)
    {
        // The reset clears auxiliary windows and the MRU list before anything is rebuilt.
        ResetLayout();
        RootContents = ConstructFromLayout(layout.RootElement, restorer);

        foreach (var w in layout.ExtraWindows)
        {
            var rect = new Rect(w.State.Left, w.State.Top, w.State.Width, w.State.Height);
            // Each saved window is recreated minimized at its saved rectangle and started without
            // a drag session.
            var window = new AuxiliaryWindow2(this, rect, w.IsToolWindow)
            {
                MainContents = ConstructFromLayout(w.Contents, restorer),
                State = AuxiliaryWindow2.PanelState.Minimized
            };
            AuxiliaryHostingWindow.RunForHost(window, default(Point), null, default(DockLocation), w.State, null);
        }
    }

    /// <summary>
    /// Recursively turns saved layout elements into live ones. Null stays null and an unknown
    /// element type throws. Edge docks are cast with `as`, so a non-tab-group edge reaches
    /// LoadLayout as null.
    /// </summary>
    private DockElement ConstructFromLayout(DockLayout.Element element, ITabFactory restorer)
    {
        if (element == null)
            return null;

        if (element is DockLayout.AutoHideHost autoHideLayout)
        {
            var autoHide = new AutoHideHost(this)
            {
                TopSize = autoHideLayout.TopSize,
                LeftSize = autoHideLayout.LeftSize,
                RightSize = autoHideLayout.RightSize,
                BottomSize = autoHideLayout.BottomSize,
                SavedState = autoHideLayout.WindowState
            };
            autoHide.TopGroup.LoadLayout(autoHideLayout.TopDock as DockLayout.TabGroup, restorer);
            autoHide.LeftGroup.LoadLayout(autoHideLayout.LeftDock as DockLayout.TabGroup, restorer);
            autoHide.RightGroup.LoadLayout(autoHideLayout.RightDock as DockLayout.TabGroup, restorer);
            autoHide.BottomGroup.LoadLayout(autoHideLayout.BottomDock as DockLayout.TabGroup, restorer);
            autoHide.MainContents = ConstructFromLayout(autoHideLayout.MainContents, restorer);
            return autoHide;
        }

        if (element is DockLayout.Split splitLayout)
        {
            return new DockSplit(this, splitLayout.Orientation, splitLayout.Mode, splitLayout.Size)
            {
                FirstChild = ConstructFromLayout(splitLayout.FirstContents, restorer),
                SecondChild = ConstructFromLayout(splitLayout.SecondContents, restorer)
            };
        }

        if (element is DockLayout.TabGroup tabGroupLayout)
        {
            var group = new DockTabGroup(this);
            group.LoadLayout(tabGroupLayout, restorer);
            return group;
        }

        throw new Exception("Unsupported dockable element type: " + element?.GetType());
    }

    internal void HandleKeyDown(KeyEventArgs args)
    {
        var key = KeyEventConverter.ToKeyInfo(args);
        KeyPressed?.Invoke(key);
        // A KeyPressed handler that marks the key handled stops the WPF key event from routing
        // further.
        if (key.Handled)
            args.Handled = true;
    }

    /// <summary>
    /// Only main-window locations follow their path, without creating splits. Any other root, or a
    /// path that yields no group, gets a new tab group split onto the right of the auto-hide host
    /// with a NaN size.
    /// </summary>
    private DockTabGroup DockableAt(DockableObjectLocation location)
    {
        if (location.Root is DockableObjectLocation.MainWindow)
        {
            var group = FollowLocationPath(location.Path, GetAutoHideHost(), false);
            if (group != null)
                return group;
        }
        return GetAutoHideHost().Split2(Dock.Right, true, new DockTabGroup(this), double.NaN);
    }

    /// <summary>
    /// Walks split steps from startElement and returns it if it is a tab group, otherwise its first
    /// descendant tab group, or null. Null steps count as none.
    /// </summary>
    private DockTabGroup FollowLocationPath(DockableObjectLocation.SplitStep[] steps, DockElement startElement, bool addSplitsIfNeeded)
    {
        foreach (var s in steps ?? Array.Empty<DockableObjectLocation.SplitStep>())
        {
            if (s is DockableObjectLocation.DockSplit split)
            {
                // An auto-hide step on an auto-hide host jumps to the edge group for that
                // orientation and ends the whole walk. On any other element it is handled as an
                // ordinary split.
                if (split.AutoHide)
                {
                    var autoHide = startElement as AutoHideHost;
                    if (autoHide != null)
                    {
                        var tabGroup = autoHide.GetGroup(split.Orientation);
                        if (tabGroup == null)
                            break;
                        startElement = tabGroup;
                        break;
                    }
                }
                // An existing dock target is reused; otherwise a new tab group is split in, with
                // the second Split2 argument set to the opposite of addSplitsIfNeeded.
                var existingSplit = startElement.FindDockTarget(split.Orientation, addSplitsIfNeeded);
                if (existingSplit != null)
                    startElement = existingSplit;
                else
                {
                    startElement = startElement.Split2(split.Orientation, !addSplitsIfNeeded, new DockTabGroup(this), split.ProportionOrSize);
                }
            }
            else if (s is DockableObjectLocation.Document)
            {
                // A document step always ends at the main group, ignoring any remaining steps.
                startElement = GetMainGroup();
                break;
            }
            else
                throw new Exception($"Unsupported docked path component: {s}");
        }
        return startElement as DockTabGroup ?? startElement.GetDescendants().OfType<DockTabGroup>().FirstOrDefault();
    }

    public IToolWindow CreateWindow(IDockableTab tabObject, DockableObjectLocation location, VisibilityMode mode)
    {
        var mainGroup = DockableAt(location);
        return mainGroup.AddTab(tabObject, mode);
    }

    /// <summary>
    /// A window that is docked already is only shown; otherwise it is docked at the location, or at
    /// its own default location when none is given.
    /// </summary>
    public void ShowWindow(ToolWindowPanel window, DockableObjectLocation location, VisibilityMode mode)
    {
        if (window.Spot != null)
            window.Spot.TryShow(mode);
        else
            CreateWindow(window, location ?? window.Location, mode);
    }

    /// <summary>
    /// Ends restoring a layout: the groups that stayed empty are dropped and the listeners are told
    /// that the layout changed.
    /// </summary>
    public void CompleteLayout()
    {
        // Refresh walks RootContents, so it is skipped when there is no layout.
        if (RootContents != null)
            Refresh();
        RaiseLayoutChanged();
    }

    public IToolWindow AddWindow(DockableDocument document, VisibilityMode mode, DockableObjectLocation location = null)
    {
        var mainGroup = GetMainGroup();
        var path = location?.Path;
        // With a non-empty path, the walk starts at the outermost ancestor reached through parent
        // splits whose Mode is the default value. A path that yields no group falls back to the
        // main group.
        if (path != null && path.Length != 0)
        {
            DockElement workingElement = mainGroup;
            while (workingElement.DockPoint.Parent is DockSplit split && split.Mode == default)
                workingElement = split;
            mainGroup = FollowLocationPath(location?.Path, workingElement, true) ?? mainGroup;
        }
        return DockInFreeSpace(mainGroup, document, mode);
    }

    public void RaiseLayoutChanged() => LayoutChanged?.Invoke(this, new LayoutChangedEventArgs2());

    public System.Windows.Window OwnerWindow { get; private set; }
    public object Tag { get; set; }

    internal void SetOwnerWindow(System.Windows.Window window)
    {
        OwnerWindow = window;
    }

    internal void RegisterHostWindow(System.Windows.Window window)
    {
        // A window becomes owned by OwnerWindow only after SetOwnerWindow has run, and a window is
        // never made its own owner.
        if (OwnerWindow != null && window != OwnerWindow)
            window.Owner = OwnerWindow;
    }

    private void UpdateDropTargets()
    {
        try
        {
            // This runs from the dispatcher, so build failures are reported through ErrorRaised
            // instead of being thrown.
            dragSession?.BuildOverlays();
        }
        catch (Exception ex)
        {
            ReportError(ex, "failed to update dock target list");
        }
    }

    private struct PendingDock
    {
        public DockableTab Tab;
        public DockableObjectLocation Location;
        public bool WasActive;
        public PendingDock(DockableTab tab, DockableObjectLocation location)
        {
            Tab = tab;
            Location = location;
            // WasActive is taken at construction, before the layout is reset and group membership
            // is lost.
            WasActive = tab.Group?.ActiveTab == tab;
        }
        public override string ToString() => $"{Tab}: {Location}";
    }
}
