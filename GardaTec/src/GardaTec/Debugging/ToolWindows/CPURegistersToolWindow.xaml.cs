/*
 * Shows the CPU registers of the debugger's current frame as a tree of register groups, with
 * favorites, changed-only and nearby filters layered on a text filter. The control hands its
 * context menu, view filter, selection and on-screen rows to the nested model. The model listens
 * to debugger, preference and auto-watch events only while visible. It loads registers through the
 * active frame's CPURegistersLoaded event, rebuilding the group nodes on each load while reusing
 * register nodes by name, and compares values against a per-scope baseline to mark changes. Each
 * register node exposes its value through an adapter wrapped in a synthetic expression inside a
 * shared expression collection, and favorites are kept as names in workspace preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using DravidorDevTools.Debugging;
using Dravidor.Core.BinaryFiles;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.Core.Tasks;

namespace GardaTec.Debugging.ToolWindows
{
    public partial class CPURegistersToolWindow : UserControl
    {
        /// <summary>
        /// The model is supplied from outside and assigned before InitializeComponent, so the
        /// property is already set while the markup initializes.
        /// </summary>
        public CPURegistersToolWindow(ModelImpl model)
        {
            Model = model;
            InitializeComponent();

            // Each time the tree's context menu is bound, the model fills it for the current
            // selection.
            ContextMenuBinder.BindContextMenu(treeBox, e => Model.RebuildContextMenu(e));

            // The filters (favorites, changed, nearby) decide which groups and registers show: a
            // group shows while it or one of its registers passes them.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(Model.Tree.Nodes);
            // The view filters the root collection, so these items are the groups. Anything that
            // is not a RegisterNodeBase is always hidden.
            view.Filter = o => o is ModelImpl.RegisterNodeBase n && (Model.Tree.IsShown(n) || n.VisibleChildren.Length > 0);
            // The refresh is queued on the dispatcher. Each node recomputes its VisibleChildren
            // before the view re-runs the predicate above, because the predicate reads
            // VisibleChildren and would otherwise see the old filter result.
            Model.Tree.FiltersChanged += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var n in Model.Tree.Nodes)
                    n.OnFiltersChanged();
                view.Refresh();
            }));
            // LayoutUpdated fires on every layout pass. ReportPresentedNodes drops passes whose
            // on-screen rows are unchanged.
            treeBox.LayoutUpdated += (s, e) => ReportPresentedNodes();
        }

        public ModelImpl Model { get; }

        public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware, IDisposable
        {
            /// <summary>
            /// Builds the standard expression menu for the selected register, or with a null
            /// expression when a group or nothing is selected. It then walks the items from the end
            /// and inserts "Copy All" just before the last separator. For example, [A, Sep, B]
            /// becomes [A, Copy All, Sep, B]. A menu with no separator gets no Copy All item.
            /// </summary>
            public void RebuildContextMenu(ContextMenu menu)
            {
                _ContextMenu.BuildContextMenu(menu, (Tree.GetSelectedItem() as RegisterNode)?.SyntheticExpression, _GUIService, null);

                for (int i = menu.Items.Count - 1; i >= 0; i--)
                    if (menu.Items[i] is Separator)
                    {
                        var copyAll = new MenuItem { Header = "Copy All" };
                        copyAll.Click += (s, e) =>
                        {
                            // Every group writes its own line and then its registers, taken from
                            // the full child lists rather than the filtered view.
                            var all = new ExpressionNodeExporter();
                            foreach (var n in Tree.Nodes)
                                n.Export(all);
                            // Clipboard.SetText rejects null, so an empty export is copied as an
                            // empty string.
                            System.Windows.Clipboard.SetText(all.GetResult() ?? "");
                        };
                        menu.Items.Insert(i++, copyAll);
                        break;
                    }
            }

            public ObservableTree<RegisterNodeBase> Tree { get; }

            public FavoriteFilter FavoritesFilter { get; }
            public ChangedFilter ChangedValuesFilter { get; }
            public NearbyFilter NearbyExpressionsFilter { get; }

            /// <summary>
            /// Every assignment raises PropertyChanged, even when the value does not change.
            /// </summary>
            public bool IsStale
            {
                get => _IsStale;
                private set { _IsStale = value; OnPropertyChanged(nameof(IsStale)); }
            }

            /// <summary>
            /// Queried from the debugger on each read; nothing is cached here.
            /// </summary>
            public RegisterSetList RegisterSets => _Debugger.GetCurrentRegisterSets();

            /// <summary>
            /// Ignored while hidden, because ApplyVisibility imports favorites on show anyway. A
            /// loaded chunk replaces the favorites with the stored ones, and a chunk update writes
            /// the current favorites back into the chunk.
            /// </summary>
            void _WorkspacePreferences_ChunkEvent(IPageCollectionSource<WorkspaceLevelDebugPreferences> sender, ChunkEvent<WorkspaceLevelDebugPreferences> e)
            {
                if (!_IsVisible)
                    return;

                if (e is ChunkEvent<WorkspaceLevelDebugPreferences>.LoadedChunk)
                    ImportPreferences();
                else if (e is ChunkEvent<WorkspaceLevelDebugPreferences>.ChunkUpdate)
                    ExportPreferences();
            }

            /// <summary>
            /// Clears first, so names removed from the preferences stop being favorites. A missing
            /// chunk, section or list anywhere along the chain leaves the favorites empty.
            /// </summary>
            void ImportPreferences()
            {
                _FavoriteRegistersOrGroups.Clear();
                foreach (var s in _WorkspacePreferences?.FindEffectiveChunk()?.CPURegisters?.FavoriteRegisters ?? new string[0])
                    _FavoriteRegistersOrGroups.Add(s);
            }

            /// <summary>
            /// Writes only when the effective chunk already has a CPURegisters section. It never
            /// creates one, so favorites are not persisted without it.
            /// </summary>
            void ExportPreferences()
            {
                if (_WorkspacePreferences?.FindEffectiveChunk()?.CPURegisters != null)
                    _WorkspacePreferences.FindEffectiveChunk().CPURegisters.FavoriteRegisters = _FavoriteRegistersOrGroups.ToArray();
            }

            /// <summary>
            /// Does nothing when the state does not change, so handlers are never attached twice.
            /// On show it subscribes first and then refreshes favorites, expression settings, the
            /// nearby list and the active frame. On hide it saves favorites, detaches, and drops
            /// the frame, which also empties the tree. _IsVisible changes only at the end, so
            /// anything these steps trigger still sees the previous visibility.
            /// </summary>
            void ApplyVisibility(bool isVisible)
            {
                if (_IsVisible == isVisible)
                    return;
                else if (isVisible)
                {
                    _Debugger.ExecutionStateChanged += _Debugger_DebugContextEvent;
                    _Debugger.DebugLifecycleEvent += _Debugger_DebugLifecycleEvent;
                    Preferences.ValueChanged += _Preferences_ValueChanged;
                    if (_AutoWatch != null)
                        _AutoWatch.UnevaluatedExpressionsChanged += _AutoWatch_UnevaluatedExpressionsChanged;

                    ImportPreferences();
                    // The handler ignores its arguments, so calling it directly with null just
                    // forces a resync of the expression settings.
                    _Preferences_ValueChanged(Preferences, null);
                    UpdateNearbyExpressions();
                    SetActiveFrame(_Debugger.GetActiveFrame());
                }
                else
                {
                    ExportPreferences();
                    _Debugger.ExecutionStateChanged -= _Debugger_DebugContextEvent;
                    _Debugger.DebugLifecycleEvent -= _Debugger_DebugLifecycleEvent;
                    Preferences.ValueChanged -= _Preferences_ValueChanged;
                    if (_AutoWatch != null)
                        _AutoWatch.UnevaluatedExpressionsChanged -= _AutoWatch_UnevaluatedExpressionsChanged;
                    SetActiveFrame(null);
                }

                _IsVisible = isVisible;
            }

            /// <summary>
            /// Called whenever the auto-watch's set of unevaluated expressions changes.
            /// </summary>
            void _AutoWatch_UnevaluatedExpressionsChanged(object sender, EventArgs e)
            {
                UpdateNearbyExpressions();
            }

            /// <summary>
            /// Replaces the nearby list with the auto-watch's nearest expressions, or with an empty
            /// list when there is no auto-watch. NearbyFilter compares these texts with register
            /// names.
            /// </summary>
            private void UpdateNearbyExpressions()
            {
                _NearbyExpressions.Clear();

                foreach (var request in _AutoWatch?.GetNearestExpressions() ?? new WatchExpressionRequest[0])
                    _NearbyExpressions.Add(request.Expression);

                // Fires FilterChanged without touching ShowNearbyOnly, so the tree re-filters
                // against the new list.
                NearbyExpressionsFilter.TriggerUpdate();
            }

            /// <summary>
            /// On start or stop, everything from the old session is dropped and all three filters
            /// are switched off, each of which raises FilterChanged. After that, favorites are
            /// loaded on start and saved on stop.
            /// </summary>
            void _Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
            {
                if (e is DebugLifecycleEventArgs.DebugStartedEvent || e is DebugLifecycleEventArgs.DebugStopped)
                {
                    // The expression collection is cleared together with _ExpressionNodes. The
                    // next load then builds new RegisterNodes, each of which adds a fresh
                    // synthetic expression, so old entries would otherwise pile up.
                    Tree.Nodes.Clear();
                    _Collection.GetCollectionFromGUIThread().Nodes.Clear();
                    _ExpressionNodes.Clear();
                    _LastValues.Clear();
                    FavoritesFilter.ShowFavoritesOnly = false;
                    ChangedValuesFilter.ShowChangedOnly = false;
                    NearbyExpressionsFilter.ShowNearbyOnly = false;
                }

                if (e is DebugLifecycleEventArgs.DebugStartedEvent)
                    ImportPreferences();

                if (e is DebugLifecycleEventArgs.DebugStopped)
                    ExportPreferences();
            }

            /// <summary>
            /// A changed expression preference resyncs the settings of the synthetic expressions in
            /// the shared collection.
            /// </summary>
            void _Preferences_ValueChanged(PreferenceHolder<DebuggerExpressionPreferences> sender, PreferenceChangedArgs<DebuggerExpressionPreferences> e)
            {
                _Collection.ResyncExpressionSettingsFromGUIThread();
            }

            private void _Debugger_DebugContextEvent(object sender, DisassemblyStateArgs e)
            {
                // Without a current frame (the program runs, or the session ended), the tree keeps
                // its last contents and is only marked stale. It is cleared again on the next
                // successful load. Any other change of the stop (a new stop, another frame or
                // thread selected) loads the registers of the now current frame.
                var frame = _Debugger.GetActiveFrame();
                if (frame == null || e is DisassemblyStateArgs.SessionStopped)
                    IsStale = true;
                else
                    SetActiveFrame(frame);
            }

            /// <summary>
            /// Returns early for the same frame, so repeated stops on one frame neither reload nor
            /// bump the generation.
            /// </summary>
            private void SetActiveFrame(DebugFrame frame)
            {
                if (frame == _ActiveFrame)
                    return;

                // The old frame is detached and its LoadCPURegisters flag cleared, so it stops
                // loading registers for this window.
                if (_ActiveFrame != null)
                {
                    _ActiveFrame.CPURegistersLoaded -= Frame_CPURegistersLoaded;
                    _ActiveFrame.SetFlags(_ActiveFrame.GetFlags() & ~FrameFlags.LoadCPURegisters);
                }
                // The frame generation advances unless the new frame counts as the same scope as
                // the old one. Staying in the same scope keeps the change-highlight baseline;
                // leaving it starts a new one on the next load.
                if (frame == null || !frame.IsSameScope(_ActiveFrame))
                    _FrameGeneration++;

                _ActiveFrame = frame;

                if (_ActiveFrame != null)
                {
                    _ActiveFrame.CPURegistersLoaded += Frame_CPURegistersLoaded;
                    // Setting LoadCPURegisters asks the frame to load registers, and the
                    // subscription above receives the result.
                    _ActiveFrame.SetFlags(_ActiveFrame.GetFlags() | FrameFlags.LoadCPURegisters);
                }
                // Runs the load handler right away to show whatever the frame already has. With a
                // null frame, or registers not yet available, the tree is left empty until
                // CPURegistersLoaded fires.
                Frame_CPURegistersLoaded(_ActiveFrame, EventArgs.Empty);
            }

            /// <summary>
            /// Reads from _ActiveFrame rather than the sender, so a late event from a detached
            /// frame still shows the current frame. With no registers the method returns inside the
            /// using block. The tree stays empty, and IsStale, the snapshot and the reload
            /// generation are left unchanged.
            /// </summary>
            private void Frame_CPURegistersLoaded(object sender, EventArgs e)
            {
                var registers = _ActiveFrame?.GetCPURegisters();
                using (Tree.DeferUpdates(false))
                {
                    Tree.Nodes.Clear();
                    if (registers == null)
                        return;

                    var currentValues = new Dictionary<string, string>();
                    // True when no scope change happened since _LastValues was recorded. Each
                    // register is then compared against those recorded values, which are kept
                    // rather than replaced.
                    bool hasSameFrame = _FrameGeneration == _FrameGenerationForLastValues;

                    foreach (var r in registers.RegisterSets)
                    {
                        foreach (var f in r.Registers)
                            currentValues[f.Name] = f.Value;

                        // Groups are built while _LastValues still holds the old baseline, so a
                        // first load in a new scope marks registers that differ from the previous
                        // scope. For example, R0 was 1 and is now 5, so R0 is marked changed.
                        Tree.Nodes.Add(new RegisterGroupNode(r, this, _LastValues, _Collection, _ReloadGeneration, hasSameFrame));
                    }

                    // Only a new scope replaces the baseline. Later loads in the same scope keep
                    // comparing with the values from that scope's first load, not with the
                    // previous load.
                    if (!hasSameFrame)
                    {
                        _FrameGenerationForLastValues = _FrameGeneration;
                        _LastValues.Clear();
                        foreach (var kv in currentValues)
                            _LastValues[kv.Key] = kv.Value;
                    }
                }

                IsStale = false;
                UpdateAnalyzedState(registers);

                // Nodes built by the next load carry this higher number, which ToString shows next
                // to the register name.
                _ReloadGeneration++;
            }

            public ExecutionSnapshot2 StateSnapshot
            {
                get { return _StateSnapshot; }
                private set { _StateSnapshot = value; OnPropertyChanged("StateSnapshot"); }
            }

            /// <summary>
            /// Asks each debug engine that implements IRegisterAnalyzer in turn, and the first
            /// non-null snapshot wins. When none returns one, the snapshot is cleared to null.
            /// </summary>
            private void UpdateAnalyzedState(IFrameDetails registers)
            {
                ExecutionSnapshot2 newValue = null;
                foreach (var h in _Debugger.DebugEngines ?? new DebuggerService[0])
                {
                    if (h is IRegisterAnalyzer analyzer)
                    {
                        var cs = analyzer.GetSnapshot(registers);
                        if (cs != null)
                        {
                            newValue = cs;
                            break;
                        }
                    }
                }
                StateSnapshot = newValue;
            }

            /// <summary>
            /// Applies the state to each root group inside one deferred update, so the tree
            /// refreshes once rather than per group.
            /// </summary>
            public void UpdateExpansionRecursively(bool newValue)
            {
                using (Tree.DeferUpdates(false))
                {
                    foreach (var rr in Tree.Nodes)
                        rr.SetIsExpandedFromGUIThread(newValue, ExpandSource.Programmatic);
                }
            }

            /// <summary>
            /// Hides first, so favorites are exported and debugger handlers detached before the
            /// preferences subscription goes away.
            /// </summary>
            public override void Dispose()
            {
                ApplyVisibility(false);

                if (_WorkspacePreferences != null)
                    _WorkspacePreferences.ChunkEvent -= _WorkspacePreferences_ChunkEvent;

                base.Dispose();
            }

            public string Name => "CPU Registers";

            public object Icon => null;

            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;

            /// <summary>
            /// Receives only register rows that currently have a container on screen.
            /// </summary>
            internal void OnLayoutPassCompleted(RegisterNode[] presentedItems)
            {
                _Collection.UpdateAllPresentedRootExpressions(DataExtensions.ArraySelect(presentedItems, e => e.SyntheticExpression)); //We don't want to update hidden values until they are visible to save backend calls
            }

            public void OnFocusStateChanged(FocusState state)
            {
            }

            public object Control => _Control;

            public abstract partial class RegisterNodeBase : TreeNodeBase<RegisterNodeBase>
            {
                /// <summary>
                /// The generation is the model's reload counter at the time the node is built.
                /// </summary>
                protected RegisterNodeBase(ModelImpl outerModel, int generation) : base(null)
                {
                    _OuterModel = outerModel;
                    _Generation = generation;
                }

                public virtual DebugExpressionNode SyntheticExpression { get; }
                public override string ToString()
                {
                    return $"{Name} (gen#{_Generation})";
                }
            }

            public partial class RegisterGroupNode : RegisterNodeBase, IRegisterGroupNode
            {
                /// <summary>
                /// Writes "Name:" and then each child's line inside an indented scope.
                /// </summary>
                internal override void Export(ExpressionNodeExporter dest)
                {
                    dest.AddLine(_GroupName + ":");
                    using (dest.StartIndentedScope())
                    {
                        foreach (var c in GetChildren())
                            c.Export(dest);
                    }
                }

                /// <summary>
                /// Reuses a register node by name from model._ExpressionNodes, so a register keeps
                /// its synthetic expression across loads. A register seen for the first time is
                /// never marked changed, because it has no old value.
                /// </summary>
                public RegisterGroupNode(RegisterGroupData set, ModelImpl model, Dictionary<string, string> lastValues, ExpressionCollection collection, int generation, bool isSameFrame) : base(model, generation)
                {
                    _GroupName = set.Name;
                    foreach (var f in set.Registers)
                    {
                        bool isRecentlyChanged = lastValues.TryGetValue(f.Name, out var old) && old != f.Value;
                        if (model._ExpressionNodes.TryGetValue(f.Name, out var same))
                        {
                            same.AttachNewValue(f, isRecentlyChanged, generation, isSameFrame);
                            GetChildren().Add(same);
                        }
                        else
                        {
                            var node = new RegisterNode(f, model, collection, generation, isRecentlyChanged);
                            model._ExpressionNodes[f.Name] = node;
                            GetChildren().Add(node);
                        }
                    }
                }

                public override string Name => _GroupName;
                public override bool HasChildren => true;

                /// <summary>
                /// Favorites for groups and registers share one set of names, so a group and a
                /// register with the same name share their favorite state.
                /// </summary>
                public override bool IsFavorite
                {
                    get => _OuterModel._FavoriteRegistersOrGroups.Contains(_GroupName);
                    set
                    {
                        if (value)
                            _OuterModel._FavoriteRegistersOrGroups.Add(_GroupName);
                        else
                            _OuterModel._FavoriteRegistersOrGroups.Remove(_GroupName);
                        OnPropertyChanged(nameof(IsFavorite));
                    }
                }
            }
            public partial class RegisterNode : RegisterNodeBase
            {
                private partial class ExpressionAdapter : DebugValue
                {
                    public string Name => _Name;
                    public string Type => null;

                    public ValueInfo Value => _Value;

                    public FieldFlags RequestedFields { get; set; }

                    public ChildrenCollection Children => null;

                    public event EventHandler<NodeChangedEventArgs> Changed;

                    /// <summary>
                    /// A value is editable only when the register has a handle, because writes go
                    /// through that handle.
                    /// </summary>
                    public ExpressionAdapter(RegisterEntryData value, bool isRecentlyChanged, DebuggerSession debugger, ErrorReporter2 dataModel)
                    {
                        _Name = value.Name;
                        _Handle = value.Handle;
                        _Value = CreateValue(value.Value, _Handle != null);
                        _Debugger = debugger;
                        _GUIService = dataModel;
                    }

                    /// <summary>The value of a register shown as a decimal or 0x-prefixed hexadecimal integer; null for any other text.</summary>
                    static ulong? ParseInteger(string text)
                    {
                        text = text?.Trim();
                        if (string.IsNullOrEmpty(text))
                            return null;
                        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                            return ulong.TryParse(text.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var hex) ? hex : null;
                        if (ulong.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var dec))
                            return dec;
                        if (long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var signed))
                            return unchecked((ulong)signed);
                        return null;
                    }

                    /// <summary>
                    /// Hex text gets 4 bits per digit after the prefix, so "0xFF" becomes 8 bits
                    /// and "0x0000FFFF" 32 bits. Other integers get 32 bits. Any other text is
                    /// shown as it came.
                    /// </summary>
                    ValueInfo CreateValue(string formattedString, bool isEditable)
                    {
                        var integral = ParseInteger(formattedString);
                        // ParseInteger trims but this check does not, so " 0x1F" parses to 31 yet
                        // takes the 32-bit path below.
                        if (integral != null && formattedString != null && formattedString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        {
                            var size = (formattedString.Length - 2) * 4;
                            if (size == 0)
                                size = 32;
                            return new IntegralRegisterValue(integral.Value, size, formattedString, isEditable);
                        }
                        if (integral != null)
                            return new IntegralRegisterValue(integral.Value, 32, formattedString, isEditable);
                        else
                            return new FixedRegisterValue(formattedString, isEditable);
                    }

                    /// <summary>
                    /// Rebuilds the value, since editability may change with the handle. It then
                    /// raises a Value change so the wrapping expression node picks up the new
                    /// value.
                    /// </summary>
                    public void UpdateValue(string formattedString, RegisterRef? handle)
                    {
                        _Handle = handle;
                        _Value = CreateValue(formattedString, _Handle != null);
                        Changed?.Invoke(this, new NodeChangedEventArgs(NodeChangedEventArgs.ChangeKind.Value, null));
                    }

                    /// <summary>
                    /// Null when the register has no handle.
                    /// </summary>
                    public string FullName => _Handle?.GetName();

                    public IDeferredResult<T1> BeginLoadingDetail<T1>(DataLoader<T1> func)
                    {
                        return null;
                    }
                    public IDeferredResult<DebuggerSourceLocation> BeginLocatingDefinition()
                    {
                        return null;
                    }

                    /// <summary>
                    /// Sends the text to the debugger through the register's handle. Only a false
                    /// result is reported as a failure.
                    /// </summary>
                    public void RequestValueChange(string newValueAsString, Action<Exception> callback = null)
                    {
                        var task = _Debugger.TrySetMemoryRangeValue(_Handle, newValueAsString);
                        AsyncExtensions.AddHandler(task, s =>
                        {
                            if (!s)
                                _GUIService.ReportTaskFailure(task, "Failed to set the register value");
                        });
                    }

                    public void Shutdown()
                    {
                    }

                    private partial class FixedRegisterValue : ValueInfo
                    {
                        /// <summary>
                        /// Holds text that is not an integer, shown exactly as the debugger sent
                        /// it.
                        /// </summary>
                        public FixedRegisterValue(string formattedString, bool isEditable)
                        {
                            _RawString = formattedString;
                            _IsEditable = isEditable;
                        }

                        /// <summary>
                        /// Available is set only for editable registers; InitializedInMemory is
                        /// always set.
                        /// </summary>
                        public NodeFlag Flags => (_IsEditable ? NodeFlag.Available : NodeFlag.None) | NodeFlag.InitializedInMemory;

                        public Enum Icon => null;

                        public PortableValueDetailType[] AvailableDetails => null;

                        public string Format(PortableValueFormattingOptions options)
                        {
                            return _RawString;
                        }

                        /// <summary>
                        /// Compares raw text ordinally. Against an integral value it is always
                        /// different.
                        /// </summary>
                        public bool IsSameValue(ValueInfo other)
                        {
                            if (other is FixedRegisterValue f)
                                return _RawString == f._RawString;
                            else
                                return false;
                        }

                        public int SizeInBits { get; }
                    }
                    private partial class IntegralRegisterValue : ScalarValue, ValueInfo
                    {
                        /// <summary>
                        /// The debugger's text is not kept. Display comes from the ExpressionValue,
                        /// so the formatting options decide how the number appears.
                        /// </summary>
                        public IntegralRegisterValue(ulong value, int sizeInBits, string formattedString, bool isEditable)
                        {
                            _ScalarValue = ExpressionValue.Create(value, sizeInBits, false, false);
                            _IsEditable = isEditable;
                        }

                        public ulong RawValue => _ScalarValue.Bits;

                        public NodeFlag Flags => (_IsEditable ? NodeFlag.Available : NodeFlag.None) | NodeFlag.InitializedInMemory;

                        public Enum Icon => null;
                        public PortableValueDetailType[] AvailableDetails => null;
                        public int SizeInBits => _ScalarValue.SizeInBits;

                        public string Format(PortableValueFormattingOptions options)
                        {
                            return _ScalarValue.Format(options);
                        }

                        /// <summary>
                        /// There is no hex text to give back, so hexString is always null.
                        /// </summary>
                        public ExpressionValue GetScalarValue(out string hexString)
                        {
                            hexString = null;
                            return _ScalarValue;
                        }

                        public bool IsSameValue(ValueInfo other)
                        {
                            if (other is IntegralRegisterValue i)
                                return _ScalarValue.Equals(i._ScalarValue);
                            else
                                return false;
                        }
                    }
                }

                public override DebugExpressionNode SyntheticExpression { get; }

                /// <summary>
                /// Writes the debugger's raw value text, not the formatted ExpressionValue.
                /// </summary>
                internal override void Export(ExpressionNodeExporter dest)
                {
                    dest.AddLine(Name + " = " + Value);
                }

                /// <summary>
                /// Each new node adds its synthetic expression to the shared collection, which is
                /// why the model reuses nodes by name.
                /// </summary>
                public RegisterNode(RegisterEntryData registerValue, ModelImpl model, ExpressionCollection collection, int generation, bool isRecentlyChanged = false) : base(model, generation)
                {
                    _RegisterValue = registerValue;
                    _LastKnownGeneration = generation;
                    IsRecentlyChanged = isRecentlyChanged;
                    _Adapter = new ExpressionAdapter(registerValue, isRecentlyChanged, model._Debugger, model._GUIService);

                    SyntheticExpression = new DebugExpressionNode(collection, null, _Adapter);
                    collection.GetCollectionFromGUIThread().Nodes.Add(SyntheticExpression);
                }

                /// <summary>
                /// Within the same scope, unchanged text is a no-op, so the node keeps its previous
                /// highlight and generation. Otherwise the value, handle and highlight are replaced
                /// and change notifications are raised for Value, IsRecentlyChanged and
                /// HighlightBlocks.
                /// </summary>
                public void AttachNewValue(RegisterEntryData registerValue, bool isRecentlyChanged, int generation, bool isSameFrame)
                {
                    if (isSameFrame && registerValue.Value == _RegisterValue.Value)
                        return;

                    _RegisterValue = registerValue;
                    _LastKnownGeneration = generation;
                    IsRecentlyChanged = isRecentlyChanged;
                    _Adapter.UpdateValue(registerValue.Value, registerValue.Handle);
                    OnPropertyChanged(nameof(Value));

                    OnPropertyChanged(nameof(IsRecentlyChanged));
                    OnPropertyChanged(nameof(HighlightBlocks));
                }

                public override string Name => _RegisterValue.Name;
                public string Value => _RegisterValue.Value;

                public bool IsRecentlyChanged { get; private set; }

                public override bool HasChildren => false;

                /// <summary>
                /// Keyed by register name, so a register's favorite state follows it across loads
                /// and sessions.
                /// </summary>
                public override bool IsFavorite
                {
                    get => _OuterModel._FavoriteRegistersOrGroups.Contains(_RegisterValue.Name);
                    set
                    {
                        if (value)
                            _OuterModel._FavoriteRegistersOrGroups.Add(_RegisterValue.Name);
                        else
                            _OuterModel._FavoriteRegistersOrGroups.Remove(_RegisterValue.Name);
                        OnPropertyChanged(nameof(IsFavorite));
                    }
                }

                public override string ToString()
                {
                    return $"{Name} (gen#{_Generation}->{_LastKnownGeneration})";
                }

                /// <summary>
                /// When the base filter finds no match, the value text is searched without regard
                /// to case. For example, filter "ff" matches a register whose value is "0x00FF". A
                /// null filter keeps the base result.
                /// </summary>
                public override FilterResult ApplyTextFilter(string filterText)
                {
                    var res = base.ApplyTextFilter(filterText);
                    if (res.Kind == FilterMatchKind.NoMatch && filterText != null)
                    {
                        var value = Value;
                        if (value != null && value.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                            return FilterResult.FromKind(FilterMatchKind.Match);
                    }
                    return res;
                }
            }

            public partial class FavoriteFilter : NotifyPropertyChangedImpl
            {
                /// <summary>
                /// Every assignment raises FilterChanged, even when the value stays the same.
                /// </summary>
                public bool ShowFavoritesOnly
                {
                    get => _ShowFavoritesOnly;
                    set
                    {
                        _ShowFavoritesOnly = value;
                        OnPropertyChanged(nameof(ShowFavoritesOnly));
                        FilterChanged?.Invoke(this, EventArgs.Empty);
                    }
                }

                public bool ShowAllNodes => !_ShowFavoritesOnly;

                public event EventHandler FilterChanged;

                /// <summary>
                /// A group being a favorite does not make its registers pass. The group row itself
                /// passes, and the view filter shows it.
                /// </summary>
                public FilterResult ApplyFilterToNode(RegisterNodeBase item)
                {
                    if (!_ShowFavoritesOnly || item.IsFavorite)
                        return FilterResult.FromKind(FilterMatchKind.Match);
                    else
                        return FilterResult.FromKind(FilterMatchKind.NoMatch);
                }
            }

            public partial class ChangedFilter : NotifyPropertyChangedImpl
            {
                public bool ShowChangedOnly
                {
                    get => _ShowChangedOnly;
                    set
                    {
                        _ShowChangedOnly = value;
                        OnPropertyChanged(nameof(ShowChangedOnly));
                        FilterChanged?.Invoke(this, EventArgs.Empty);
                    }
                }

                public bool ShowAllNodes => !_ShowChangedOnly;

                public event EventHandler FilterChanged;

                /// <summary>
                /// Groups never pass this filter themselves. Under the view filter they appear only
                /// through changed registers.
                /// </summary>
                public FilterResult ApplyFilterToNode(RegisterNodeBase item)
                {
                    if (!_ShowChangedOnly)
                        return FilterResult.FromKind(FilterMatchKind.Match);
                    if (item is RegisterNode node && node.IsRecentlyChanged)
                        return FilterResult.FromKind(FilterMatchKind.Match);

                    return FilterResult.FromKind(FilterMatchKind.NoMatch);
                }
            }

            public partial class NearbyFilter : NotifyPropertyChangedImpl
            {
                public NearbyFilter(ModelImpl outer)
                {
                    _Outer = outer;
                }

                public bool ShowNearbyOnly
                {
                    get => _ShowNearbyOnly;
                    set
                    {
                        _ShowNearbyOnly = value;
                        OnPropertyChanged(nameof(ShowNearbyOnly));
                        FilterChanged?.Invoke(this, EventArgs.Empty);
                    }
                }

                public bool ShowAllNodes => !ShowNearbyOnly;

                public event EventHandler FilterChanged;

                /// <summary>
                /// Matches registers whose name appears in the model's nearby list. Groups show
                /// only through such registers.
                /// </summary>
                public FilterResult ApplyFilterToNode(RegisterNodeBase item)
                {
                    if (!_ShowNearbyOnly)
                        return FilterResult.FromKind(FilterMatchKind.Match);
                    if (item is RegisterNode node && _Outer._NearbyExpressions.Contains(node.Name))
                        return FilterResult.FromKind(FilterMatchKind.Match);

                    return FilterResult.FromKind(FilterMatchKind.NoMatch);
                }

                internal void TriggerUpdate()
                {
                    FilterChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Errors from expanding are swallowed so the click never throws out of the handler.
        /// </summary>
        private void ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.UpdateExpansionRecursively(true);
            }
            catch
            {
                // ignored
            }
        }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.UpdateExpansionRecursively(false);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// The last reported rows. It starts empty, so an empty first layout is not reported.
        /// </summary>
        ModelImpl.RegisterNodeBase[] _LastPresented = Array.Empty<ModelImpl.RegisterNodeBase>();

        /// <summary>
        /// Tells the model which register rows are on screen (those with a container, below
        /// expanded groups), so only their values are kept up to date; reported again only when
        /// they change.
        /// </summary>
        void ReportPresentedNodes()
        {
            var nodes = new List<ModelImpl.RegisterNodeBase>();
            CollectRealized(treeBox, nodes);
            // The comparison is order-sensitive, so the same rows in a new order are reported
            // again.
            if (nodes.SequenceEqual(_LastPresented))
                return;
            _LastPresented = nodes.ToArray();
            try
            {
                // Groups are dropped here; only register rows have synthetic expressions to
                // report.
                Model.OnLayoutPassCompleted(_LastPresented.OfType<ModelImpl.RegisterNode>().ToArray());
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Walks in display order, depth-first. Items without a generated container are skipped,
        /// and only expanded containers are descended into, so collapsed or unrealized rows are
        /// never collected.
        /// </summary>
        static void CollectRealized(ItemsControl parent, List<ModelImpl.RegisterNodeBase> nodes)
        {
            foreach (var item in parent.Items)
            {
                if (!(parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container) || !(item is ModelImpl.RegisterNodeBase node))
                    continue;
                nodes.Add(node);
                if (container.IsExpanded)
                    CollectRealized(container, nodes);
            }
        }

        private void TreeBox_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Mirrors the selection into the model, where RebuildContextMenu reads it. Anything
            // that is not a node becomes null.
            Model.Tree.Select(e.NewValue as ModelImpl.RegisterNodeBase);
        }

        /// <summary>Enter in a value box writes the register; Escape puts back the shown value.</summary>
        private void ValueBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!(sender is TextBox box))
                return;
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Pushes the typed text to the bound source. Handled keeps Enter from reaching the
                // tree.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Re-reads the bound value, discarding the edit.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                e.Handled = true;
            }
        }

    }
}
