/*
 * View model behind the graph tool window: it follows one graph preset by name, wraps that
 * preset's document in a GridView, and exposes preferences, menus and commands to the view. Debug
 * start, sheet loads, creation, deletion and reloads all end in SetSelectedGraph, which moves the
 * observer and ItemsChanged subscriptions to the new preset and replaces the GridView, disposing
 * the old one. A reload asked for while the window is hidden is only recorded in _ReloadPending
 * and runs when ApplyVisibility shows the window or AddItem forces it. RecentTimeScopeManager
 * turns the stored trailing window size into the document's requested range and builds the zoom
 * menu.
 */
using Dravidor.Core.BinaryFiles;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
    /// <summary>
    /// Interaction logic for GraphToolWindow.xaml
    /// </summary>
    public partial class GraphToolWindow
    {
        public partial class ModelImpl : ToolWindowModelBase, IInstanceIdentity, IToolWindow2, IFocusAware, IDisposable, ISheetObserver
        {

            public RecordManager RecordManager { get; }

            /// <summary>
            /// Setting this from a binding passes userSelected true; selections made inside the
            /// model pass false.
            /// </summary>
            public RecordManager.GraphPreset SelectedPreset
            {
                get => _SelectedPreset;
                set => SetSelectedGraph(value, true);
            }

            /// <summary>
            /// Read through to GraphOverlays each time; the array is not cached here.
            /// </summary>
            public GraphDataHints.RangeFunctionCollection.RangeFunctionEntry[] RangeFunctions => GraphOverlays.RangeFunctions.Functions;

            public string TopTip
            {
                get => _TopTip;
                // Private setter; HideTopBar is the one place shown that clears it.
                private set
                {
                    _TopTip = value;
                    OnPropertyChanged(nameof(TopTip));
                }
            }

            /// <summary>
            /// Both properties read straight from the live watch store, so they are re-raised here
            /// to refresh bound controls when the store changes from anywhere.
            /// </summary>
            private void _LiveWatchPreferences_ValueChanged(PreferenceHolder<LiveWatchPreferences> sender, PreferenceChangedArgs<LiveWatchPreferences> e)
            {
                OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
                OnPropertyChanged(nameof(SuspendDuringBreakpoints));
            }

            /// <summary>
            /// Besides refreshing the period text, any graph preference change makes the range
            /// functions reload their enabled state.
            /// </summary>
            private void _Preferences_ValueChanged(PreferenceHolder<DebuggerGraphPreferences> sender,
                PreferenceChangedArgs<DebuggerGraphPreferences> e)
            {
                OnPropertyChanged(nameof(GraphUpdatePeriodText));
                GraphOverlays.RangeFunctions.LoadEnabledState();
            }

            private void _Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
            {
                // On debug start the preset is reloaded by name (deferred when the window is
                // hidden) and IsStarting is raised for the view.
                if (e is DebugLifecycleEventArgs.DebugStartedEvent)
                {
                    DoLoadPreset(false);
                    IsStarting = true;
                }
                if (e is DebugLifecycleEventArgs.DebugStopped)
                {
                    IsStarting = false;
                    //Remove all nodes that were created without a valid expression
                    foreach (var node in _SelectedPreset?.GetNodes()?.ToArray() ?? new RecordManager.WatchItem[0])
                    {
                        // Rows added with a default request, such as those from the legend's
                        // AddNew button, have an empty expression and are dropped once debugging
                        // stops.
                        if (string.IsNullOrEmpty(node.GetRequest().Expression.Expression)) node.Remove();
                    }
                }
            }

            public bool IsStarting
            {
                get { return _IsStarting; }
                private set
                {
                    _IsStarting = value;
                    OnPropertyChanged(nameof(IsStarting));
                }
            }

            void OnSheetsLoaded(object sender, EventArgs e)
            {
                // A change notification from RecordManager reloads the preset by name, which goes
                // through the same hidden-window deferral as the debug start.
                DoLoadPreset(false);
            }

            void SetSelectedGraph(RecordManager.GraphPreset value, bool userSelected)
            {
                // The observer is detached only when visible, because ApplyVisibility attaches it
                // only in that state.
                if (_IsVisible)
                    _SelectedPreset?.SetObserver(null);
                if (_SelectedPreset != null)
                    _SelectedPreset.ItemsChanged -= OnPresetItemsChanged;
                _SelectedPreset = value;
                if (_SelectedPreset != null)
                    _SelectedPreset.ItemsChanged += OnPresetItemsChanged;
                OnPropertyChanged(nameof(LegendItems));
                // The name is kept when value is null, so after the last preset is deleted Name,
                // InstanceID and later DoLoadPreset calls still use the old name.
                if (value != null)
                    _SelectedPresetName = value.GetName();
                if (_IsVisible)
                    _SelectedPreset?.SetObserver(this);
                OnPropertyChanged(nameof(SelectedPreset));
                TitleChanged?.Invoke(this, EventArgs.Empty);
                UpdateInstanceID();
                var doc = value?.Document;
                // Each selection wraps the preset's document in a new GridView; without a document
                // the view becomes null and the graph collapses. The previous view stops following
                // its sheet.
                var old = _Document;
                // The new view is assigned before the old one is disposed, so the Document setter
                // has already unhooked its Changed handler and RecentTimeScopes has moved to the
                // new view.
                if (doc != null)
                    Document = new GridView(doc, null);
                else
                    Document = null;
                old?.Dispose();
            }

            /// <summary>
            /// True with no view or an empty requested range; raised again whenever the view
            /// reports a ChangedEventArgs.
            /// </summary>
            public bool IsZoomedOut => Document == null || Document.RequestedRange.IsEmpty();

            void ApplyVisibility(bool visible)
            {
                // Visibility is stored first because DoLoadPreset checks _IsVisible; showing the
                // window attaches the observer and runs any reload that was deferred while hidden.
                _IsVisible = visible;
                _SelectedPreset?.SetObserver(visible ? this : null);
                if (visible && _ReloadPending) DoLoadPreset();
            }

            public GridView Document
            {
                get => _Document;
                private set
                {
                    // The Changed handler moves with the view so that only the current view drives
                    // IsZoomedOut.
                    if (_Document != null)
                        _Document.Changed -= _Document_VisualStateChanged;
                    _Document = value;
                    OnPropertyChanged(nameof(Document));
                    if (_Document != null)
                        _Document.Changed += _Document_VisualStateChanged;
                    // RecentTimeScopes follows the new view, and the freeze state is applied to
                    // the new view's bands straight away.
                    RecentTimeScopes.SetDocument(value);
                    ApplyFeezeYScale();
                }
            }

            private void _Document_VisualStateChanged(object sender, GraphEventArgs e)
            {
                // Only ChangedEventArgs are relevant; other graph events do not alter IsZoomedOut.
                if (e is GraphEventArgs.ChangedEventArgs)
                    OnPropertyChanged(nameof(IsZoomedOut));
            }

            public bool FreezeYScale
            {
                get => _FreezeYScale;
                set
                {
                    _FreezeYScale = value;
                    OnPropertyChanged(nameof(FreezeYScale));
                    ApplyFeezeYScale();
                }
            }

            /// <summary>
            /// Freezing pins each auto-scaled band to what it shows: a band with no requested range
            /// and an effective range of 0..100 gets 0..100 as its requested range, so new samples
            /// no longer rescale it. Unfreezing puts a NaN/NaN range back on bands that have one.
            /// Bands whose effective range is empty or of zero length are left alone in both cases.
            /// </summary>
            void ApplyFeezeYScale()
            {
                if (_Document == null)
                    return;
                if (_FreezeYScale)
                {
                    foreach (var item in _Document?.Bands ?? new GridView.Band[0])
                    {
                        if (item.RequestedRange.IsEmpty())
                        {
                            if (!item.EffectiveRange.IsEmpty() && item.EffectiveRange.Length > 0)
                                item.RequestedRange = item.EffectiveRange;
                        }
                    }
                }
                else
                {
                    foreach (var item in _Document?.Bands ?? new GridView.Band[0])
                    {
                        if (!item.RequestedRange.IsEmpty())
                        {
                            if (!item.EffectiveRange.IsEmpty() && item.EffectiveRange.Length > 0)
                                item.RequestedRange = new ValueRange(double.NaN, double.NaN);
                        }
                    }
                }
            }


            private void DoLoadPreset(bool force = false)
            {
                // While hidden, and not forced, only the pending flag is set;
                // ApplyVisibility(true) or AddItem runs the reload later.
                if (!_IsVisible && !force)
                {
                    _ReloadPending = true;
                    return;
                }
                _ReloadPending = false;
                // Freeze is cleared before the reselect so the new view starts auto-scaled.
                FreezeYScale = false;
                if (_SelectedPresetName != null)
                {
                    // The preset is fetched again from RecordManager by the remembered name, so
                    // the window follows the object the manager now holds under that name.
                    var sheet = RecordManager.GetOrCreateItem(_SelectedPresetName);
                    SetSelectedGraph(sheet, false);
                }
            }

            public override void Dispose()
            {
                // Every subscription made elsewhere is undone, and the preset observer is
                // detached, before the base disposal.
                RecordManager.RemoveChangeNotificationHandler(OnSheetsLoaded);
                _Debugger.DebugLifecycleEvent -= _Debugger_DebugLifecycleEvent;
                RecordManager.PresetsChanged -= OnPresetsChanged;
                RecentTimeScopes.Dispose();
                _SelectedPreset?.SetObserver(null);
                _Preferences.ValueChanged -= _Preferences_ValueChanged;
                _LiveWatchPreferences.ValueChanged -= _LiveWatchPreferences_ValueChanged;
                base.Dispose();
            }

            /// <summary>
            /// For example "Default" or no name gives "Graph", while "Speed" gives "Graph - Speed".
            /// </summary>
            public string Name => _SelectedPresetName == "Default" || _SelectedPresetName == null ? "Graph" : "Graph - " + _SelectedPresetName;

            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            public object Icon => PortableDebugToolWindowType.Graphs;
            public object Control => _Control;

            public event TypedEventHandler<IToolWindow2, ToolWindowEventArgs> InstanceIDChanged;
            public string[] SuggestedLiveWatchPeriods { get; }
            public string[] SuggestedGraphPeriods { get; }

            /// <summary>
            /// Text form of the live watch interval for the sampling menu and text box; the getter
            /// reads the stored integer.
            /// </summary>
            public string LiveWatchUpdatePeriodText
            {
                get => _LiveWatchPreferences.Value.UpdateInterval.ToString();
                set
                {
                    // Only text that parses as an int is stored and announced; for "abc" the store
                    // is untouched, yet PropertyChanged still fires so the bound control shows the
                    // stored value again.
                    if (int.TryParse(value, out var period))
                    {
                        _LiveWatchPreferences.MarkUnsaved().UpdateInterval = period;
                        _LiveWatchPreferences.NotifyValueChanged();
                    }
                    OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
                }
            }

            public bool SuspendDuringBreakpoints
            {
                get => _LiveWatchPreferences.Value.SuspendDuringBreakpoints;
                set
                {
                    _LiveWatchPreferences.MarkUnsaved().SuspendDuringBreakpoints = value;
                    _LiveWatchPreferences.NotifyValueChanged();
                    OnPropertyChanged(nameof(SuspendDuringBreakpoints));
                }
            }

            /// <summary>
            /// Same pattern as LiveWatchUpdatePeriodText, applied to the graph preference store's
            /// GraphUpdateInterval.
            /// </summary>
            public string GraphUpdatePeriodText
            {
                get => _Preferences.Value.GraphUpdateInterval.ToString();
                set
                {
                    if (int.TryParse(value, out var period))
                    {
                        _Preferences.MarkUnsaved().GraphUpdateInterval = period;
                        _Preferences.NotifyValueChanged();
                    }
                    OnPropertyChanged(nameof(GraphUpdatePeriodText));
                }
            }

            public DateTime LastActivationTime { get; private set; }

            /// <summary>
            /// The "Default" preset has a null ID; any other preset gets "graph:" plus its name,
            /// the same rule OpenSheetExternally uses for its window request.
            /// </summary>
            public string InstanceID => _SelectedPresetName == "Default" ? null : "graph:" + _SelectedPresetName;

            public void OnFocusStateChanged(FocusState state)
            {
                // Every focus state other than IsDeactivated counts as an activation and stamps
                // the time.
                if (state != FocusState.IsDeactivated)
                    LastActivationTime = DateTime.Now;
            }

            void UpdateInstanceID() => InstanceIDChanged?.Invoke(this, new ToolWindowEventArgs(InstanceID));

            /// <summary>
            /// Picks the first free name: with "New Graph" and "New Graph 2" already present the
            /// loop yields "New Graph 3"; the first numbered candidate is 2.
            /// </summary>
            internal void CreateNewPreset()
            {
                string name = "New Graph";
                int count = 2;
                while (RecordManager.GetItems().Any(e => e.GetName() == name))
                    name = $"New Graph {count++}";
                var sheet = RecordManager.CreateNew(name);
                SetSelectedGraph(sheet, false);
            }

            internal void RenamePreset()
            {
                // A null return from the input dialog leaves the preset unchanged.
                var sheet = SelectedPreset;
                if (sheet != null)
                {
                    var newName = _GUIService.InputBox.ShowInputDialog("Rename preset", "Enter the new preset name:", sheet.GetName());
                    if (newName != null)
                    {
                        sheet.Rename(newName);
                        // The preset object stays the same, so there is no SetSelectedGraph; the
                        // stored name is updated so that Name, InstanceID and the window title
                        // follow.
                        _SelectedPresetName = newName;
                        TitleChanged?.Invoke(this, EventArgs.Empty);
                        UpdateInstanceID();
                        OnPropertyChanged(nameof(SelectedPreset));
                    }
                }
            }

            public void OpenSheetExternally(RecordManager.GraphPreset sheet)
            {
                var instanceId = sheet.GetName() == "Default" ? null : "graph:" + sheet.GetName();
                // Nothing happens when no handler for another window is set.
                _RequestAnotherWindow?.Invoke(instanceId);
            }

            public void DeleteSheet(RecordManager.GraphPreset sheet)
            {
                // The preset is removed only after the user answers yes.
                if (!_GUIService.CommonMessageBox.Show($"Do you want to delete the '{sheet.GetName()}' graph preset?", CommonMessageBoxImageType.Question))
                    return;

                RecordManager.Remove(sheet);
                // Selection falls to the first remaining preset; with none left the selection and
                // the view become null.
                SetSelectedGraph(RecordManager.GetItems().FirstOrDefault(e => e != sheet), false);
            }

            public void AddItem(WatchExpressionRequest request, string preferredColor)
            {
                // A forced reload first, so a row added while the window is hidden goes into the
                // preset that matches the remembered name.
                if (_ReloadPending)
                    DoLoadPreset(true);
                var preset = _SelectedPreset ?? throw new Exception("Please select a graph first");
                preset.AddRequest(request, preferredColor);
            }

            /// <summary>
            /// No preset gives false; an empty preset or a null grapherID gives true; otherwise at
            /// least one row must already use the same grapherID.
            /// </summary>
            public bool IsCompatibleWithGrapher(string grapherID)
            {
                var preset = _SelectedPreset;
                if (preset == null)
                    return false;
                if (!preset.ContainsItems())
                    return true;
                if (grapherID == null)
                    return true;
                return preset.GetNodes().Any(e => e.GetRequest().GrapherID == grapherID);
            }

            public RecentTimeScopeManager RecentTimeScopes { get; }

            class ExpressionCompletionProvider : ICompletionProvider
            {
                readonly ModelImpl _Model;

                public ExpressionCompletionProvider(ModelImpl model) => _Model = model;

                public CompletionSession TryStartCompletionSession(CompletionContext window, string changedLine, ref int caretOffset, char typedCharacter)
                {
                    // Completion is delegated to ExpressionResolver with the autocomplete
                    // preference, the model's debugger and its live-mode flag; the caret offset is
                    // passed through by reference.
                    return ExpressionResolver.TryResolve(_Model.ExpressionPreferences.Value.AutoCompleteWatchExpressions, _Model._Debugger, _Model._UseLiveModeForCompletions, window, changedLine, ref caretOffset, typedCharacter);
                }
            }

            public partial class RecentTimeScopeManager : NotifyPropertyChangedImpl, IDisposable
            {
                /// <summary>
                /// Subscribes to the graph preferences at construction; Dispose removes the
                /// subscription and drops the document.
                /// </summary>
                public RecentTimeScopeManager(ErrorReporter2 gui, PreferenceStore<DebuggerGraphPreferences> preferences)
                {
                    _GUIService = gui;
                    _Preferences = preferences;
                    _Preferences.ValueChanged += Preferences_ValueChanged;
                }

                public void Dispose()
                {
                    _Preferences.ValueChanged -= Preferences_ValueChanged;
                    SetDocument(null);
                }

                public string ScopeHint
                {
                    get
                    {
                        // NaN min means all data is shown; a finite min with NaN max is a trailing
                        // window, so a minimum worth 30 seconds gives "30 seconds"; any other
                        // range, such as a zoom to selection, gives no hint.
                        var doc = _Document;
                        if (doc == null)
                            return null;
                        if (double.IsNaN(doc.RequestedRange.GetMin()))
                            return "all data";
                        if (double.IsNaN(doc.RequestedRange.GetMax()))
                        {
                            var duration = TimeConverter.Seconds.TryConvert(doc.RequestedRange.GetMin()) ?? TimeSpan.Zero;
                            return $"{duration.TotalSeconds:f0} seconds";
                        }
                        return null;
                    }
                }

                private void Preferences_ValueChanged(PreferenceHolder<DebuggerGraphPreferences> sender, PreferenceChangedArgs<DebuggerGraphPreferences> e)
                {
                    // With no view the new window size is not applied here; it is picked up only
                    // at the next preference change after a view is set.
                    if (_Document == null)
                        return;
                    // Every change notification reapplies the trailing window: a size of 0 or less
                    // gives NaN/NaN (all data), while 30 gives a range from 30 seconds in the
                    // document's units up to an open NaN end.
                    double size = e.NewValue.TrailingWindowSize;
                    if (size <= 0)
                        _Document.RequestedRange = new ValueRange(double.NaN, double.NaN);
                    else
                        _Document.RequestedRange = new ValueRange(TimeConverter.Seconds.FromTimeSpan(TimeSpan.FromSeconds(size)), double.NaN);

                    OnPropertyChanged(nameof(ScopeHint));
                }

                public void InitializeZoomMenu(ItemsControl menu)
                {
                    // The menu is rebuilt from scratch on every call, and _ScopeItems is replaced
                    // along with it.
                    menu.Items.Clear();
                    _ScopeItems = new System.Collections.Generic.List<ScopeItem>();

                    // -1 matches no option, so no entry is checked for a range that is neither all
                    // data nor a trailing window.
                    int currentZoom = -1;
                    var document = _Document;
                    if (document != null)
                    {
                        if (double.IsNaN(document.RequestedRange.GetMin()))
                            currentZoom = 0;
                        else if (double.IsNaN(document.RequestedRange.GetMax()))
                        {
                            // The trailing window is rounded to whole seconds, so a range of 29.6
                            // seconds checks the 30 second option.
                            currentZoom = (int)Math.Round((TimeConverter.Seconds.TryConvert(document.RequestedRange.GetMin()) ?? TimeSpan.Zero).TotalSeconds);
                        }
                    }

                    // Zero is skipped here because it stands for "Show all data", which is added
                    // after the separator.
                    foreach (var option in RecordManager.ZoomPeriodOptionsSeconds.Where(e => e != 0))
                    {
                        var item = new ScopeItem(string.Format("Show last {0} seconds", option), option, this, currentZoom == option);
                        _ScopeItems.Add(item);
                        menu.Items.Add(item.UIItem);
                    }
                    menu.Items.Add(new Separator());
                    var fullRangeItem = new ScopeItem("Show all data", 0, this, currentZoom == 0);
                    _ScopeItems.Add(fullRangeItem);
                    menu.Items.Add(fullRangeItem.UIItem);
                }

                void OnScopeSelected(ScopeItem item)
                {
                    // Selecting a scope only writes the preference; Preferences_ValueChanged then
                    // applies it to the document and refreshes ScopeHint.
                    _Preferences.MarkUnsaved().TrailingWindowSize = item.Scope;
                    _Preferences.NotifyValueChanged();
                }

                partial class ScopeItem
                {
                    public ScopeItem(string header, int scope, RecentTimeScopeManager manager, bool isChecked)
                    {
                        Header = header;
                        Scope = scope;
                        _Manager = manager;
                        // The WPF menu item is created once per ScopeItem, and its click routes
                        // back through OnClicked to the manager.
                        UIItem = CreateCheckableMenuItem(Header, isChecked, OnClicked);
                    }

                    private void OnClicked() { _Manager.OnScopeSelected(this); }
                }

                internal void SetDocument(GridView document)
                {
                    // The Changed handler moves with the document so ScopeHint tracks only the
                    // current view.
                    if (_Document != null)
                        _Document.Changed -= _Document_VisualStateChanged;
                    _Document = document;
                    if (_Document != null)
                        _Document.Changed += _Document_VisualStateChanged;
                    OnPropertyChanged(nameof(ScopeHint));
                }

                private void _Document_VisualStateChanged(object sender, GraphEventArgs e)
                {
                    // Only status events refresh ScopeHint.
                    if (e is GraphEventArgs.StatusEventArgs)
                        OnPropertyChanged(nameof(ScopeHint));
                }
            }

            internal static MenuItem CreateMenuItem(string header, Action action)
            {
                // The action runs on every Click.
                var item = new MenuItem { Header = header };
                item.Click += (s, e) => action();
                return item;
            }

            static MenuItem CreateCheckableMenuItem(string header, bool isChecked, Action action)
            {
                // IsCheckable lets WPF flip the check mark on click, and the action runs as well.
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
                item.Click += (s, e) => action();
                return item;
            }

            public PortableValueFormattingOptions GetEffectiveValueFormattingOptions()
            {
                // Combines the expression settings' formatting with the current extended-format
                // preference; ExportGraphs uses it for the CSV values.
                return ExpressionSettings.Value.GetEffectiveFormattingOptions(ExpressionPreferences.Value.UseExtendedFormat);
            }

            public void RebuildContextMenu(ContextMenu menu)
            {
                // Rebuilt from current state each time, so the check marks and the zoom entries
                // match the moment the menu opens.
                menu.Items.Clear();
                menu.Items.Add(CreateCheckableMenuItem(ExpressionSettings.Value.ExtendedValueFormatName, ExpressionPreferences.Value.UseExtendedFormat, () =>
                {
                    // The extended-format toggle writes the inverted preference and notifies
                    // listeners instead of flipping a local flag.
                    ExpressionPreferences.MarkUnsaved().UseExtendedFormat = !ExpressionPreferences.Value.UseExtendedFormat;
                    ExpressionPreferences.NotifyValueChanged();
                }));

                var doc = Document;
                if (doc != null)
                {
                    menu.Items.Add(CreateCheckableMenuItem("Suspend graph updates", doc.Settings.SuspendGraphUpdates, () =>
                    {
                        // This flag lives on the view's settings, not in the preference stores.
                        doc.Settings.SuspendGraphUpdates = !doc.Settings.SuspendGraphUpdates;
                    }));
                    // "Zoom to selection" needs both a pointer selection and a HoverTarget anchor;
                    // their ValueX values become the two ends of the range.
                    var startNode = doc.Pointer.Selection;
                    if (startNode != null)
                    {
                        if (doc.Pointer.Anchor is GridView.PointerController.HoverTarget endNode)
                        {
                            menu.Items.Add(CreateMenuItem("Zoom to selection", () =>
                            {
                                _Document.RequestedRange = new ValueRange(startNode.ValueX, endNode.ValueX);
                            }));
                        }
                    }
                    // "Zoom out" is offered only when a requested range is set.
                    if (!doc.RequestedRange.IsEmpty())
                    {
                        menu.Items.Add(CreateMenuItem("Zoom out", () =>
                        {
                            _Document.RequestedRange = new ValueRange(double.NaN, double.NaN);
                        }));
                    }
                }
            }

            /// <summary>
            /// Saves the values of the shown rows to a CSV file the user picks: one column per row,
            /// one line per recorded time. Hidden rows, and rows that recorded nothing, are left
            /// out; nothing is saved when none remains.
            /// </summary>
            public void ExportGraphs(ErrorReporter2 context)
            {
                // A hidden row, or one whose result holder or Details is null, is left out before
                // the dialog is shown.
                var items = _SelectedPreset?.GetNodes()?.Where(m => !m.IsHidden && m.GetResultDataHolder()?.Details != null).ToArray();
                if (items == null || items.Length == 0)
                    return;
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = $"Save data for {items.Length} variable(s) to CSV...",
                    Filter = "Comma-separated value files (*.csv)|*.csv",
                    DefaultExt = ".csv",
                };
                if (dialog.ShowDialog(Window.GetWindow(_Control)) != true)
                    return;
                // Names and data arrays come from the same items array, so column i pairs
                // DisplayName i with its Details.
                var exporter = new CsvExporter(items.Select(i => i.DisplayName).ToArray(), items.Select(i => i.GetResultDataHolder().Details).ToArray(), GetEffectiveValueFormattingOptions());
                exporter.ExportToFile(dialog.FileName);
            }

            internal void HideTopBar()
            {
                // Clearing the tip and saving IntroHintMask 1 at once keeps the bar hidden in this
                // session and in later ones.
                TopTip = null;
                _Preferences.Value.IntroHintMask = 1;
                _Preferences.MarkUnsaved();
                _Preferences.TrySaveIfDirty();
            }
        }
    }
}
