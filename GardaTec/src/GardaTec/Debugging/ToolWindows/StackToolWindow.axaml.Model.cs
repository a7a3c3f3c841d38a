/*
 * Backs a stack-frames tool window by following the debug session's current thread, wrapping each
 * frame of its call stack and publishing a text-filtered subset, a selection and a delayed status
 * line to the view. Data flows CurrentThread, then RebuildWrappers, then ApplyFilter, then
 * FilteredFrames. While the window is visible it subscribes to session feedback events and
 * preference changes, and it drops them when hidden. UpdateDebuggerRequests turns visibility,
 * pause state and options into session metadata flags. The nested PreferencesModel turns column
 * toggles into detail flags, which the incremental tracker applies only to frames the grid reports
 * as presented.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Win32;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.NewIDE;
using Dravidor.GUI.Portable.Controls.Status;
using Dravidor.GUI.Portable.Framework;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows;

public partial class StackToolWindow
{
    public class ModelImpl : RootControlViewModelBase, IAvaloniaFrameworkToolWindow
    {
        readonly StackToolWindow _Control;
        readonly IBundleDebugHost _Host;
        public readonly BundleGUIHost GUI;

        readonly PortablePreferenceObject<CallStackPreferences> _Preferences;

        readonly IComponentLocator _Locator;
        bool _IsVisible;
        IThreadInfo _CurrentThread;

        /// <summary>
        /// The setter moves the InfoLoaded subscription from the old thread to the new one, so only
        /// the current thread's loads trigger rebuilds. The equality check stops a repeated
        /// assignment from subscribing the same handler twice.
        /// </summary>
        public IThreadInfo CurrentThread 
        { 
            get => _CurrentThread;
            set
            {
                if(_CurrentThread == value )
                    return;
                if(_CurrentThread != null)
                    _CurrentThread.InfoLoaded -= CurrentThread_InfoLoaded;
                _CurrentThread = value;
                if(_CurrentThread != null)
                    _CurrentThread.InfoLoaded += CurrentThread_InfoLoaded;
                InvalidateProperty(nameof(CurrentThread));
                RebuildWrappers();
            }
        }

        private void CurrentThread_InfoLoaded(object sender, ThreadInfoLoadedEventArgs e)
        {
            // Other structure loads are ignored; the wrappers are rebuilt only when the loaded
            // info includes the call stack.
            if ((e.Flags & StructureFlags.HasCallStack) != 0)
                RebuildWrappers();
        }

        /// <summary>
        /// Unfiltered wrappers for the current stack. They are left untouched when the stack
        /// becomes unavailable, so the previous frames stay listed while IsStale is true.
        /// </summary>
        YetAnotherCommandLineStackFrameWrapper[] _AllWrappers;

        YetAnotherCommandLineStackFrameWrapper[] _FilteredFrames;

        public YetAnotherCommandLineStackFrameWrapper[] FilteredFrames
        {
            get => _FilteredFrames;
            set
            {
                _FilteredFrames = value;
                InvalidateProperty(nameof(FilteredFrames));
            }
        }

        YetAnotherCommandLineStackFrameWrapper _SelectedFrame;

        public YetAnotherCommandLineStackFrameWrapper SelectedFrame
        {
            get => _SelectedFrame;
            set
            {
                if (_SelectedFrame == value)
                    return;
                _SelectedFrame = value;
                InvalidateProperty(nameof(SelectedFrame));
            }
        }

        /// <summary>
        /// Stored as SuspendUpdates in the persisted call-stack preferences, so the paused state
        /// survives the window. Debugger requests are recomputed because a paused window stops
        /// asking for visible-frame tracking and arguments.
        /// </summary>
        public bool IsPaused
        {
            get => _Preferences.Value.SuspendUpdates;
            set
            {
                if (value == _Preferences.Value.SuspendUpdates)
                    return;
                _Preferences.MarkUnsaved().SuspendUpdates = value;
                _Preferences.NotifyValueChanged();
                InvalidateProperty(nameof(IsPaused));
                UpdateDebuggerRequests();
            }
        }

        public class PreferencesModel : NotifyPropertyChangedImpl
        {
            public readonly IncrementalLoadingTracker<YetAnotherCommandLineStackFrameWrapper> Tracker;
            readonly PortablePreferenceObject<CallStackPreferences> _Preferences;
            /// <summary>
            /// Not readonly: ReloadWorkspaceSpecificPreferences replaces it whenever the window
            /// becomes visible or a thread's debugging ends.
            /// </summary>
            PreferencesKeeper<WorkspaceLevelDebugPreferences> _WorkspacePreferences;
            readonly ModelImpl _Model;

            public FrameWrapperDetailFlags DetailFlags { get; private set; }

            /// <summary>
            /// Callback for the tracker. Presented frames receive the current DetailFlags and
            /// hidden ones receive the default value, so extra detail is requested only for frames
            /// in view.
            /// </summary>
            void ApplyItemVisibility(YetAnotherCommandLineStackFrameWrapper wrapper, bool visible)
            {
                wrapper.Frame.ReadDetailFlagValue(visible ? DetailFlags : default);
            }

            public IntelliNumBox BatchSize { get; }
            public IntelliNumBox TotalLimit { get; }

            public PreferencesModel(PortablePreferenceObject<CallStackPreferences> preferences, ModelImpl model)
            {
                _Model = model;
                Tracker = new IncrementalLoadingTracker<YetAnotherCommandLineStackFrameWrapper>(ApplyItemVisibility);
                _Preferences = preferences;
                // The lambdas read _WorkspacePreferences when they run, so after a reload edits go
                // to the newly loaded preferences object. The field is still null here until the
                // reload call below.
                BatchSize = new IntelliNumBox(e => _WorkspacePreferences.Value.StackFrames.IncrementalBatchSize = e.IntValue, 0, 50);
                TotalLimit = new IntelliNumBox(e => _WorkspacePreferences.Value.StackFrames.TotalFrameLimit = e.IntValue, 0, 200);
                // Order matters: Tracker must exist before UpdateDetailFlags calls Refresh. A null
                // host gives a standalone in-memory preferences object until the window first
                // becomes visible.
                ReloadWorkspaceSpecificPreferences(null);
                UpdateDetailFlags();
            }

            /// <summary>
            /// Size or Range columns need Static detail, and AccumulatedSize needs DynamicSize; the
            /// Target column adds no flag. Example: Size on, Range off, Accumulated on gives
            /// Static|DynamicSize. Refresh then lets the tracker reapply the new flags to the items
            /// it tracks.
            /// </summary>
            void UpdateDetailFlags()
            {
                if(ShowSizeColumn || ShowRangeColumn)
                    DetailFlags |= FrameWrapperDetailFlags.Static;
                else
                    DetailFlags &= ~FrameWrapperDetailFlags.Static;

                if (ShowAccumulatedSizeColumn)
                    DetailFlags |= FrameWrapperDetailFlags.DynamicSize;
                else
                    DetailFlags &= ~FrameWrapperDetailFlags.DynamicSize;

                Tracker.Refresh();

            }

            /// <summary>
            /// Each column toggle writes the persisted preference, marks it unsaved, raises the
            /// change and recomputes the detail flags.
            /// </summary>
            public bool ShowSizeColumn
            {
                get => _Preferences.Value.Columns.Size;
                set
                {
                    if (ShowSizeColumn == value)
                        return;
                    _Preferences.MarkUnsaved().Columns.Size = value;
                    OnPropertyChanged(nameof(ShowSizeColumn));
                    UpdateDetailFlags();
                }
            }

            public bool ShowTargetColumn
            {
                get => _Preferences.Value.Columns.Target;
                set
                {
                    if (ShowTargetColumn == value)
                        return;
                    _Preferences.MarkUnsaved().Columns.Target = value;
                    OnPropertyChanged(nameof(ShowTargetColumn));
                    UpdateDetailFlags();
                }
            }

            public bool ShowRangeColumn
            {
                get => _Preferences.Value.Columns.MemoryRange;
                set
                {
                    if (ShowRangeColumn == value)
                        return;
                    _Preferences.MarkUnsaved().Columns.MemoryRange = value;
                    OnPropertyChanged(nameof(ShowRangeColumn));
                    UpdateDetailFlags();
                }
            }

            public bool ShowAccumulatedSizeColumn
            {
                get => _Preferences.Value.Columns.AccumulatedSize;
                set
                {
                    if (ShowAccumulatedSizeColumn == value)
                        return;
                    _Preferences.MarkUnsaved().Columns.AccumulatedSize = value;
                    OnPropertyChanged(nameof(ShowAccumulatedSizeColumn));
                    UpdateDetailFlags();
                }
            }

            /// <summary>
            /// Affects the NeedsFunctionArguments metadata bit sent to the debugger, not the
            /// per-frame detail flags.
            /// </summary>
            public bool ShowFunctionArguments
            {
                get => _Preferences.Value.ShowFunctionArguments;
                set
                {
                    if (ShowFunctionArguments == value)
                        return;
                    _Preferences.MarkUnsaved().ShowFunctionArguments = value;
                    OnPropertyChanged(nameof(ShowFunctionArguments));
                    _Model.UpdateDebuggerRequests();
                }
            }

            /// <summary>
            /// Only re-runs the filter over the existing wrappers; the wrappers are not rebuilt.
            /// </summary>
            public bool TrimTemplateSpecializations
            {
                get => _Preferences.Value.TrimTemplateSpecializations;
                set
                {
                    if (TrimTemplateSpecializations == value)
                        return;
                    _Preferences.MarkUnsaved().TrimTemplateSpecializations = value;
                    OnPropertyChanged(nameof(TrimTemplateSpecializations));
                    _Model.ApplyFilter();
                }
            }

            /// <summary>
            /// Kept in memory only, not in preferences, so it starts false for each model instance.
            /// </summary>
            bool _UnwindPastMain;

            public bool UnwindPastMain
            {
                get => _UnwindPastMain;
                set
                {
                    if (_UnwindPastMain == value)
                        return;
                    _UnwindPastMain = value;
                    OnPropertyChanged(nameof(UnwindPastMain));
                    _Model.UpdateDebuggerRequests();
                }
            }

            /// <summary>
            /// Without a workspace-based host it falls back to a new in-memory preferences object,
            /// so the number boxes always have a target. Both boxes are then loaded with the stored
            /// batch size and frame limit.
            /// </summary>
            internal void ReloadWorkspaceSpecificPreferences(WorkspaceBasedGUIHostObject host)
            {
                _WorkspacePreferences = host?.GetPreferencesObject<WorkspaceLevelDebugPreferences>(true) ?? new EditablePreferencesObject<WorkspaceLevelDebugPreferences>();
                BatchSize.JustSetValue(_WorkspacePreferences.Value.StackFrames.IncrementalBatchSize, true);
                TotalLimit.JustSetValue(_WorkspacePreferences.Value.StackFrames.TotalFrameLimit, true);
            }
        }

        bool _IsStale;

        public bool IsStale
        {
            get => _IsStale;
            private set
            {
                if (value == _IsStale)
                    return;
                _IsStale = value;
                InvalidateProperty(nameof(IsStale));
            }
        }

        /// <summary>
        /// Trace: with no thread, or a thread whose CallStack is still null, frames is null.
        /// IsStale then becomes true and the old wrappers remain. Status is invalidated because
        /// ComputeStatus depends on both IsStale and the stack.
        /// </summary>
        void RebuildWrappers()
        {
            var frames = _CurrentThread?.CallStack?.ArraySelect(f => new YetAnotherCommandLineStackFrameWrapper(f, _Locator));
            if (frames != null)
            {
                IsStale = false;
                _AllWrappers = frames;
            }
            else
                IsStale = true;
            ApplyFilter();
            InvalidateProperty(nameof(Status));
        }

        public PreferencesModel Preferences { get; }

        public ModelImpl(IBundleDebugHost host, PersistentID parentID, BundleGUIHost gui, IComponentLocator  locator) : base(PersistentIDHelper.MakeChildID(parentID, "StackToolWindow"))
        {
            _Host = host;
            GUI = gui;
            _Locator = locator;
            _Control = new(this);
            _Preferences = _Host.Session.PreferenceStore.GetPreferencesObject<CallStackPreferences>();
            Preferences = new(_Preferences, this);

            // On show, it subscribes, takes the current thread, refreshes the preference-driven
            // properties and reloads workspace settings. On hide, it unsubscribes and discards the
            // status timer so a hidden window stops invalidating Status. Both paths end by
            // recomputing debugger requests, so tracking follows visibility.
            _Control.MonitorVisibility(v =>
            {
                _IsVisible = v;
                Preferences.Tracker.OnVisibilityChanged(v);
                if (v)
                {
                    _Host.Session.Feedback.DebugLifecycleEvent += Debugger_DebugLifecycleEvent;
                    _Host.Session.Feedback.DebugContextEvent += Debugger_DebugContextEvent;
                    _Preferences.ValueChanged += _Preferences_ValueChanged;
                    UpdateFrames();
                    // The handler ignores its arguments, so calling it directly refreshes
                    // HighlightCallStacks, IsPaused and the requests without a real change event.
                    _Preferences_ValueChanged(_Preferences, null);
                    Preferences.ReloadWorkspaceSpecificPreferences(_Host.Session.Host as WorkspaceBasedGUIHostObject);
                }
                else
                {
                    _Preferences.ValueChanged -= _Preferences_ValueChanged;
                    _Host.Session.Feedback.DebugLifecycleEvent -= Debugger_DebugLifecycleEvent;
                    _Host.Session.Feedback.DebugContextEvent -= Debugger_DebugContextEvent;
                    _UpdateTimer?.Stop();
                    _UpdateTimer = null;
                }
                UpdateDebuggerRequests();
            });

        }

        private void _Preferences_ValueChanged(PreferenceObjectBase<CallStackPreferences> obj, PreferenceValueChangedEventArgs<CallStackPreferences> _)
        {
            InvalidateProperty(nameof(HighlightCallStacks));
            InvalidateProperty(nameof(IsPaused));
            UpdateDebuggerRequests();
        }

        void Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEvent e)
        {
            // Once this lifecycle event arrives, the batch and limit boxes are re-read from the
            // session host's workspace preferences.
            if (e is DebugLifecycleEvent.ThreadDebugEnded)
                Preferences.ReloadWorkspaceSpecificPreferences(_Host.Session.Host as WorkspaceBasedGUIHostObject);
        }


        void Debugger_DebugContextEvent(object sender, DebugContextEvent e)
        {
            // Only intentional frame invalidations refetch the current thread. When a run starts,
            // the text filter is cleared.
            if (e is DebugContextEvent.FrameInvalidated { Intentional: true })
                UpdateFrames();
            if (e is DebugContextEvent.RunStarting)
            {
                FrameFilter = null;
            }
        }

        void UpdateFrames()
        {
            CurrentThread = _Host.Session.Feedback.RootDebugThreadGroup?.GetCurrentThread();
        }

        void ApplyFilter()
        {
            // A null _AllWrappers gives null FilteredFrames. The filter string passed to
            // MatchesFilter may itself be null.
            FilteredFrames = _AllWrappers?.ArrayWhere(w => w.MatchesFilter(_FrameFilter));
        }


        /// <summary>
        /// Read-modify-write of the session metadata: only these three bits change and all others
        /// are preserved. Example: visible, not paused, arguments on, unwind off sets
        /// TrackingVisibleFrames and NeedsFunctionArguments and clears UnwindPastMain.
        /// UnwindPastMain does not depend on visibility.
        /// </summary>
        internal void UpdateDebuggerRequests()
        {
            var flags = _Host.Session.Feedback.Metadata;
            if (_IsVisible && !IsPaused)
                flags |= DebugMetadataFlags.TrackingVisibleFrames;
            else
                flags &= ~DebugMetadataFlags.TrackingVisibleFrames;

            if (Preferences.UnwindPastMain)
                flags |= DebugMetadataFlags.UnwindPastMain;
            else
                flags &= ~DebugMetadataFlags.UnwindPastMain;

            if (_IsVisible && !IsPaused && Preferences.ShowFunctionArguments)
                flags |= DebugMetadataFlags.NeedsFunctionArguments;
            else
                flags &= ~DebugMetadataFlags.NeedsFunctionArguments;
            _Host.Session.Feedback.SetMetadata(flags);
        }

        /// <summary>
        /// Persisted as HighlightInactiveFrames; NotifyValueChanged raises the preference's change
        /// notification after the write.
        /// </summary>
        public bool HighlightCallStacks
        {
            get => _Preferences.Value.HighlightInactiveFrames;
            set
            {
                if (value == _Preferences.Value.HighlightInactiveFrames)
                    return;
                _Preferences.MarkUnsaved().HighlightInactiveFrames = value;
                _Preferences.NotifyValueChanged();
                InvalidateProperty(nameof(HighlightCallStacks));
                UpdateDebuggerRequests();
            }
        }

        string _FrameFilter;

        public string FrameFilter
        {
            get => _FrameFilter;
            set
            {
                if (_FrameFilter == value)
                    return;
                _FrameFilter = value;
                InvalidateProperty(nameof(FrameFilter));
                ApplyFilter();
            }
        }

        public string Name => "Stack Frames";
        public object Icon => PortableDebugToolWindowType.CallStack;

        public object Control => _Control;

        public event EventHandler TitleChanged;
        public event EventHandler RequestActivation;
        public event EventHandler RequestClose;

        public void OnFocusStateChanged(SimpleUserControlFocusState focusState)
        {
        }

        /// <summary>
        /// Called by the view after each grid layout pass with the wrappers currently laid out, so
        /// the tracker can update each item's visibility.
        /// </summary>
        internal void OnFramesPresented(YetAnotherCommandLineStackFrameWrapper[] presentedItems)
        {
            Preferences.Tracker.UpdateItemVisibility(presentedItems);
        }

        /// <summary>
        /// Coarse class of the computed status, used only to decide when a status change may be
        /// shown.
        /// </summary>
        private enum StackStatusKind
        {
            Normal,
            Stale,
            Progress
        }

        StackStatusKind _LastReportedKind = StackStatusKind.Normal;

        private StatusLine _ReportedStatus;
        private DateTime _LastStatusChangeTime;
        private SimpleDispatcherTimer _UpdateTimer;

        /// <summary>
        /// Delays showing a new non-Normal status. Example: the stack starts loading at t=0, so
        /// kind becomes Progress, the time is recorded and the old status stays, with a 500 ms
        /// timer that invalidates Status. If the stack arrives at t=0.2, "Loading" is never shown.
        /// If it is still loading when the timer fires, 0.5 s have passed and it is published. A
        /// status of a different kind from the last one is published at once.
        /// </summary>
        public StatusLine Status
        {
            get
            {
                var stale = IsStale;
                var status = ComputeStatus(stale);
                if (StatusLine.ComputeEquality(_ReportedStatus, status))
                    return _ReportedStatus;

                var kind = StackStatusKind.Normal;
                if (stale)
                    kind = StackStatusKind.Stale;
                else if (status?.Type == StatusReportType.InProgress)
                    kind = StackStatusKind.Progress;

                // Only the move out of Normal resets the clock; staying in an anomalous kind keeps
                // the original entry time.
                if (kind != StackStatusKind.Normal && _LastReportedKind == StackStatusKind.Normal)
                {
                    _LastStatusChangeTime = DateTime.Now; //We have just entered some anomalous state - this time must be used for time comparison.
                    _LastReportedKind = kind;
                }
                if ((DateTime.Now - _LastStatusChangeTime).TotalSeconds < 0.5 && _LastReportedKind == kind)
                {
                    _UpdateTimer ??= new SimpleDispatcherTimer(500, (_, _) => InvalidateProperty(nameof(Status)), true);
                    return _ReportedStatus;
                }

                _LastReportedKind = kind;
                
                _UpdateTimer?.Stop();
                _UpdateTimer = null;

                _ReportedStatus = status;
                _LastStatusChangeTime = DateTime.Now;
                return _ReportedStatus;
            }
        }

        /// <summary>
        /// Checks in priority order: stale, then the thread's own execution status, then no thread,
        /// then a loaded stack, which gives null and no status line, and otherwise loading in
        /// progress.
        /// </summary>
        StatusLine ComputeStatus(bool stale)
        {
            if (stale)
                return new StatusLine(StatusReportType.Error, "The target is running. Use the 'Request Debug Break' command to stop it and view the frames.");

            var failure = _CurrentThread?.ComputeExecutionStatus();
            if (failure != null)
                return failure;

            if (_CurrentThread == null)
                return new StatusLine(StatusReportType.Error, "No thread selected");

            if (_CurrentThread.CallStack != null)
                return null;

            return new StatusLine(StatusReportType.InProgress, "Loading stack frames...");
        }
    }
}
