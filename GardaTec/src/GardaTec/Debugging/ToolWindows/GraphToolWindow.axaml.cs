/*
 * Plots recorded debugger expressions as graphs inside a dockable tool window. The nested
 * ModelImpl loads graph, live-watch and expression preferences and listens to the debug session,
 * to the RecordManager and to preference changes. It resolves the selected preset by name and
 * wraps that preset's document in a GraphDocument for display. Loading is deferred through
 * _ReloadPending while the control is hidden and runs once ApplyVisibility reports it visible.
 * RecentTimeScopeManager turns the trailing-window preference into the document's time range and
 * builds the zoom menu. The GraphToolWindow control forwards UI events to the model and passes
 * most exceptions to PortableGUIToolkit.CatchException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Avalonia.Input;
using Dravidor.Core.BinaryFiles;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Text;
using DravidorDevTools.Debugging;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Graphs;
using Avalonia.Markup.Xaml.Templates;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GardaTec.Debugging.ToolWindows;

public partial class GraphToolWindow : UserControl
{
    /// <summary>
    /// View model of the window and also its plotter: while the control is visible it attaches
    /// itself to the selected preset through SetPlotter, and it detaches itself when the window is
    /// hidden or the selection changes.
    /// </summary>
    public class ModelImpl : NotifyPropertyChangedImpl, IToolWindowModel, IUnderstandsToolWindowActivation, IChangesInstanceID, IDisposable, IRecordPlotter
    {
        private readonly GraphToolWindow _Control;
        private readonly IDebugSession _Debugger;
        private readonly PortableGUIToolkit _GUIService;
        private readonly IEditablePreferenceFile<DebuggerGraphPreferences> _Preferences;
        private IEditablePreferenceFile<LiveWatchPreferences> _LiveWatchPreferences;
        private readonly IPortableWorkbenchHost _Host;
        private readonly Action<string>? _RequestAnotherWindow;
        /// <summary>
        /// Kept even when no matching preset exists, so Name, InstanceID and later reloads still
        /// refer to the requested preset.
        /// </summary>
        private string? _SelectedPresetName;
        private bool _IsVisible;
        /// <summary>
        /// Set when DoLoadPreset runs while the window is hidden; the load is then repeated on the
        /// next visible transition or before AddItem.
        /// </summary>
        private bool _ReloadPending;
        public readonly IEditablePreferenceFile<DebuggerExpressionPreferences> ExpressionPreferences;
        public readonly IPreferenceFile<DebuggerExpressionSettings> ExpressionSettings;
        public readonly GraphOverlayManager GraphOverlays;
        public RecordManager RecordManager { get; }

        /// <summary>
        /// The suggested intervals are exposed as text because the period properties below take and
        /// return strings.
        /// </summary>
        public string[] SuggestedLiveWatchPeriods { get; } = RecordManager.SuggestedLiveWatchIntervals.ArraySelect(e => e.ToString());
        public string[] SuggestedGraphPeriods { get; } = RecordManager.SuggestedGraphIntervals.ArraySelect(i => i.ToString());

        /// <summary>
        /// Preferences and the debug session are acquired before the GraphModel and the control are
        /// built, so everything they read already exists.
        /// </summary>
        public ModelImpl(IPortableWorkbenchHost host, IObjectWithMutableMetadata wld, string? initialSheetName, RecordManager recordManager, Action<string>? requestAnotherWindow):base(wld.AppendDiag("GraphToolWindow"))
        {
            _Host = host;
            RecordManager = recordManager;
            _Preferences = ((IDebugPreferencesService)host.Debugger.GetPreferencesService()).LoadPreferences<DebuggerGraphPreferences>();
            _LiveWatchPreferences = ((IDebugPreferencesService)host.Debugger.GetPreferencesService()).LoadPreferences<LiveWatchPreferences>();
            RecentTimeScopes = new RecentTimeScopeManager(host.GUIService, _Preferences);
            // The next line dereferences the session, so constructing the model requires an active
            // debug session.
            _Debugger = host.Debugger.TryGetActiveSession();
            _Debugger.DebugLifecycleEvent += _Debugger_DebugLifecycleEvent;
            _GUIService = host.GUIService;
            _RequestAnotherWindow = requestAnotherWindow;
            ExpressionPreferences = ((IDebugPreferencesService)host.Debugger.GetPreferencesService()).LoadPreferences<DebuggerExpressionPreferences>();
            ExpressionSettings = host.Debugger.GetCompatibleExpressionSettings().LoadPreferences<DebuggerExpressionSettings>();
            GraphOverlays = new GraphOverlayManager(new GraphModel(ExpressionSettings, ExpressionPreferences, _Preferences));
            _Preferences.ValueChanged += _Preferences_ValueChanged;
            _LiveWatchPreferences.ValueChanged += _LiveWatchPreferences_ValueChanged;
            // The control is created only after every field it can read through Model has been
            // assigned.
            _Control = new GraphToolWindow(this);

            // Stored in the control's resource dictionary under the key
            // ExpressionCompletionProvider.
            _Control.Resources["ExpressionCompletionProvider"] = new ExpressionCompletionProvider(this);
            // An instance ID such as "graph:Motor" selects the preset "Motor"; a null name or any
            // other text selects the default preset.
            if (initialSheetName?.StartsWith(Constants.CustomGraphPrefix) == true)
                _SelectedPresetName = initialSheetName.Substring(Constants.CustomGraphPrefix.Length);
            else
                _SelectedPresetName = Constants.DefaultPresetName;
            // ApplyVisibility is called whenever the control's visibility changes, which drives
            // the attach and detach of the plotter and any deferred reload.
            PortableSimpleControl.MonitorVisibility(_Control, ApplyVisibility);
            // A mask of zero means the intro hint was never dismissed; HideTopBar stores 1 so the
            // tip is not shown again.
            if (_Preferences.Value.IntroHintMask == 0)
                TopTip = "Plotting variable values will require a paid edition of CodeVROOM";

            this.RecordManager.SheetsLoaded += OnSheetsLoaded;
            // Unless ApplyVisibility has already reported the control visible, this only marks a
            // reload as pending.
            DoLoadPreset();
        }
        public GraphOverlayManager.RangeCollector.RangeFunctionHolder[] RangeFunctions => GraphOverlays.RangeCollectingScope.RangeFunctions;
        private string? _TopTip;
        public string? TopTip
        {
            get => _TopTip;
            private set
            {
                _TopTip = value;
                OnPropertyChanged(nameof(TopTip));
            }
        }

        /// <summary>
        /// Re-raises the bound live-watch properties so edits made elsewhere show up in this
        /// window.
        /// </summary>
        private void _LiveWatchPreferences_ValueChanged(IPreferenceFile<LiveWatchPreferences> sender, VersionedPreferences<LiveWatchPreferences> vp)
        {
            OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
            OnPropertyChanged(nameof(SuspendDuringBreakpoints));
        }

        /// <summary>
        /// Besides refreshing the period text, it invalidates the overlay range scope so ranges are
        /// recomputed with the new settings.
        /// </summary>
        private void _Preferences_ValueChanged(IPreferenceFile<DebuggerGraphPreferences> sender, VersionedPreferences<DebuggerGraphPreferences> vp)
        {
            OnPropertyChanged(nameof(GraphUpdatePeriodText));
            GraphOverlays.RangeCollectingScope.Invalidate();
        }

        /// <summary>
        /// ProgramLoaded reloads the preset and raises IsStarting. Stop clears IsStarting and
        /// removes recorders whose expression is empty. The loop walks a ToArray snapshot, so
        /// removals during the loop do not change what is being enumerated.
        /// </summary>
        private void _Debugger_DebugLifecycleEvent(object? sender, DebugSessionLifecycleEventArgs e)
        {
            if (e is DebugSessionLifecycleEventArgs.ProgramLoaded)
            {
                DoLoadPreset();
                IsStarting = true;
            }

            if (e is DebugSessionLifecycleEventArgs.Stop stop)
            {
                IsStarting = false;
                foreach (var wr in _SelectedPreset?.GetRecorders()?.ToArray() ?? Array.Empty<RecordManager.RecorderImplBase>())
                {
                    if (string.IsNullOrEmpty(wr.GetSource().Expression.Expression))
                    {
                        wr.RemoveSelf();
                    }
                }
            }
        }

        private bool _IsStarting;

        public bool IsStarting
        {
            get => _IsStarting;
            private set
            {
                _IsStarting = value;
                OnPropertyChanged(nameof(IsStarting));
            }
        }

        private void OnSheetsLoaded(object? sender, EventArgs e)
        {
            DoLoadPreset();
        }

        private RecordManager.Preset? _SelectedPreset;
        public RecordManager.Preset? SelectedPreset
        {
            get => _SelectedPreset;
            set
            {
                SetSelectedGraph(value, true);
            }
        }
        /// <summary>
        /// Moves the plotter from the old preset to the new one, but only while visible. A null
        /// value clears the selection and leaves the stored name unchanged. It then raises the
        /// title and instance-ID events and rebuilds Document around the preset's document.
        /// </summary>
        private void SetSelectedGraph(RecordManager.Preset? value, bool notifyListeners)
        {
            if (_IsVisible)
                _SelectedPreset?.SetPlotter(null);
            _SelectedPreset = value;
            if (value != null)
                _SelectedPresetName = value.Name;

            if (_IsVisible)
                _SelectedPreset?.SetPlotter(this);
            OnPropertyChanged(nameof(SelectedPreset));
            TitleChanged?.Invoke(this, EventArgs.Empty);
            UpdateInstanceID();
            var wd = value?.Document;
            if (wd != null)
                Document = new(wd, null);
            else
                Document = null;
        }

        /// <summary>
        /// True when there is no document or when its time range is the NaN pair that stands for
        /// all data.
        /// </summary>
        public bool IsZoomedOut => Document?.TimeRange.IsNaN() ?? true;

        /// <summary>
        /// Becoming visible with a reload pending performs the deferred DoLoadPreset after the
        /// plotter has been attached to the current preset.
        /// </summary>
        private void ApplyVisibility(bool isVisible)
        {
            _IsVisible = isVisible;
            _SelectedPreset?.SetPlotter(isVisible ? this : null);
            if (isVisible && _ReloadPending)
                DoLoadPreset();
        }

        private GraphDocument? _Document;
        /// <summary>
        /// Moves the VisualStateChanged subscription from the old document to the new one. It then
        /// hands the document to RecentTimeScopes and reapplies the Y-scale freeze to its scaling
        /// context.
        /// </summary>
        public GraphDocument? Document
        {
            get => _Document;
            private set
            {
                if (_Document != null)
                    _Document.VisualStateChanged -= _Document_VisualStateChanged;
                _Document = value;
                OnPropertyChanged(nameof(Document));
                if (_Document != null)
                    _Document.VisualStateChanged += _Document_VisualStateChanged;
                RecentTimeScopes.SetDocument(value);
                ApplyFeezeYScale();
            }
        }

        /// <summary>
        /// Only zoom-state changes affect IsZoomedOut; other visual-state changes are ignored.
        /// </summary>
        private void _Document_VisualStateChanged(object? sender, GraphDocument.VisualState e)
        {
            if (e is GraphDocument.VisualState.ZoomStateChanged)
                OnPropertyChanged(nameof(IsZoomedOut));
        }

        private bool _FreezeYScale;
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
        /// Freezing copies each source's BasedYRange into FixedYRange when no fixed range is set
        /// and the based range is valid with a positive size. For example, a based range of 0 to 5
        /// becomes the fixed range, while a zero-size range stays automatic. Unfreezing resets
        /// FixedYRange to the NaN pair, but only where the based range is valid with a positive
        /// size.
        /// </summary>
        private void ApplyFeezeYScale()
        {

            if (_Document == null)
                return;

            if (_FreezeYScale)
            {
                foreach (var sc in _Document?.YScalingContext ?? Array.Empty<GraphDocument.DataSourceScaleInformation>())
                {
                    if (sc.FixedYRange.IsNaN())
                    {
                        if (!sc.BasedYRange.IsNaN() && sc.BasedYRange.Size > 0)
                            sc.FixedYRange = sc.BasedYRange;
                    }
                }
            }
            else
            {
                foreach (var sc in _Document?.YScalingContext ?? Array.Empty<GraphDocument.DataSourceScaleInformation>())
                {
                    if (!sc.FixedYRange.IsNaN())
                    {
                        if (!sc.BasedYRange.IsNaN() && sc.BasedYRange.Size > 0)
                            sc.FixedYRange = new DoubleRange(double.NaN, double.NaN);
                    }
                }
            }
        }


        /// <summary>
        /// Passing reloadPending as true forces the load while hidden, which is what AddItem does.
        /// Each load turns FreezeYScale off. If TryGetPreset finds nothing, the selection becomes
        /// null but _SelectedPresetName is kept.
        /// </summary>
        void DoLoadPreset(bool reloadPending = false)
        {
            if (!_IsVisible && !reloadPending)
            {
                _ReloadPending = true;
                return;
            }

            _ReloadPending = false;
            FreezeYScale = false;
            if (_SelectedPresetName != null)
            {
                var p = RecordManager.TryGetPreset(_SelectedPresetName);
                SetSelectedGraph(p, false);
            }
        }

        /// <summary>
        /// Unsubscribes from every event source attached in the constructor and detaches the
        /// plotter, so the session, RecordManager and preference files keep no reference to this
        /// model.
        /// </summary>
        public override void Dispose()
        {
            RecordManager.SheetsLoaded -= OnSheetsLoaded;
            _Debugger.DebugLifecycleEvent -= _Debugger_DebugLifecycleEvent;
            RecentTimeScopes.Dispose();
            _SelectedPreset?.SetPlotter(null);
            _Preferences.ValueChanged -= _Preferences_ValueChanged;
            _LiveWatchPreferences.ValueChanged -= _LiveWatchPreferences_ValueChanged;
            base.Dispose();
        }

        /// <summary>
        /// The default preset is shown as "Graph", while a preset named "Motor" is shown as "Graph
        /// - Motor".
        /// </summary>
        public string Name
        {
            get
            {
                if (_SelectedPresetName == Constants.DefaultPresetName || _SelectedPresetName == null)
                    return "Graph";
                return "Graph - " + _SelectedPresetName;
            }
        }

        public object Icon => PortableDebugToolWindowType.Graphs;
        public object Control => _Control;
        public event EventHandler? TitleChanged;
        public event EventHandler? RequestActivation;
        public event EventHandler? RequestClose;
        public event TypedEventHandler<IChangesInstanceID, PortableToolWindowInstanceID> InstanceIDChanged;

        /// <summary>
        /// Text that is not an integer is ignored, and the property change is still raised so the
        /// bound field reverts to the stored value. For example, "abc" reverts, while "250" stores
        /// an UpdateInterval of 250.
        /// </summary>
        public string LiveWatchUpdatePeriodText
        {
            get => _LiveWatchPreferences.Value.UpdateInterval.ToString();
            set
            {
                if (int.TryParse(value, out var period))
                {
                    _LiveWatchPreferences.MarkUnsaved().UpdateInterval = period;
                    _LiveWatchPreferences.NotifyValueChanged();
                }

                OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
            }
        }

        /// <summary>
        /// Writes through to the live-watch preferences; their ValueChanged handler re-raises this
        /// property as well.
        /// </summary>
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
        /// Follows the same rule as LiveWatchUpdatePeriodText: integers are saved and anything else
        /// reverts to the stored interval.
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
        /// Null for the default preset, otherwise the prefix plus the name. This is the same form
        /// the constructor parses, so a reopened window finds the same preset.
        /// </summary>
        public string? InstanceID
        {
            get
            {
                if (_SelectedPresetName == Constants.DefaultPresetName) return null;
                return Constants.CustomGraphPrefix + _SelectedPresetName;
            }
        }
        
        /// <summary>
        /// Every focus state other than Unfocused counts as an activation and updates the
        /// timestamp.
        /// </summary>
        public void OnFocusStateChanged(PortableToolWindowFocusState state)
        {
            if (state != PortableToolWindowFocusState.Unfocused)
                LastActivationTime = DateTime.Now;
        }

        private void UpdateInstanceID()
        {
            this.InstanceIDChanged?.Invoke(this, new PortableToolWindowInstanceID(InstanceID));
        }
        
        public static class Constants
        {
            public const string DefaultPresetName = "Default";
            public const string CustomGraphPrefix = "graph:";
        }
        
        /// <summary>
        /// Starts a completion session using the watch-expression autocomplete preference, the
        /// model's debug session and its live-mode flag.
        /// </summary>
        class ExpressionCompletionProvider : IExpressionCompletionProvider
        {
            private ModelImpl _Model;
            public ExpressionCompletionProvider(ModelImpl model)
            {
                _Model = model;
            }

            public IExpressionCompletionSession? TryStartCompletionSession(IPortableTextBox textBoxModel, string content, ref int caretOffset, char typedChar)
            {
                return AttachableCompletionSession.TryStart(_Model.ExpressionPreferences.Value.AutoCompleteWatchExpressions, _Model._Debugger, _Model._UseLiveModeForCompletions, textBoxModel, content, ref caretOffset, typedChar);
            }
        }

        private bool _UseLiveModeForCompletions = false;

        /// <summary>
        /// Picks the first free name: if "New Graph" and "New Graph 2" exist, the new sheet is
        /// named "New Graph 3".
        /// </summary>
        internal void CreateNewPreset()
        {
            var name = "New Graph";
            var index = 2;
            while (RecordManager.GetPresets().Any(p => p.Name == name))
                name = $"New Graph {index++}";
            var newSheet = RecordManager.CreateNewSheet(name);

            SetSelectedGraph(newSheet, false);
        }

        /// <summary>
        /// A null result from the dialog means it was cancelled, and nothing changes. Otherwise the
        /// stored name is updated too, so Name and InstanceID follow the rename.
        /// </summary>
        internal void RenamePreset()
        {
            if (SelectedPreset is { } sheet)
            {
                var name = _GUIService.Dialogs.AskForString("Rename preset", "Enter the new preset name:", sheet.Name);
                if (name != null)
                {
                    sheet.SetName(name);
                    _SelectedPresetName = name;
                    TitleChanged?.Invoke(this, EventArgs.Empty);
                    UpdateInstanceID();
                    OnPropertyChanged(nameof(SelectedPreset));
                }
            }
        }
        
        /// <summary>
        /// Converts the preset to an instance ID in the same way as InstanceID, with null for the
        /// default, and asks the host for another window showing it.
        /// </summary>
        public void OpenSheetExternally(RecordManager.Preset sheet)
        {
            var sheetName = (sheet.Name == Constants.DefaultPresetName) ? null : Constants.CustomGraphPrefix + sheet.Name;

            _RequestAnotherWindow?.Invoke(sheetName);
        }

        /// <summary>
        /// After the user confirms and the sheet is deleted, selects the first preset that is not
        /// the deleted one; if none remains, the selection becomes null.
        /// </summary>
        public void DeleteSheet(RecordManager.Preset sheet)
        {
            if (!_GUIService.MessageBoxService.AskYesNo("Do you want to delete the '" + sheet.Name + "' graph preset?",CommonMessageBoxImageType.Question))
                return;

            RecordManager.DeleteSheet(sheet);

            SetSelectedGraph(RecordManager.GetPresets().FirstOrDefault(e => e != sheet), false);
        }

        /// <summary>
        /// A load deferred while hidden is run first, so the item goes to the preset named by
        /// _SelectedPresetName; with no preset selected, an exception is thrown.
        /// </summary>
        public void AddItem(WatchExpressionRequest wer, string? suggested)
        {
            if (_ReloadPending)
                DoLoadPreset(true);
            (_SelectedPreset ?? throw new Exception("Please select a graph first")).AddItem(wer, suggested);
        }

        /// <summary>
        /// Without a preset the result is false. A preset that is not physically sharded, or a null
        /// grapher type, is always compatible. Otherwise at least one recorder must use the same
        /// grapher ID.
        /// </summary>
        public bool IsCompatibleWithGrapher(string? grapherType)
        {
            var preset = _SelectedPreset;
            if (preset == null)
                return false;
            if (!preset.IsPhysicallySharded)
                return true;
            if (grapherType == null)
                return true;
            return preset.GetRecorders().Any(r => r.GetSource().GrapherID == grapherType);
        }

        public RecentTimeScopeManager RecentTimeScopes { get; }

        /// <summary>
        /// Combines the expression settings with the user's extended-format toggle.
        /// </summary>
        public PortableValueFormattingOptions GetEffectiveValueFormattingOptions()
        {
            return ExpressionSettings.Value.GetEffectiveFormattingOptions(ExpressionPreferences.Value.UseExtendedFormat);
        }

        /// <summary>
        /// Rebuilt from scratch each time it is called. The zoom-to-selection action uses the
        /// selection bounds captured when the menu was built, not those present when it is clicked.
        /// </summary>
        public void RebuildContextMenu(ContextMenu menu)
        {
            menu.Items.Clear();
            menu.Items.Add(_GUIService.ItemFactory.ToggleMenuItem(ExpressionSettings.Value.ExtendedValueFormatName, ExpressionPreferences.Value.UseExtendedFormat, () =>
            {
                ExpressionPreferences.Value.UseExtendedFormat = !ExpressionPreferences.Value.UseExtendedFormat;
                ExpressionPreferences.MarkUnsaved();
                ExpressionPreferences.NotifyValueChanged();
            }));

            if (Document is { } doc)
            {
                menu.Items.Add(_GUIService.ItemFactory.ToggleMenuItem("Suspend graph updates", doc.Settings.SuspendGraphUpdates, () => doc.Settings.SuspendGraphUpdates = !doc.Settings.SuspendGraphUpdates));
                if (doc.Selection.BeginTime is { } start && doc.Selection.EndTime is { } end)
                    menu.Items.Add(_GUIService.ItemFactory.ActionMenuItem("Zoom to selection", () =>
                    {
                        _Document!.TimeRange = new((double)start.Value, (double)end.Value);
                    }));
                if (!doc.TimeRange.IsNaN())
                    menu.Items.Add(_GUIService.ItemFactory.ActionMenuItem("Zoom out", () =>
                    {
                        _Document!.TimeRange = new(double.NaN, double.NaN);
                    }));
            }
        }

        /// <summary>
        /// Keeps only recorders that are not hidden, whose result holder is a GraphItemValueHolder
        /// with recorded data, and whose data is an IGraphableDataSource. The dialog title then
        /// reports the count, for example "Save data for 3 variable(s) to CSV...".
        /// </summary>
        public void ExportGraphs(PortableGUIToolkit toolkit)
        {
            var graphData = _SelectedPreset?.GetRecorders()
                .Where(p => !p.IsHidden)
                .Select(q => q.GetResultDataHolder() as GraphItemValueHolder)
                .Select(s => s?.Data as UnderlyingDataWithAutomaticUnits)
                .Where(e => e?.IsRecorded == true)
                .Select(f => f?.Data as IGraphableDataSource)
                .Where(g => g != null)
                .ToArray();
            {
                if (!graphData.IsNullOrEmpty())
                {
                    var gs = new PortableGUIFileDialogSettings(FileDialogType.SaveDialog, $"Save data for {graphData.Length} variable(s) to CSV...",
                        FilterDefinition.FromWindowsStyle("Comma-separated value files (*.csv)|*.csv"));
                    var path = toolkit.Dialogs.SelectFile(gs);
                    if (path != null)
                        new GraphExporter(graphData, GetEffectiveValueFormattingOptions(), Document.Backend.Control).Export(path);
                }
            }
        }

        /// <summary>
        /// Dismisses the intro tip and persists the dismissal immediately rather than waiting for a
        /// later save.
        /// </summary>
        internal void HideTopBar()
        {
            TopTip = null;
            _Preferences.Value.IntroHintMask = 1;
            _Preferences.MarkUnsaved();
            _Preferences.TrySaveIfDirty();
        }

        /// <summary>
        /// Maps the trailing-window preference onto the current document's time range. The NaN pair
        /// means all data, and a start with a NaN end means a trailing window whose length is the
        /// start value in time-domain units.
        /// </summary>
        public class RecentTimeScopeManager : NotifyPropertyChangedImpl, IDisposable
        {
            List<ScopeItem> _ScopeItems;
            private PortableGUIToolkit _GUIService;
            private GraphDocument? _Document;
            private IEditablePreferenceFile<DebuggerGraphPreferences> _Preferences;

            public RecentTimeScopeManager(PortableGUIToolkit guiService, IEditablePreferenceFile<DebuggerGraphPreferences> preferences)
            {
                _GUIService = guiService;
                _Preferences = preferences;
                _Preferences.ValueChanged += Preferences_ValueChanged;
            }

            public void Dispose()
            {
                _Preferences.ValueChanged -= Preferences_ValueChanged;
                SetDocument(null);
            }

            /// <summary>
            /// No document gives null, a NaN start gives "all data", and a trailing window of 30 s
            /// gives "30 seconds". A fully fixed range gives null.
            /// </summary>
            public string? ScopeHint
            {
                get
                {
                    var doc = _Document;
                    if (doc == null)
                        return null;
                    if (double.IsNaN(doc.TimeRange.Start))
                        return "all data";
                    if (double.IsNaN(doc.TimeRange.End))
                    {
                        var delta = TimeDomainConverter.Default.ToTimeSpan(doc.TimeRange.Start);
                        return $"{delta.TotalSeconds:f0} seconds";
                    }
                    return null;
                }
            }

            /// <summary>
            /// A TrailingWindowSize of zero or less shows all data. A value of 10 sets the range to
            /// the time-domain value of 10 seconds with a NaN end.
            /// </summary>
            private void Preferences_ValueChanged(IPreferenceFile<DebuggerGraphPreferences> sender, VersionedPreferences<DebuggerGraphPreferences> versionedPreferences)
            {
                if (_Document == null)
                    return;
                var range = versionedPreferences.Newer.TrailingWindowSize;
                if (range <= 0)
                    _Document.TimeRange = new DoubleRange(double.NaN, double.NaN);
                else
                    _Document.TimeRange = new DoubleRange(TimeDomainConverter.Default
                        .FromTimeSpan(TimeSpan.FromSeconds(range)), double.NaN);
                OnPropertyChanged(nameof(ScopeHint));
            }

            /// <summary>
            /// Works out the current scope first: 0 for all data, the rounded seconds for a
            /// trailing window (29.6 s gives 30), or -1 otherwise. The matching item is then
            /// checked. Zero is left out of the loop because "Show all data" is added after the
            /// separator.
            /// </summary>
            public void InitializeZoomMenu(ContextMenu control)
            {
                control.Items.Clear();
                _ScopeItems = [];
                var scope = -1;
                if (_Document is { } v)
                {
                    if (double.IsNaN(v.TimeRange.Start))
                        scope = 0;
                    else if (double.IsNaN(v.TimeRange.End))
                        scope = (int)(Math.Round(TimeDomainConverter.Default.ToTimeSpan(v.TimeRange.Start).TotalSeconds));
                }

                foreach (var mark in RecordManager.PresetTimeScopes.Where(e => e != 0))
                {
                    var scope2 = new ScopeItem($"Show last {mark} seconds", mark, this, scope == mark);
                    _ScopeItems.Add(scope2);
                    control.Items.Add(scope2.UIItem);
                }

                control.Items.Add(_GUIService.ItemFactory.Separator());
                {
                    var scope2 = new ScopeItem("Show all data", 0, this, scope == 0);
                    _ScopeItems.Add(scope2);
                    control.Items.Add(scope2.UIItem);
                }
            }

            /// <summary>
            /// Only writes and announces the preference; the resulting ValueChanged call to
            /// Preferences_ValueChanged is what applies the new time range to the document.
            /// </summary>
            void OnScopeSelected(ScopeItem si)
            {
                _Preferences.Value.TrailingWindowSize = si.Scope;
                _Preferences.NotifyValueChanged();
            }

            /// <summary>
            /// Moves the VisualStateChanged subscription to the new document and refreshes the
            /// hint; passing null, as Dispose does, leaves no subscription.
            /// </summary>
            internal void SetDocument(GraphDocument? value)
            {
                if (_Document != null)
                    _Document.VisualStateChanged -= _Document_VisualStateChanged;
                _Document = value;
                if (_Document != null)
                    _Document.VisualStateChanged += _Document_VisualStateChanged;

                OnPropertyChanged(nameof(ScopeHint));
            }

            /// <summary>
            /// Only Z-scale changes refresh the hint.
            /// </summary>
            private void _Document_VisualStateChanged(object? sender, GraphDocument.VisualState e)
            {
                if (e is GraphDocument.VisualState.ZScaleChanged zc)
                    OnPropertyChanged(nameof(ScopeHint));
            }

            /// <summary>
            /// One zoom-menu entry: it keeps the scope in seconds, where 0 means all data, and
            /// reports clicks back to its manager.
            /// </summary>
            class ScopeItem
            {
                public readonly int Scope;
                public readonly MenuItem UIItem;
                public readonly string Header;

                public ScopeItem(string header, int scope, RecentTimeScopeManager manager, bool isChecked)
                {
                    Header = header;
                    Scope = scope;
                    _Manager = manager;
                    UIItem = _Manager._GUIService.ItemFactory.ToggleMenuItem(Header, isChecked, OnClicked);
                }

                private void OnClicked()
                {
                    _Manager.OnScopeSelected(this);
                }

                private readonly RecentTimeScopeManager _Manager;
            }
        }
    }

    /// <summary>
    /// Model is assigned before InitializeComponent so it is available while the component
    /// initialises. The presenter's context menu is filled by RebuildContextMenu each time it is
    /// requested.
    /// </summary>
    public GraphToolWindow(ModelImpl model)
    {
        Model = model;
        InitializeComponent();
        this.graphPresenter.MenuFactory = e =>
        {
            Model.RebuildContextMenu(e);
            return;
        };
    }

    public ModelImpl Model { get; }

    /// <summary>
    /// Each button handler below calls one model method and passes any exception to the toolkit's
    /// handler instead of letting it propagate.
    /// </summary>
    void CreateNewPreset_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            Model.CreateNewPreset();
        }
        catch (Exception ex)
        {
            PortableGUIToolkit.CatchException(this, ex);
        }
    }

    void RenamePreset_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            Model.RenamePreset();
        }
        catch (Exception ex)
        {
            PortableGUIToolkit.CatchException(this, ex);
        }
    }

    /// <summary>
    /// The preset comes from the DataContext of the clicked element, so the button acts on the
    /// preset of its own row rather than on the selection.
    /// </summary>
    void DeletePreset_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if ((sender as StyledElement)?.DataContext is RecordManager.Preset sheet)
            {
                Model.DeleteSheet(sheet);
            }
        }
        catch (Exception ex)
        {
            PortableGUIToolkit.CatchException(this, ex);
        }
    }

    void OpenPresetExternally_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if ((sender as StyledElement)?.DataContext is RecordManager.Preset sheet)
            {
                Model.OpenSheetExternally(sheet);
            }
        }
        catch (Exception ex)
        {
            PortableGUIToolkit.CatchException(this, ex);
        }
    }
    /// <summary>
    /// The Delete key removes the recorder selected in the list; any other key, or a selection that
    /// is not a recorder, does nothing.
    /// </summary>
    private void HyperListBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            if (sender is HyperListBox hb && hb.SelectedItem is RecordManager.RecorderImplBase dri)
            {
                try
                {
                    dri.RemoveSelf();
                }
                catch (Exception ex)
                {
                    PortableGUIToolkit.CatchException(this, ex);
                }
            }
        }
    }

    /// <summary>
    /// Only the legend button at index 0 adds an item, an empty expression request with no
    /// suggested name.
    /// </summary>
    private void GraphDocumentPresenter_LegendButtonClicked(object? sender, HyperGridComponent e)
    {
        try
        {
            if (e.Index == 0)
                Model.AddItem(default, null);
        }
        catch (Exception ex)
        {
            PortableGUIToolkit.CatchException(this, ex);
        }
    }

    private void AddNewVar_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            Model.AddItem(default, null);
        }
        catch (Exception ex)
        {
            PortableGUIToolkit.CatchException(this, ex);
        }
    }

    /// <summary>
    /// Rebuilt every time the menu loads so its check marks match the document's current time
    /// range.
    /// </summary>
    private void ZoomMenu_Loaded(object? sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu cm)
            Model.RecentTimeScopes.InitializeZoomMenu(cm);
    }

    private void GraphDocumentPresenter_UpdateOverlayModels(object? sender, GardaTec.Graphs.GraphPresenter.RenderContextCustomizationEventArgs e)
    {
        Model.GraphOverlays.UpdateOverlayModel(e);
    }

    /// <summary>
    /// Exceptions from overlay click handling are discarded, so a click never shows an error.
    /// </summary>
    private void GraphDocumentPresenter_MouseDown(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            Model.GraphOverlays.OnClick(e);
        }
        catch
        {

        }
    }

    private void ExportData_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            Model.ExportGraphs(PortableGUIToolkit.GetUIService(this));
        }
        catch (Exception ex)
        {
            PortableGUIToolkit.CatchException(this, ex);
        }
    }

    private void graphPresenter_ArrangePassCompleted(object? sender, EventArgs e)
    {

    }

    /// <summary>
    /// Replaces the move submenu with previous-band and next-band actions for the legend item in
    /// its DataContext; any exception is discarded.
    /// </summary>
    private void LegendItemMenu_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            moveItem.Items.Clear();
            if (moveItem.DataContext is RecordManager.RecorderImplBase node)
            {
                var toolkit = PortableGUIToolkit.GetUIService(this);
                moveItem.Items.Add(toolkit.ItemFactory.ActionMenuItem("Previous band", () => node.MoveToNextBand(false)));
                moveItem.Items.Add(toolkit.ItemFactory.ActionMenuItem("Next band", () => node.MoveToNextBand(true)));
            }
        }
        catch
        {
            
        }

    }

    /// <summary>
    /// Setting the NaN pair shows all data; any exception, including one from a missing document,
    /// is discarded.
    /// </summary>
    private void ZoomOut_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            Model.Document.TimeRange = new DoubleRange(double.NaN, double.NaN);
        }
        catch
        {

        }
    }

    /// <summary>
    /// Closing the bar dismisses the intro tip permanently through HideTopBar.
    /// </summary>
    private void CloseBar_Click(object? sender, EventArgs e)
    {
        Model.HideTopBar();
    }
}
