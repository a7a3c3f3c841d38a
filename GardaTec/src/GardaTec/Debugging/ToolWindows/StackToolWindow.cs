/*
 * A WPF stack-frames tool window that shows the frames of the debugger's current thread. The
 * nested ModelImpl follows that thread, wraps each frame in a SourceFrameViewModel, narrows the
 * list by a text filter and works out a status with flicker damping. The control's visibility
 * decides whether the model listens to debugger events and which fields it asks the debugger to
 * gather through UpdateDebuggerRequests. The control also reports which rows are on screen, so
 * PreferencesModel's FrameTracker can turn on costly per-frame detail only for those rows.
 * PreferencesModel keeps column and argument toggles in the call-stack preferences and two numeric
 * settings in the workspace preferences.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using DravidorDevTools.Debugging;
using Dravidor.Core;
using System.Windows.Markup;

namespace GardaTec.Debugging.ToolWindows
{
	public partial class StackToolWindow : UserControl
	{
		public StackToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
			// Visible rows are rechecked after every layout pass, which covers scrolling, resizing
			// and new items; ReportPresentedFrames drops the passes that change nothing.
			frameList.LayoutUpdated += (s, e) => ReportPresentedFrames();
		}

		public ModelImpl Model { get; }

		/// <summary>
		/// Each command handler runs through ErrorReporter2.RunGuarded with this control, and the
		/// null-conditional chain makes it do nothing when no row is selected or the row has no
		/// Frame.
		/// </summary>
		void HyperGridBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			ErrorReporter2.RunGuarded(this, () =>
			{
				Model.SelectedFrame?.Frame?.ExecuteCommand(FrameCommand.SetCurrentFrame);
			});
		}

		void GoToSource_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunGuarded(this, () => Model.SelectedFrame?.Frame?.ExecuteCommand(FrameCommand.GoToSource));
		}

		void GoToDisassembly_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunGuarded(this, () => Model.SelectedFrame?.Frame?.ExecuteCommand(FrameCommand.GoToDisassembly));
		}

		/// <summary>
		/// The frame is made current before the locals command runs, so the locals view opens on
		/// that frame rather than the one that was current before.
		/// </summary>
		void ViewLocals_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunGuarded(this, () =>
			{
				Model.SelectedFrame?.Frame?.ExecuteCommand(FrameCommand.SetCurrentFrame);
				Model.GUI.RunCommand(DebuggerGuiCommand.LocalsFilter);
			});
		}

		void ViewAutos_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunGuarded(this, () =>
			{
				Model.SelectedFrame?.Frame?.ExecuteCommand(FrameCommand.SetCurrentFrame);
				Model.GUI.RunCommand(DebuggerGuiCommand.AutosFilter);
			});
		}

		/// <summary>
		/// If the sender is not a ListView or the selection is not a SourceFrameViewModel, the
		/// model's selection becomes null.
		/// </summary>
		void FrameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Model.SelectedFrame = (sender as ListView)?.SelectedItem as SourceFrameViewModel;
		}

		/// <summary>
		/// Holds the set of visible rows last sent to the model; starting empty means a first pass
		/// with no visible rows reports nothing.
		/// </summary>
		SourceFrameViewModel[] _LastPresented = Array.Empty<SourceFrameViewModel>();

		/// <summary>
		/// Forwards the frames that have a row on screen to the tracker, which loads their details
		/// (sizes, ranges) only while they are shown; reported again only when they change.
		/// </summary>
		void ReportPresentedFrames()
		{
			// ContainerFromItem gives null for rows that have no generated container, so only rows
			// that are realized and IsVisible are counted.
			var presented = new List<SourceFrameViewModel>();
			foreach (var item in frameList.Items)
				if (frameList.ItemContainerGenerator.ContainerFromItem(item) is ListViewItem c && c.IsVisible && item is SourceFrameViewModel f)
					presented.Add(f);
			// The check compares item by item, in order: rows A,B,C followed by B,C,D is reported,
			// while a layout pass that leaves A,B,C in place returns here.
			if (presented.SequenceEqual(_LastPresented))
				return;
			_LastPresented = presented.ToArray();
			// _LastPresented is already updated when this call runs, so if it throws, the same set
			// is not sent again until the visible rows change.
			try
			{
				Model.OnFramesPresented(_LastPresented);
			}
			catch
			{
			}
		}

		void ViewThreads_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunGuarded(this, () => Model.GUI.RunCommand(DebuggerGuiCommand.Threads));
		}
	}
	public partial class StackToolWindow
	{
		public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware, IDisposable
		{
			/// <summary>
			/// The InfoLoaded handler moves from the old thread to the new one, so only the current
			/// thread's loads trigger a rebuild; assigning the same thread does nothing and skips
			/// the rebuild.
			/// </summary>
			public DebugThread2 CurrentThread
			{
				get { return _CurrentThread; }
				set
				{
					if (_CurrentThread == value)
						return;
					if (_CurrentThread != null)
						_CurrentThread.RemoveInfoLoadedHandler(CurrentThread_InfoLoaded);
					_CurrentThread = value;
					if (_CurrentThread != null)
						_CurrentThread.AddInfoLoadedHandler(CurrentThread_InfoLoaded);
					OnPropertyChanged(nameof(CurrentThread));
					RebuildWrappers();
				}
			}

			/// <summary>
			/// Only loads whose ready states include the CallStack bit cause a rebuild; other loads
			/// are ignored.
			/// </summary>
			private void CurrentThread_InfoLoaded(object sender, ThreadInfoEventArgs e)
			{
				if ((e.ReadyStates & DravidorDebugThreadReadyStates.CallStack) != 0)
					RebuildWrappers();
			}

			/// <summary>
			/// Null when there are no wrappers, for example after the debug session stops.
			/// </summary>
			public SourceFrameViewModel[] FilteredFrames
			{
				get { return _FilteredFrames; }
				set
				{
					_FilteredFrames = value;
					OnPropertyChanged(nameof(FilteredFrames));
				}
			}

			public SourceFrameViewModel SelectedFrame
			{
				get { return _SelectedFrame; }
				set
				{
					if (_SelectedFrame == value)
						return;
					_SelectedFrame = value;
					OnPropertyChanged(nameof(SelectedFrame));
				}
			}

			/// <summary>Pause toggle for live updates.</summary>
			public bool IsPaused
			{
				// Stored as SuspendUpdates in the call-stack preferences. Setting it also updates
				// the request flags, because FrameNames and FunctionArguments are asked for only
				// while this is false.
				get { return _Preferences.Value.SuspendUpdates; }
				set
				{
					if (value == _Preferences.Value.SuspendUpdates)
						return;
					_Preferences.MarkUnsaved().SuspendUpdates = value;
					_Preferences.NotifyValueChanged();
					OnPropertyChanged(nameof(IsPaused));
					UpdateDebuggerRequests();
				}
			}

			public PreferencesModel Preferences { get; }

			public ModelImpl(IWorkspaceContext host, SystematicScope scope, DebuggerUI gui, SourceTargetResolver locator) : base(scope)
			{
				_Host = host;
				GUI = gui;
				_Locator = locator;
				_Preferences = ((PreferenceProvider)_Host.Cache.PreferencesFile).GetPreferences<CallStackPreferences>();
				Preferences = new PreferencesModel(_Preferences, this, _Host);
				_Control = new StackToolWindow(this);
				// Debugger and preference events are subscribed only while the control is shown.
				// On show, the thread is pulled at once and the preference handler is called
				// directly to refresh bindings. UpdateDebuggerRequests runs last in both branches
				// because it reads _IsVisible.
				_Control.IsVisibleChanged += (s, e) =>
				{
					bool visible = (bool)e.NewValue;
					// IsVisibleChanged can repeat a state, so only real transitions subscribe or
					// unsubscribe; this keeps handlers from being added twice.
					if (visible == _IsVisible)
						return;
					_IsVisible = visible;
					Preferences.Tracker.SetActive(visible);
					if (visible)
					{
						Debugger.DebugLifecycleEvent += Debugger_DebugLifecycleEvent;
						Debugger.ExecutionStateChanged += Debugger_DebugContextEvent;
						_Preferences.ValueChanged += _Preferences_ValueChanged;
						UpdateFrames();
						_Preferences_ValueChanged(_Preferences, null);
					}
					else
					{
						_Preferences.ValueChanged -= _Preferences_ValueChanged;
						Debugger.DebugLifecycleEvent -= Debugger_DebugLifecycleEvent;
						Debugger.ExecutionStateChanged -= Debugger_DebugContextEvent;
						_UpdateTimer?.Stop();
						_UpdateTimer = null;
					}
					UpdateDebuggerRequests();
				};
			}

			/// <summary>
			/// Read through the host cache on each access instead of being kept in a field.
			/// </summary>
			DebuggerSession Debugger => _Host.Cache.DebugSession;

			private void _Preferences_ValueChanged(PreferenceHolder<CallStackPreferences> sender, PreferenceChangedArgs<CallStackPreferences> e)
			{
				OnPropertyChanged("HighlightCallStacks");
				OnPropertyChanged("IsPaused");
				UpdateDebuggerRequests();
			}

			void Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
			{
				// Clearing the thread leaves IsStale set. Dropping the wrappers and filtering
				// again makes FilteredFrames null, so the list empties.
				if (e is DebugLifecycleEventArgs.DebugStopped)
				{
					CurrentThread = null;
					_AllWrappers = null;
					ApplyFilter();
				}
			}

			void Debugger_DebugContextEvent(object sender, DisassemblyStateArgs e)
			{
				// A new stop, another thread made current, or the end of the session: the window
				// follows the current thread.
				UpdateFrames();

				// The end of the session also clears the text filter; the FrameFilter setter
				// filters the list again.
				if (e is DisassemblyStateArgs.SessionStopped)
					FrameFilter = null;
			}

			void UpdateFrames()
			{
				CurrentThread = Debugger.GetCurrentThread();
			}

			/// <summary>
			/// Each rebuild makes a new view model for every frame, so wrappers from earlier passes
			/// are replaced. When there is no thread or GetFrames returns null, the list is marked
			/// stale and the earlier wrappers are kept and filtered again.
			/// </summary>
			void RebuildWrappers()
			{
				var raw = CurrentThread?.GetFrames();
				var wrapped = raw?.ArraySelect(f => new SourceFrameViewModel(f, _Locator));
				if (wrapped != null)
				{
					IsStale = false;
					_AllWrappers = wrapped;
				}
				else
				{
					IsStale = true;
				}
				ApplyFilter();
				// Status depends on IsStale and the thread's own status, so it is raised after
				// every rebuild.
				OnPropertyChanged(nameof(Status));
			}

			public bool IsStale
			{
				get { return _IsStale; }
				private set
				{
					if (value == _IsStale)
						return;
					_IsStale = value;
					OnPropertyChanged(nameof(IsStale));
				}
			}

			public StatusReport Status
			{
				// The getter has side effects: it may start or stop the timer and update the kind
				// and time fields. Example: the shown status is Normal and the list turns stale at
				// time 0; the change time is set and the old status is returned. When the timer
				// raises Status again at 0.5 s or later, the stale status is shown.
				// Normal-to-Normal changes within 0.5 s of the last change are also held back.
				get
				{
					var isStale = IsStale;
					var thisStatus = ComputeStatus(isStale);
					if (StatusReport.AreEqual(_ReportedStatus, thisStatus))
						return _ReportedStatus;

					var kind = StackStatusKind.Normal;
					if (isStale)
						kind = StackStatusKind.Stale;
					else if (thisStatus?.Type == StatusReportType.InProgress)
						kind = StackStatusKind.Progress;

					// Anti-flicker: hold off when the underlying stale /
					// in-progress classification flips rapidly (< 500 ms between
					// identical kind transitions). The timer keeps re-evaluating
					// the status until the dwell window ends so the user always
					// sees the latest state.
					if (kind != StackStatusKind.Normal && _LastReportedKind == StackStatusKind.Normal)
					{
						_LastStatusChangeTime = DateTime.Now;
						_LastReportedKind = kind;
					}
					if ((DateTime.Now - _LastStatusChangeTime).TotalSeconds < 0.5 && _LastReportedKind == kind)
					{
						if (_UpdateTimer == null)
							_UpdateTimer = new PollingTimer(500, (s, e) => OnPropertyChanged(nameof(Status)), true, null, null);
						return _ReportedStatus;
					}
					_LastReportedKind = kind;
					_UpdateTimer?.Stop();
					_UpdateTimer = null;
					_ReportedStatus = thisStatus;
					_LastStatusChangeTime = DateTime.Now;
					return _ReportedStatus;
				}
			}

			/// <summary>
			/// A stale list gives the running-target message. Otherwise the thread's own status is
			/// used. If that is null, the result is "No thread selected" when there is no thread
			/// and "Loading stack frames..." when there is one.
			/// </summary>
			StatusReport ComputeStatus(bool isStale)
			{
				if (isStale)
					return new StatusReport(StatusReportType.NotSupported,
						"The target is running. Use the 'Request Debug Break' command to stop it and view the frames.");
				return CurrentThread?.GetStatus()
					?? (CurrentThread == null
						? new StatusReport(StatusReportType.NotSupported, "No thread selected")
						: new StatusReport(StatusReportType.InProgress, "Loading stack frames..."));
			}

			/// <summary>
			/// Each wrapper decides whether it passes the current _FrameFilter.
			/// </summary>
			void ApplyFilter()
			{
				FilteredFrames = _AllWrappers?.ArrayWhere(f => f.ApplyFilter(_FrameFilter));
			}

			internal void UpdateDebuggerRequests()
			{
				// Starts from the debugger's current field set, so bits other than the three below
				// keep their value.
				var flags = Debugger.GetThreadsRequestedFields();
				if (_IsVisible && !IsPaused)
					flags |= StepFlags.FrameNames;
				else
					flags &= ~StepFlags.FrameNames;

				// KeepDeepFrames follows UnwindPastMain alone, whether or not the window is shown
				// or paused.
				if (Preferences.UnwindPastMain)
					flags |= StepFlags.KeepDeepFrames;
				else
					flags &= ~StepFlags.KeepDeepFrames;

				// Arguments are only requested when the window is visible, not paused
				// and "Show Function Arguments" is on.
				if (_IsVisible && !IsPaused && Preferences.ShowFunctionArguments)
					flags |= StepFlags.FunctionArguments;
				else
					flags &= ~StepFlags.FunctionArguments;

				Debugger.SetThreadsRequestedFields(flags);
			}

			public bool HighlightCallStacks
			{
				// Stored as HighlightInactiveFrames in the call-stack preferences.
				get { return _Preferences.Value.HighlightInactiveFrames; }
				set
				{
					if (value == _Preferences.Value.HighlightInactiveFrames)
						return;
					_Preferences.MarkUnsaved().HighlightInactiveFrames = value;
					_Preferences.NotifyValueChanged();
					OnPropertyChanged(nameof(HighlightCallStacks));
					UpdateDebuggerRequests();
				}
			}

			public string FrameFilter
			{
				get => _FrameFilter;
				set
				{
					// Assigning an equal string does not filter the list again.
					if (_FrameFilter == value)
						return;
					_FrameFilter = value;
					OnPropertyChanged(nameof(FrameFilter));
					ApplyFilter();
				}
			}

			public string Name => "Stack Frames";
			public object Icon => PortableDebugToolWindowType.CallStack;
			public object Control => _Control;
			public event EventHandler TitleChanged, RequestActivation, RequestClose;

			public void OnFocusStateChanged(FocusState state) { }

			internal void OnFramesPresented(SourceFrameViewModel[] frames)
			{
				// Forwards rows reported by the control's layout pass to the tracker.
				Preferences.Tracker.SetPresentedItems(frames);
			}

			public override void Dispose()
			{
				// Detaches the workspace preference handler through PreferencesModel.Dispose and
				// stops any pending status timer.
				Preferences?.Dispose();
				_UpdateTimer?.Stop();
			}
		}
	}
}
namespace GardaTec.Debugging.ToolWindows
{
	public partial class StackToolWindow
	{
		public partial class ModelImpl
		{
			public partial class PreferencesModel : NotifyPropertyChangedImpl, IDisposable
			{
				/// <summary>
				/// The detail bits the shown columns need; only UpdateDetailFlags builds it.
				/// </summary>
				public FrameFlags DetailFlags
				{
					get;
					private set;
				}

				/// <summary>
				/// Created with the arguments 0 and 50 for BatchSize and 0 and 200 for TotalLimit;
				/// changes are written straight into the current workspace preferences.
				/// </summary>
				public BoundedIntSetting BatchSize { get; }
				public BoundedIntSetting TotalLimit { get; }

				public PreferencesModel(PreferenceStore<CallStackPreferences> preferences, ModelImpl model, IWorkspaceContext host)
				{
					_Model = model;

					// The tracker calls ApplyItemVisibility for each frame as it enters or leaves
					// the presented set.
					Tracker = new FrameTracker<SourceFrameViewModel>(ApplyItemVisibility);
					_Preferences = preferences;
					IPageCollectionSource<WorkspaceLevelDebugPreferences> wp = host.Cache.Workspace?.GetSettingsSource<WorkspaceLevelDebugPreferences>();
					// With no workspace, a DefaultWorkspaceSettings instance stands in, so later
					// calls never see a null source.
					if (wp == null)
						wp = new DefaultWorkspaceSettings<WorkspaceLevelDebugPreferences>();
					_WorkspacePreferences = wp;
					_WorkspacePreferences.AddChunkHandler(WorkspacePreferences_ChunkEvent);

					// Both controls write back to the workspace preferences on change.
					BatchSize = new BoundedIntSetting(h => _WorkspacePreferences.GetCurrent().StackFrames.IncrementalBatchSize = h.GetValue(),
						0, 50);
					TotalLimit = new BoundedIntSetting(m => _WorkspacePreferences.GetCurrent().StackFrames.TotalFrameLimit = m.GetValue(),
						0, 200);
					// The settings are loaded before DetailFlags is computed, so both hold stored
					// values once construction ends.
					SyncFromPreferences();
					UpdateDetailFlags();
				}

				void WorkspacePreferences_ChunkEvent(IPageCollectionSource<WorkspaceLevelDebugPreferences> sender, ChunkEvent<WorkspaceLevelDebugPreferences> e)
				{
					// On a load, the settings are read again and both properties are raised so
					// bindings pick up the stored values.
					if (e is ChunkEvent<WorkspaceLevelDebugPreferences>.LoadedChunk)
					{
						SyncFromPreferences();
						OnPropertyChanged("BatchSize");
						OnPropertyChanged("TotalLimit");
						return;
					}
					if (e is ChunkEvent<WorkspaceLevelDebugPreferences>.ChunkUpdate vc)
					{
						// Keep the updated preferences in sync with the current setting values.
						vc.NewValue.StackFrames.IncrementalBatchSize = BatchSize.GetValue();
						vc.NewValue.StackFrames.TotalFrameLimit = TotalLimit.GetValue();
					}
				}

				void SyncFromPreferences()
				{
					BatchSize.SetValue(_WorkspacePreferences.GetCurrent().StackFrames.IncrementalBatchSize, true);
					TotalLimit.SetValue(_WorkspacePreferences.GetCurrent().StackFrames.TotalFrameLimit, true);
				}

				void ApplyItemVisibility(SourceFrameViewModel wrapper, bool isCurrentlyVisible)
				{
					// Keep the flags outside the dynamic mask and add DetailFlags
					// only while the frame is actually visible.
					const FrameFlags dynamicMask = FrameFlags.FrameStorage | FrameFlags.LiveRanges;
					var staticFlags = wrapper.Frame.GetDetailFlags() & ~dynamicMask;
					// Example: a frame holds FrameStorage plus some other bit X, and DetailFlags
					// is FrameStorage|LiveRanges. While visible the frame gets
					// X|FrameStorage|LiveRanges; when hidden it keeps only X.
					wrapper.Frame.SetDetailFlags(((isCurrentlyVisible ? DetailFlags & dynamicMask : 0) | staticFlags));
				}

				void UpdateDetailFlags()
				{
					// The Size or Range column needs FrameStorage, and the AccumulatedSize column
					// needs LiveRanges. Tracker.Refresh then runs; its callback,
					// ApplyItemVisibility, is what copies DetailFlags onto frames.
					if (ShowSizeColumn || ShowRangeColumn)
						DetailFlags |= FrameFlags.FrameStorage;
					else
						DetailFlags &= ~FrameFlags.FrameStorage;

					if (ShowAccumulatedSizeColumn)
						DetailFlags |= FrameFlags.LiveRanges;
					else
						DetailFlags &= ~FrameFlags.LiveRanges;

					Tracker.Refresh();
				}

				public bool ShowSizeColumn
				{
					get => _Preferences.Value.Columns.Size;
					set
					{
						if (ShowSizeColumn == value)
							return;
						// Each column setter writes through MarkUnsaved and then computes
						// DetailFlags again.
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

				public bool ShowFunctionArguments
				{
					get => _Preferences.Value.ShowFunctionArguments;
					set
					{
						if (ShowFunctionArguments == value)
							return;
						_Preferences.MarkUnsaved().ShowFunctionArguments = value;
						OnPropertyChanged(nameof(ShowFunctionArguments));
						// The request flags are rebuilt, since FunctionArguments depends on this
						// value.
						_Model.UpdateDebuggerRequests();
					}
				}

				public bool TrimTemplateSpecializations
				{
					get => _Preferences.Value.TrimTemplateSpecializations;
					set
					{
						if (TrimTemplateSpecializations == value)
							return;
						_Preferences.MarkUnsaved().TrimTemplateSpecializations = value;
						OnPropertyChanged(nameof(TrimTemplateSpecializations));
						// The frames are filtered again after this change.
						_Model.ApplyFilter();
					}
				}

				public bool UnwindPastMain
				{
					// Held in a field of this model rather than in _Preferences. Changing it
					// rebuilds the request flags, which set KeepDeepFrames from it.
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

				public void Dispose()
				{
					// Removes the handler added in the constructor.
					_WorkspacePreferences.RemoveChunkHandler(WorkspacePreferences_ChunkEvent);
				}
			}
		}
	}
}
