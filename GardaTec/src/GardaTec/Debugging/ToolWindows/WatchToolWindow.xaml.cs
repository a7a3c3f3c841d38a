/*
 * A WPF watch window that shows a tree of debugger expression nodes and keeps it in step with a
 * model that owns presets, live-memory mode and overlay state. The control hosts ModelImpl's tree,
 * filters its root rows through the default collection view, and reports the on-screen rows back
 * to the model. The model forwards those rows to its ExpressionCollection while visible, saves the
 * outgoing preset before switching to another, and holds off preset reloads while hidden.
 * ManagedExpressionSourceContainer follows a fixed expression source only while visible, and
 * OptionalColumnStates mirrors three column switches into the collection's bit mask.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.SmartTextEditors;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using System.Text;
using GardaTec.Debugging.Watch;
using System.Windows.Controls;
using System.Windows.Input;
using DravidorDevTools.Debugging;
using System.Linq;
using System.Windows;
using System;

namespace GardaTec.Debugging.ToolWindows
{
    public partial class WatchToolWindow : UserControl
    {
        public WatchToolWindow(ModelImpl model)
        {
            // Model is set first because the context-menu callback and the completion provider
            // below both reach it.
            Model = model;
            InitializeComponent();
            // The binder gets a callback, so the menu's items come from Model.RebuildContextMenu
            // for the current selection rather than from fixed markup.
            ContextMenuBinder.BindContextMenu(treeBox, menu => Model.RebuildContextMenu(menu));
            // Stored under a resource key for the markup to look up; each request goes to
            // ExpressionResolver with the model's debugger and current live mode.
            Resources["ExpressionCompletionProvider"] = new ExpressionCompletionProvider(model);

            // The tree's filters (favorites, text) decide which root rows the view shows.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(Model.Tree.Nodes);
            // Placeholder rows pass whatever Tree.IsShown says, so the row for typing a new
            // expression stays visible under a favorites or text filter; items that are not
            // DebugExpressionNode never pass.
            view.Filter = o => o is DebugExpressionNode n && (n.IsPlaceholder() || Model.Tree.IsShown(n));
            // The refresh is queued on the dispatcher rather than run inside the FiltersChanged
            // handler, so it runs on the UI thread after the current work.
            Model.Tree.FiltersChanged += (s, e) => Dispatcher.BeginInvoke(new Action(view.Refresh));
            // LayoutUpdated fires often; ReportPresentedNodes compares with the last report so the
            // model only hears about real changes.
            treeBox.LayoutUpdated += (s, e) => ReportPresentedNodes();
            // With a fixed source SetSelectedPreset ignores every preset change, so the preset
            // controls are hidden.
            if (Model.IsFixedSource)
                presetBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Last list sent to the model. Because it starts empty, an empty first scan is never
        /// reported.
        /// </summary>
        DebugExpressionNode[] _LastPresented = Array.Empty<DebugExpressionNode>();

        /// <summary>
        /// Tells the model which rows are on screen (those with a container, below expanded rows),
        /// so that only they are kept evaluated; reported again only when they change.
        /// </summary>
        void ReportPresentedNodes()
        {
            // Built fresh on each layout pass and compared element by element, in order, with the
            // last report.
            var nodes = new System.Collections.Generic.List<DebugExpressionNode>();
            CollectRealized(treeBox, nodes);
            if (nodes.SequenceEqual(_LastPresented))
                return;
            // A copy is kept, so later scans cannot change the array the model already holds.
            _LastPresented = nodes.ToArray();
            Model.OnNodesPresented(_LastPresented);
        }

        /// <summary>
        /// Depth-first walk that lists a parent before its children. Items with no generated
        /// container are skipped along with their subtree, and children of collapsed rows are not
        /// visited. Example: root A expanded with children A1 and A2, then B collapsed, gives [A,
        /// A1, A2, B].
        /// </summary>
        static void CollectRealized(ItemsControl parent, System.Collections.Generic.List<DebugExpressionNode> nodes)
        {
            foreach (var item in parent.Items)
            {
                if (!(parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container) || !(item is DebugExpressionNode node))
                    continue;
                nodes.Add(node);
                if (container.IsExpanded)
                    CollectRealized(container, nodes);
            }
        }

        /// <summary>
        /// Reads the autocomplete preference on every request, so toggling it takes effect without
        /// recreating the provider; it does the same as ModelImpl.TryStartCompletionSession.
        /// </summary>
        private class ExpressionCompletionProvider : ICompletionProvider
        {
            private readonly ModelImpl _Model;

            public ExpressionCompletionProvider(ModelImpl model)
            {
                _Model = model;
            }

            public CompletionSession TryStartCompletionSession(CompletionContext view, string text, ref int caretIndex, char autoCompleteChar)
            {
                return ExpressionResolver.TryResolve(_Model.Preferences.Value.AutoCompleteWatchExpressions, _Model._Debugger, _Model._UseLiveMode, view, text, ref caretIndex, autoCompleteChar);
            }
        }

        public partial class ManagedExpressionSourceContainer : IDisposable, IVisibilityListener
        {
            /// <summary>
            /// Holds one expression source and the collection that receives its expression sets; it
            /// subscribes nothing until UpdateVisibility is called.
            /// </summary>
            public ManagedExpressionSourceContainer(IExpressionSource source, ExpressionCollection collection)
            {
                Source = source;
                _Collection = collection;
            }

            /// <summary>
            /// The handler is always removed first and re-added only when visible, so repeated
            /// calls with true never attach it twice. The check right after attaching picks up
            /// changes made while hidden.
            /// </summary>
            public void UpdateVisibility(bool visible)
            {
                _IsVisible = visible;
                Source.SetVisibilityListener(visible ? this : null);
                Source.ChangeTrackingStateModified -= OnExpressionsChanged;
                if (visible)
                {
                    Source.ChangeTrackingStateModified += OnExpressionsChanged;
                    CheckForChanges();
                }
            }

            void OnExpressionsChanged(object sender, EventArgs args)
            {
                // Guards against an event arriving after _IsVisible was cleared.
                if (_IsVisible)
                    CheckForChanges();
            }

            /// <summary>
            /// A null result means there is nothing to forward. Otherwise the set is passed on only
            /// when it differs from the last one forwarded, so getting the same set twice does not
            /// rebuild the collection.
            /// </summary>
            void CheckForChanges()
            {
                var lex = Source.GetLazyExpressions();
                if (lex == null)
                    return;
                if (lex != _LastProcessedExpressions)
                {
                    _LastProcessedExpressions = lex;
                    _Collection.OnWatchExpressionsChanged(lex);
                }
            }

            /// <summary>
            /// Undoes both hookups made by UpdateVisibility; the source itself is not disposed
            /// here.
            /// </summary>
            public void Dispose()
            {
                Source.ChangeTrackingStateModified -= OnExpressionsChanged;
                Source.SetVisibilityListener(null);
            }
        }

        public partial class ModelImpl : ToolWindowModelBase, IInstanceIdentity, IToolWindow2, IFocusAware, IDisposable, PresetManager.IPresetOwner
        {
            /// <summary>
            /// Column switches that write into the collection's OptionalColumnMask.
            /// </summary>
            public OptionalColumnStates ColumnStates { get; }


            /// <summary>
            /// Both filters belong to the collection; these just expose them for binding.
            /// </summary>
            public ExpressionCollection.FavoritesFilterOption FavoritesFilter => _Collection.FavoritesFilter;
            public ExpressionCollection.TextFilterOption TextFilter => _Collection.BasicFilter;

            public PresetManager PresetManager { get; }

            /// <summary>
            /// The setter passes true, so picking a preset that another window already shows brings
            /// that window forward instead of taking the preset over.
            /// </summary>
            public PresetManager.Preset SelectedPreset
            {
                get => _SelectedPreset;
                set => SetSelectedPreset(value, true);
            }

            /// <summary>
            /// Ignored with a fixed source. When the preset is open in some window, that window's
            /// RequestActivation is raised and PropertyChanged is raised again with _SelectedPreset
            /// unchanged, so the selector goes back to the current preset. Otherwise the outgoing
            /// preset is saved and released, the incoming one is claimed and its column flags are
            /// applied, and then the collection, live mode, title and instance ID follow. A null
            /// value just saves and releases the current preset.
            /// </summary>
            private void SetSelectedPreset(PresetManager.Preset value, bool switchToOpenedInstance)
            {
                if (FixedSource != null)
                    return;

                if (switchToOpenedInstance)
                {
                    var handler = value?.GetOpenedInstance();
                    if (handler != null)
                    {
                        (handler as ModelImpl)?.RequestActivation?.Invoke(handler, EventArgs.Empty);
                        OnPropertyChanged(nameof(SelectedPreset));
                        return;
                    }
                }

                // The favorites filter is cleared on every switch that gets this far.
                FavoritesFilter.Checked = false;
                var oi = _SelectedPreset;
                if (oi != null)
                {
                    // Must run before the collection is switched at the _Collection.SelectedPreset
                    // line, because ExportToSheet reads the expressions the collection still holds
                    // for the old preset.
                    ExportToSheet(oi);
                    oi.SetOpenedInstance(null);
                }
                _SelectedPreset = value;
                if (value != null)
                {
                    _SelectedPreset.SetOpenedInstance(this);
                    // The name is kept separately so DoLoadPreset and Name can work from it even
                    // when no preset object is selected.
                    _SelectedPresetName = _SelectedPreset.Name;
                    ColumnStates.ShowAddressColumn = value.ObsoleteWatchSheetDescriptor.Address;
                    ColumnStates.ShowSizeColumn = value.ObsoleteWatchSheetDescriptor.Size;
                    ColumnStates.ShowTypeColumn = value.ObsoleteWatchSheetDescriptor.Type;
                }

                OnPropertyChanged(nameof(SelectedPreset));
                _Collection.SelectedPreset = value;
                // A null preset or any EngineID other than "LiveMemory" turns live mode off.
                UseLiveMode = value?.EngineID == "LiveMemory";
                TitleChanged?.Invoke(this, EventArgs.Empty);

                // Raised after _SelectedPreset changes, because InstanceID is computed from it.
                UpdateInstanceID();
            }


            public bool IsFixedSource => FixedSource != null;

            /// <summary>
            /// Null unless the window was built around a fixed source container.
            /// </summary>
            IExpressionSource FixedSource => _FixedSourceContainer?.Source;
            public ExtensionHost Extension
            {
                get => _Extension;
                private set => _Extension = value;
            }

            /// <summary>
            /// There is no equality check, so every set pushes the mode to the collection and
            /// raises both notifications. The null-conditional call skips the collection when it is
            /// not set.
            /// </summary>
            public bool UseLiveMode
            {
                get { return _UseLiveMode; }
                set
                {
                    _UseLiveMode = value;
                    _Collection?.SetLiveMemory(_LiveMemory, value);
                    OnPropertyChanged(nameof(UseLiveMode));
                    OnPropertyChanged(nameof(ShowLiveColumn));
                }
            }

            /// <summary>
            /// Shows the extra live column only when not already in live mode, a live memory source
            /// exists and asks to appear in watch windows, and the extension is not a
            /// LiveOverlayExtension. Example: UseLiveMode false, IncludeInWatchWindows true and
            /// Extension null give true.
            /// </summary>
            public bool ShowLiveColumn => !UseLiveMode && (_LiveMemory?.IncludeInWatchWindows ?? false) && !(Extension is LiveOverlayExtension);

            /// <summary>
            /// Null when there is no extension.
            /// </summary>
            public StatusReport OverlayStatus => Extension?.GlobalStatus;
            public OverlayCommand[] OverlayCommands => Extension?.GlobalCommands;
            public BackgroundTasks BackgroundTaskContainer => _Debugger.ContinueJob;

            /// <summary>
            /// MarkUnsaved hands back the preference value to edit, and NotifyValueChanged
            /// announces it. _Preferences_ValueChanged, which Dispose detaches from
            /// Preferences.ValueChanged, then raises this property again.
            /// </summary>
            public bool AutoCompleteExpressions
            {
                get => Preferences.Value.AutoCompleteWatchExpressions;
                set
                {
                    Preferences.MarkUnsaved().AutoCompleteWatchExpressions = value;
                    Preferences.NotifyValueChanged();
                }
            }


            /// <summary>
            /// Text view of the live update interval. Text that int.TryParse accepts, such as
            /// "250", is stored; text it rejects, such as "fast", changes nothing. PropertyChanged
            /// is raised in both cases, so a bound box reads the stored interval back and rejected
            /// text is replaced.
            /// </summary>
            public string LiveWatchUpdatePeriodText
            {
                get { return PopupContext.LiveWatchPreference.Value.UpdateInterval.ToString(); }
                set
                {
                    int newInterval;
                    if (int.TryParse(value, out newInterval))
                    {
                        PopupContext.LiveWatchPreference.MarkUnsaved().UpdateInterval = newInterval;
                        PopupContext.LiveWatchPreference.NotifyValueChanged();
                    }
                    OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
                }
            }
            public string[] SuggestedLiveWatchPeriods { get; }

            private void LiveWatchPreferences_ValueChanged(PreferenceHolder<DravidorDevTools.Debugging.LiveWatchPreferences> sender, PreferenceChangedArgs<DravidorDevTools.Debugging.LiveWatchPreferences> e)
            {
                // Keeps the text box current when the interval is changed from somewhere else.
                OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
            }

            private void FixedSource_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Only the source's Extension change matters here; the window takes over whatever
                // extension the source now has.
                if (e.PropertyName == nameof(Extension))
                    Extension = FixedSource?.Extension;
            }

            private void Ext_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // The extension's property names are matched as literal strings and turned into
                // this model's OverlayStatus and OverlayCommands notifications.
                if (e.PropertyName == "GlobalStatus")
                    OnPropertyChanged(nameof(OverlayStatus));
                if (e.PropertyName == "GlobalCommands")
                    OnPropertyChanged(nameof(OverlayCommands));
            }

            private void _Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
            {
                // Only start and stop events can change the set of debug engines, so other
                // lifecycle events are ignored.
                if (e is DebugLifecycleEventArgs.DebugStartedEvent || e is DebugLifecycleEventArgs.DebugStoppedEvent || e is DebugLifecycleEventArgs.DebugStopped)
                    UpdateLiveEngine();
            }

            private void UpdateLiveEngine()
            {
                // Takes the first engine that is an ExpressionValueItem with a non-null live
                // memory source; the result is null when there are no engines or none qualifies.
                _LiveMemory = _Debugger.DebugEngines?.OfType<ExpressionValueItem>().Select(x => x.GetLiveMemorySource()).Where(x => x != null).FirstOrDefault();
                _Collection.SetLiveMemory(_LiveMemory, UseLiveMode);
                // ShowLiveColumn depends on _LiveMemory, so it is raised again.
                OnPropertyChanged(nameof(ShowLiveColumn));
            }

            private void _Preferences_ValueChanged(PreferenceHolder<DravidorDevTools.Debugging.DebuggerExpressionPreferences> sender, PreferenceChangedArgs<DravidorDevTools.Debugging.DebuggerExpressionPreferences> e)
            {
                _Collection.OnPreferencesChanged();
                OnPropertyChanged(nameof(AutoCompleteExpressions));
            }

            /// <summary>
            /// Handler for PresetManager.PresetListChanged (Dispose detaches it): the selector's
            /// list is refreshed before the remembered preset is reloaded.
            /// </summary>
            private void DoLoadPreset(object sender, EventArgs e)
            {
                OnPropertyChanged(nameof(Presets));
                DoLoadPreset();
            }

            /// <summary>The presets the selector offers.</summary>
            public PresetManager.Preset[] Presets => PresetManager.Presets;

            /// <summary>
            /// While hidden, and not forced, the reload is only flagged; ApplyVisibility or AddItem
            /// runs it later. The preset is found or created by the remembered name, using the
            /// engine ID of the current mode, and "Live Watch" is always set to the live engine. If
            /// a window already has that preset open, the remembered name is dropped and the
            /// current selection stays, so one preset is not claimed by two windows.
            /// </summary>
            private void DoLoadPreset(bool isForceReload = false)
            {
                if (!_IsVisible && !isForceReload)
                {
                    _ReloadPending = true;
                    return;
                }
                _ReloadPending = false;
                if (_SelectedPresetName != null)
                {
                    var sheet = PresetManager.GetOrCreatePreset(_SelectedPresetName, EffectiveEngineID);

                    if (_SelectedPresetName == "Live Watch")
                        sheet.EngineID = "LiveMemory";

                    if (sheet.GetOpenedInstance() != null)
                    {
                        _SelectedPresetName = null;
                        return;
                    }
                    // false, because the opened-instance check has just been made.
                    SetSelectedPreset(sheet, false);
                }
            }

            /// <summary>
            /// A fixed source only needs its container told. Otherwise a reload flagged while
            /// hidden runs now. The collection then gets the presented rows while visible and null
            /// while hidden.
            /// </summary>
            private void ApplyVisibility(bool value)
            {
                _IsVisible = value;
                if (_FixedSourceContainer != null)
                    _FixedSourceContainer.UpdateVisibility(value);
                else if (value && _ReloadPending)
                    DoLoadPreset();

                _Collection.OnNodesPresentedChanged(value ? _PresentedNodes : null);
            }

            /// <summary>
            /// Event handlers are detached first. SetSelectedPreset(null) then saves and releases
            /// the current preset, and it must come before _Collection.Dispose because
            /// ExportToSheet reads the collection.
            /// </summary>
            public override void Dispose()
            {
                if (FixedSource != null)
                    FixedSource.PropertyChanged -= FixedSource_PropertyChanged;
                Extension = null;
                PopupContext.LiveWatchPreference.ValueChanged -= LiveWatchPreferences_ValueChanged;
                _Debugger.DebugLifecycleEvent -= _Debugger_DebugLifecycleEvent;
                _FixedSourceContainer?.Dispose();
                Preferences.ValueChanged -= _Preferences_ValueChanged;
                PresetManager.PresetListChanged -= DoLoadPreset;
                SetSelectedPreset(null, false);
                _Collection.Dispose();
                base.Dispose();
            }


            /// <summary>
            /// A fixed source is read-only, so deletes are ignored.
            /// </summary>
            public void DeleteNodes(DebugExpressionNode[] nodes)
            {
                if (IsFixedSource)
                    return;
                _Collection.DeleteNodes(nodes);
            }

            /// <summary>
            /// Examples: a fixed source with a null name gives "Expressions", preset "Default"
            /// gives "Watch", preset "Motors" gives "Watch - Motors".
            /// </summary>
            public string Name
            {
                get
                {
                    var ex = FixedSource;
                    if (ex != null)
                        return ex.Name ?? "Expressions";
                    else if (_SelectedPresetName == "Default")
                        return "Watch";
                    else if (_SelectedPresetName == "Live Watch")
                        return "Live Watch";
                    else
                        return $"Watch - {_SelectedPresetName}";
                }
            }


            public object Icon => PortableDebugToolWindowType.Watch;

            public object Control => _Control;

            public ObservableTree<DebugExpressionNode> Tree => _Collection.Tree;

            public DebuggerUI DebuggerGUI => _Debugger.GUIContext;

            /// <summary>
            /// Going through ApplyVisibility means the collection gets the rows only while visible;
            /// the fixed-source and pending-reload steps also run again.
            /// </summary>
            internal void OnNodesPresented(DebugExpressionNode[] nodes)
            {
                _PresentedNodes = nodes;
                ApplyVisibility(_IsVisible);
            }

            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;


            public event TypedEventHandler<IToolWindow2, ToolWindowEventArgs> InstanceIDChanged;
            public DateTime LastActivationTime { get; private set; }

            /// <summary>
            /// Null with no preset and for the Default preset; see ComputeWindowInstanceID.
            /// </summary>
            public string InstanceID
            {
                get
                {
                    if (_SelectedPreset != null)
                        return ComputeWindowInstanceID(_SelectedPreset);
                    else
                        return null;
                }
            }

            public void OnFocusStateChanged(FocusState copyFlags)
            {
                // Any focus state other than None stamps the local time.
                if (copyFlags != FocusState.None)
                    LastActivationTime = DateTime.Now;
            }

            /// <summary>
            /// "LiveMemory" in live mode, otherwise null. It is used when presets are created or
            /// loaded, stored by ExportToSheet, and compared by IsCompatibleEngineID.
            /// </summary>
            private string EffectiveEngineID => !_UseLiveMode ? null : "LiveMemory";

            internal void CreateNewPreset(bool isLive)
            {
                // false, because a freshly created preset cannot be open in another window yet.
                SetSelectedPreset(PresetManager.CreateNewPreset(isLive ? "LiveMemory" : null), false);
            }

            /// <summary>
            /// A cancelled dialog returns null and changes nothing. After a rename the title and
            /// instance ID are raised again because both come from the name; for example "A" to "B"
            /// moves InstanceID from "preset:A" to "preset:B".
            /// </summary>
            internal void RenamePreset()
            {
                var prs = SelectedPreset;
                if (prs != null)
                {
                    var name = _GUIService.InputBox.ShowInputDialog("Rename preset", "Enter the new preset name:", prs.Name);
                    if (name != null)
                    {
                        prs.Rename(name);
                        _SelectedPresetName = name;
                        TitleChanged?.Invoke(this, EventArgs.Empty);
                        UpdateInstanceID();
                    }
                }
            }

            private string ComputeWindowInstanceID(PresetManager.Preset preset)
            {
                // Examples: "Default" gives null, the same ID a window with no preset has;
                // "Motors" gives "preset:Motors".
                return (preset.Name == "Default") ? null : "preset:" + preset.Name;
            }

            private void UpdateInstanceID()
            {
                InstanceIDChanged?.Invoke(this, new ToolWindowEventArgs(InstanceID));
            }

            /// <summary>
            /// Writes the collection's contents, the three column flags and the engine of the
            /// current mode into the preset. SetSelectedPreset calls it for the outgoing preset.
            /// </summary>
            public void ExportToSheet(PresetManager.Preset sheet)
            {
                _Collection.ExportToSheet(sheet);
                sheet.ObsoleteWatchSheetDescriptor.Address = ColumnStates.ShowAddressColumn;
                sheet.ObsoleteWatchSheetDescriptor.Size = ColumnStates.ShowSizeColumn;
                sheet.ObsoleteWatchSheetDescriptor.Type = ColumnStates.ShowTypeColumn;
                sheet.EngineID = EffectiveEngineID;
            }

            public void OpenSheetExternally(PresetManager.Preset sheet)
            {
                // Asks the host for another window keyed by the preset's instance ID; for Default
                // that key is null.
                _RequestAnotherWindow?.Invoke(ComputeWindowInstanceID(sheet));
            }

            /// <summary>
            /// Nothing happens unless the user confirms; a null Expressions makes the count appear
            /// empty in the message. A window showing the preset is asked to close before the
            /// preset is disposed. When no presets remain, "Default" is loaded, which
            /// GetOrCreatePreset creates, though the load is deferred while this window is hidden.
            /// </summary>
            public void DeleteSheet(PresetManager.Preset sheet)
            {
                var msg = $"Do you want to delete the '{sheet.Name}' preset containing {sheet.Expressions?.Count} items?";
                if (!_GUIService.CommonMessageBox.Show(msg, CommonMessageBoxImageType.WarningOKCancel))
                    return;
                var h = sheet.GetOpenedInstance();
                if (h != null)
                    (h as ModelImpl)?.RequestClose?.Invoke(h, EventArgs.Empty);
                sheet.Dispose();
                if (PresetManager.Presets.Length == 0)
                {
                    _SelectedPresetName = "Default";
                    DoLoadPreset();
                }
            }

            public void GoToDefinition(DebugExpressionNode node)
            {
                if (node == null)
                    return;
                // Macro nodes have no definition to go to.
                if (node.IsMacro)
                    return;
                DebugExpressionMenuBuilder.GoToDefinition(_Debugger, node, _GUIService);
            }

            /// <summary>
            /// Stock items come first; the loop scans from the end for the last separator and
            /// inserts two submenus at its place. Because i is advanced after each insert, stock
            /// [A, B, Sep, C] becomes [A, B, Expand/Collapse, Copy/Export, Sep, C]. Without a
            /// separator nothing is added, and the break stops after one insertion.
            /// </summary>
            public void RebuildContextMenu(ContextMenu menu)
            {
                _ContextMenu.BuildContextMenu(menu, Tree.GetSelectedItem(), _GUIService, null);
                for (int i = menu.Items.Count - 1; i >= 0; i--)
                {
                    if (menu.Items[i] is Separator)
                    {
                        var expandMenu = new MenuItem { Header = "Expand/Collapse" };
                        var node = Tree.GetSelectedItem();
                        if (node != null)
                        {
                            // Each recursive expand or collapse runs inside a DeferUpdates scope
                            // that ends with the using block.
                            expandMenu.Items.Add(MakeSimpleItem($"Expand '{node.Name}' recursively", () => { using (Tree.DeferUpdates(false)) node.ExpandOrCollapseRecursively(true); }));
                            expandMenu.Items.Add(MakeSimpleItem($"Collapse '{node.Name}' recursively", () => { using (Tree.DeferUpdates(false)) node.ExpandOrCollapseRecursively(false); }));
                        }

                        expandMenu.Items.Add(MakeSimpleItem("Collapse all recursively", () => { using (Tree.DeferUpdates(false)) foreach (var n in Tree.Nodes) n.ExpandOrCollapseRecursively(false); }));
                        menu.Items.Insert(i++, expandMenu);

                        var copyMenu = new MenuItem { Header = "Copy/Export" };
                        var node2 = Tree.GetSelectedItem();
                        if (node2 != null)
                        {
                            // Clipboard.SetText rejects null, so a missing value is copied as an
                            // empty string.
                            copyMenu.Items.Add(MakeSimpleItem("Copy Value", () => System.Windows.Clipboard.SetText(node2.ValueText ?? "")));
                            copyMenu.Items.Add(MakeSimpleItem("Copy Values Recursively", () => { var sb = new StringBuilder(); node2.AppendToStringBuilder(sb, 0); System.Windows.Clipboard.SetText(sb.ToString()); }));
                        }
                        // Every root is written into one builder starting at level 0, so the whole
                        // tree goes to the clipboard in a single string.
                        copyMenu.Items.Add(MakeSimpleItem("Copy All Values Recursively", () => { var sb = new StringBuilder(); foreach (var n in Tree.Nodes) n.AppendToStringBuilder(sb, 0); System.Windows.Clipboard.SetText(sb.ToString()); }));
                        menu.Items.Insert(i++, copyMenu);
                        break; //Insert after the stock menu.
                    }
                }
            }

            public void AddItem(WatchExpressionRequest item, WatchRequestSink tx)
            {
                // A reload held back while hidden is forced first, so the expression lands in the
                // preset this window is meant to show.
                if (_ReloadPending)
                    DoLoadPreset(true);
                // New expressions go into the placeholder row at the end of an editable collection
                // (a new one follows it). A fixed read-only source has none, and an exception is thrown.
                _Collection.EnsurePlaceholder();
                // The last placeholder root that takes custom children receives the expression.
                var node = Tree.Nodes.LastOrDefault(x => x.IsPlaceholder() && x.IsRootAllowingCustomChildren) ?? throw new Exception("Watch collection is not editable");
                node.SetExpession(item.Expression, item.PreprocessedExpressionIfDifferent);
                // Called again because filling the placeholder used it up, so the next addition
                // has a row to go into.
                _Collection.EnsurePlaceholder();
            }

            /// <summary>
            /// Same lookup as the completion provider, reading the preference through this model.
            /// </summary>
            public CompletionSession TryStartCompletionSession(CompletionContext view, string text, ref int caretIndex, char autoCompleteChar)
            {
                return ExpressionResolver.TryResolve(Preferences.Value.AutoCompleteWatchExpressions, _Debugger, _UseLiveMode, view, text, ref caretIndex, autoCompleteChar);
            }

            public void ExpandDeepMatches() => _Collection.ExpandDeepMatches();

            /// <summary>
            /// True only when the engine ID matches the current mode: null for normal mode,
            /// "LiveMemory" for live mode.
            /// </summary>
            public bool IsCompatibleEngineID(string engineID) => EffectiveEngineID == engineID;

            public partial class OptionalColumnStates : NotifyPropertyChangedImpl
            {
                /// <summary>
                /// Each setter returns early when the value is unchanged, so there is no event and
                /// the mask is left alone; otherwise it sets or clears one ColumnFlags bit.
                /// UpdateCollection applies all three at once: Type on, Address off and Size on
                /// sets Type and Size, clears Address, and keeps any other bits.
                /// </summary>
                public OptionalColumnStates(ExpressionCollection col)
                {
                    _Collection = col;
                }


                public void UpdateCollection()
                {
                    if (ShowTypeColumn)
                        _Collection.OptionalColumnMask |= ColumnFlags.Type;
                    else
                        _Collection.OptionalColumnMask &= ~ColumnFlags.Type;

                    if (ShowAddressColumn)
                        _Collection.OptionalColumnMask |= ColumnFlags.Address;
                    else
                        _Collection.OptionalColumnMask &= ~ColumnFlags.Address;

                    if (ShowSizeColumn)
                        _Collection.OptionalColumnMask |= ColumnFlags.Size;
                    else
                        _Collection.OptionalColumnMask &= ~ColumnFlags.Size;
                }

                public bool ShowTypeColumn
                {
                    get { return _ShowTypeColumn; }
                    set
                    {
                        if (_ShowTypeColumn == value)
                            return;
                        _ShowTypeColumn = value;
                        OnPropertyChanged(nameof(ShowTypeColumn));
                        if (value)
                            _Collection.OptionalColumnMask |= ColumnFlags.Type;
                        else
                            _Collection.OptionalColumnMask &= ~ColumnFlags.Type;
                    }
                }

                public bool ShowAddressColumn
                {
                    get { return _ShowAddressColumn; }
                    set
                    {
                        if (_ShowAddressColumn == value)
                            return;
                        _ShowAddressColumn = value;
                        OnPropertyChanged(nameof(ShowAddressColumn));
                        if (value)
                            _Collection.OptionalColumnMask |= ColumnFlags.Address;
                        else
                            _Collection.OptionalColumnMask &= ~ColumnFlags.Address;
                    }
                }

                public bool ShowSizeColumn
                {
                    get { return _ShowSizeColumn; }
                    set
                    {
                        if (_ShowSizeColumn == value)
                            return;
                        _ShowSizeColumn = value;
                        OnPropertyChanged(nameof(ShowSizeColumn));
                        if (value)
                            _Collection.OptionalColumnMask |= ColumnFlags.Size;
                        else
                            _Collection.OptionalColumnMask &= ~ColumnFlags.Size;
                    }
                }

            }
        }

        public ModelImpl Model { get; }

        private void TreeBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete typed inside a TextBox edits text and must not remove rows.
            if (e.Key != Key.Delete || e.OriginalSource is TextBox)
                return;
            try
            {
                // Only selected nodes that can be deleted are used, and the placeholder row is
                // always excluded.
                var nodes = Model.Tree.GetAllSelectedItems()?.ArrayWhere(x => x.AllowsDelete);
                if (nodes != null && nodes.Length > 0)
                {
                    Model.DeleteNodes(nodes);
                    // Marked handled only when something was actually deleted.
                    e.Handled = true;
                }
            }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void TreeBox_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Keeps the model's selection in step with the view; values that are not nodes become
            // null.
            Model.Tree.Select(e.NewValue as DebugExpressionNode);
        }

        /// <summary>Enter in a name box evaluates the typed expression; Escape puts back the old one.</summary>
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox box))
                return;
            if (e.Key == Key.Enter)
            {
                // Pushes the edited text through the binding.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Reloads the text from the bound source, dropping the edit.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                e.Handled = true;
            }
        }

        private void CreateNewPreset_Click(object sender, RoutedEventArgs e)
        {
            try { Model.CreateNewPreset(false); }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void RenamePreset_Click(object sender, RoutedEventArgs e)
        {
            try { Model.RenamePreset(); }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preset bound to the clicked element, such as an entry in the preset list,
                // comes first; otherwise the current preset is used.
                var sheet = (sender as FrameworkElement)?.DataContext as PresetManager.Preset ?? Model.SelectedPreset;
                if (sheet != null)
                    Model.DeleteSheet(sheet);
            }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void OpenPresetExternally_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sheet = (sender as FrameworkElement)?.DataContext as PresetManager.Preset ?? Model.SelectedPreset;
                if (sheet != null)
                    Model.OpenSheetExternally(sheet);
            }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void WatchValueCell_ShowDetailRequested(WatchValueCell sender, DetailRequestEventArgs e)
        {
            // The popup is given the grid as its host; no reference to it is kept here.
            new FloatingDetailPopup(sender, e.Request, new PopupHost(grid), Model.PopupContext);
        }

        private void RefreshItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the clicked row's node is evaluated again.
                if ((sender as FrameworkElement)?.DataContext is DebugExpressionNode node)
                    node.Update();
            }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void CreateNewLivePreset_Click(object sender, RoutedEventArgs e)
        {
            try { Model.CreateNewPreset(true); }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void HyperTreeGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the selected row, not the row under the pointer.
            try { Model.GoToDefinition(Model.Tree.GetSelectedItem()); }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        /// <summary>Enter in the filter box expands the rows whose loaded children match it.</summary>
        private void FilterBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            try { Model.ExpandDeepMatches(); }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }

        private void GlobalCommand_Click(object sender, RoutedEventArgs e)
        {
            // The command comes from the clicked element's DataContext; any other DataContext does
            // nothing.
            try { ((sender as FrameworkElement)?.DataContext as OverlayCommand)?.SubmitCommand(); }
            catch (Exception ex) { ErrorReporter2.ShowException(this, ex); }
        }
    }
}
