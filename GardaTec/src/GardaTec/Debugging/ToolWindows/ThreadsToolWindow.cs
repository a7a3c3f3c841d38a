/*
 * Shows the debugged threads as a WPF tree in which each thread node expands into its call-stack
 * frames, and forwards UI actions to the nested ModelImpl, mostly under a wait cursor. ModelImpl
 * listens to the debug context and the current stop model only while visible. It rebuilds all
 * thread nodes when the stop model changes and adds or removes single nodes on incremental
 * thread-change events. A thread-to-node map is kept in step with Tree.Nodes, and nodes are
 * disposed on removal so their thread handlers are unhooked. The frame and location fields
 * requested from the debugger follow visibility, the pause preference and the location-column
 * preference.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// Interaction logic for ThreadsToolWindow.xaml
	/// </summary>
	public partial class ThreadsToolWindow : UserControl
	{
		public ThreadsToolWindow(ModelImpl vm)
		{
			// Model is assigned before InitializeComponent so it already exists while the XAML
			// content is created.
			Model = vm;
			this.InitializeComponent();
		}

		public ModelImpl Model
		{
			get;
		}

		private void HyperTreeGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ErrorReporter2.RunWaitCursorTask(this, () => Model.ActivateSelection());
			// Marking the event handled keeps the double-click from also reaching parent elements.
			e.Handled = true;
		}

		private void BasicFilterBox_TextChanged(object sender, EventArgs e)
		{
			// Any change to the filter text turns on frame loading for every thread, and any
			// exception is swallowed so typing never throws out of the handler.
			try
			{
				Model.RequestFrames();
			}
			catch
			{
			}
		}

		private void ExpandAllStacks_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunWaitCursorTask(this, () =>
			{
				// Expansion goes through ExpandSource.ByUser, so expanding also makes each thread
				// request its frames.
				Model.SetExpandedStateForAll(true);
			});
		}

		private void CollapseAllStacks_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunWaitCursorTask(this, () =>
			{
				Model.SetExpandedStateForAll(false);
			});
		}

		private void GoToStackView_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.RunWaitCursorTask(this, () =>
			{
				Model.GoToStackView();
			});
		}

		#region Implementation

		public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware, IDisposable
		{
			public PreferencesModel Preferences{get;}
			public ObservableTree<ThreadNodeBase> Tree { get; }

			private void _StackPreferences_ValueChanged(PreferenceHolder<CallStackPreferences> source,
			PreferenceChangedArgs<CallStackPreferences> args)
			{
				// Also called with null args from SetVisible to resync state, so args must not be
				// read here.
				OnPropertyChanged(nameof(HighlightOtherThreads));
				OnPropertyChanged(nameof(IsPaused));
				UpdateDebuggerRequests();
			}

			private void UpdateDebuggerRequests()
			{
				// Starts from the fields already requested, so bits other than Frames and Location
				// are kept. Example: visible, not paused, location column off gives Frames set and
				// Location cleared; paused clears both.
				var newReqs = _Host.Debugger.GetDebugContext().GetThreadsRequestedFields();
				const StepFlags framesReqs   = StepFlags.Frames;
				const StepFlags locationReqs = StepFlags.Location;

				if (_IsVisible && !IsPaused)
					newReqs |= framesReqs;
				else
					newReqs &= ~framesReqs;

				if (_IsVisible && !IsPaused && Preferences.ShowLocationColumn)
					newReqs |= locationReqs;
				else
					newReqs &= ~locationReqs;

				_Host.Debugger.GetDebugContext().SetThreadsRequestedFields(newReqs);
			}

			public bool HighlightOtherThreads
			{
				get { return _StackPreferences.Value.HighlightInactiveFrames; }
				set
				{
					if (value == _StackPreferences.Value.HighlightInactiveFrames)
						return;
					// An equal value returns early, so no save mark or notification is raised when
					// nothing changes.
					_StackPreferences.MarkUnsaved().HighlightInactiveFrames = value;
					_StackPreferences.NotifyValueChanged();
					OnPropertyChanged(nameof(HighlightOtherThreads));
					UpdateDebuggerRequests();
				}
			}

			public bool IsPaused
			{
				// Maps to the SuspendUpdates preference; while true, UpdateDebuggerRequests stops
				// requesting frames and location.
				get { return _StackPreferences.Value.SuspendUpdates; }
				set
				{
					if (value == _StackPreferences.Value.SuspendUpdates)
						return;
					_StackPreferences.MarkUnsaved().SuspendUpdates = value;
					_StackPreferences.NotifyValueChanged();
					OnPropertyChanged(nameof(IsPaused));
					UpdateDebuggerRequests();
				}
			}

			private void Debugger_DebugContextEvent(object sender, DisassemblyStateArgs e)
			{
				// The two checks are independent; SessionStopped rebinds to the current stop model
				// before refreshing the tree.
				if (e is DisassemblyStateArgs.SessionStopped)
				{
					UpdateThreads(_Host.Debugger.GetDebugContext().GetStopModel());
					Tree.Refresh();
				}

				if (e is DisassemblyStateArgs.SelectionChanged)
				{
					// Only ThreadNode entries are updated; each one passes the new selection on to
					// its frame nodes.
					foreach(var node in Tree.Nodes.OfType<ThreadNode>())
						node.ApplyState();
				}
			}

			private void ResetTreeNodes()
			{
				// Each node is disposed first to unhook its thread handler, then the tree and the
				// map are cleared together so they stay consistent.
				using (Tree.DeferUpdates(false))
				{
					foreach (var node in _ThreadNodes.Values)
						node.Dispose();
					Tree.Nodes.Clear();
					_ThreadNodes.Clear();
				}
			}

			private void UpdateThreads(JointStopInfoModel newStopInfo)
			{
				// Passing the same stop model does nothing; otherwise the thread-change handler
				// moves from the old model to the new one before the rebuild.
				if (_StopModel == newStopInfo)
					return;

				if (_StopModel != null)
					_StopModel.RemoveThreadsChangedHandler(StopModel_ThreadsChanged);
				_StopModel = newStopInfo;
				if (_StopModel != null)
					_StopModel.AddThreadsChangedHandler(StopModel_ThreadsChanged);
				RebuildAllThreadNodes(_StopModel?.GetThreads());
			}

			private bool _IsStale;

			public bool IsStale
			{
				get => _IsStale;
				// Raises a change notification on every set, even when the value is unchanged.
				private set
				{
					_IsStale = value;
					OnPropertyChanged(nameof(IsStale));
				}
			}

			private void RebuildAllThreadNodes(DebuggedThread[] threads)
			{
				// A null thread list, such as after detaching, only marks the view stale and
				// leaves the existing nodes in place.
				IsStale = (threads == null);

				if (threads == null) 
					return;

				using (Tree.DeferUpdates(false))
				{
					ResetTreeNodes();
					foreach (var thread in threads ?? new DebuggedThread[0])
					{
						var node = new ThreadNode(_StopModel, thread, this);
						_ThreadNodes[thread] = node;
						Tree.Nodes.Add(node);
					}
				}
			}

			private void StopModel_ThreadsChanged(object sender, RefreshableCollectionEvent<DebuggedThread> e)
			{
				// Only Fresh events are handled; added threads get new nodes, and deleted threads
				// are removed, disposed and unmapped if they have a node.
				if (e is RefreshableCollectionEvent<DebuggedThread>.Fresh freshEvent)
				{
					using (Tree.DeferUpdates(false))
					{
						if(freshEvent.NewValues != null)
							foreach (var newThread in freshEvent.NewValues)
							{
								var node = new ThreadNode(_StopModel, newThread, this);
								_ThreadNodes[newThread] = node;
								Tree.Nodes.Add(node);
							}

						if(freshEvent.DeletedValues != null)
							foreach (var oldThread in freshEvent.DeletedValues)
							{
								// Deleted threads without a node are skipped.
								if (_ThreadNodes.TryGetValue(oldThread, out var node))
								{
									Tree.Nodes.Remove(node);
									node.Dispose();
									_ThreadNodes.Remove(oldThread);
								}
							}
					}
				}
			}

			public string Name => "Threads";

			public object Icon => PortableDebugToolWindowType.Threads;

			public object Control => _Control;
			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;
			/// <summary>
			/// Focus changes are ignored.
			/// </summary>
			public void OnFocusStateChanged(FocusState info)
			{
			}

			internal void ActivateSelection()
			{
				// A thread node switches to its thread and a frame node activates its frame; no
				// selection or any other node type does nothing.
				if (Tree.GetSelectedItem() is ThreadNode node)
					node.Thread.SwitchToThread();
				else if (Tree.GetSelectedItem() is ThreadFrameNode frameNode)
					frameNode.Frame.Frame.Activate(FrameActivationFlags.Default);
			}

			public override void Dispose()
			{
				// Nodes are cleared first, then UpdateThreads(null) detaches the stop-model
				// handler and marks the view stale.
				ResetTreeNodes();
				UpdateThreads(null);
				base.Dispose();
			}

			internal void RequestFrames()
			{
				// The flag is never cleared in this code, so once set, every thread node created
				// afterwards also requests frames.
				_FramesNeeded = true;
				UpdateThreadsRequestedFields();
			}

			internal void UpdateThreadsRequestedFields()
			{
				foreach (var thread in Tree.Nodes.OfType<ThreadNode>())
					thread.UpdateRequestedFields();
			}

			internal void SetExpandedStateForAll(bool expand)
			{
				// Updates are deferred so expanding or collapsing many threads is applied as one
				// batch.
				using (Tree.DeferUpdates(false))
				{
					foreach (var t in Tree.Nodes.OfType<ThreadNode>())
						t.SetIsExpandedFromGUIThread(expand, ExpandSource.ByUser);
				}
			}

			internal void GoToStackView()
			{
				// The selection is activated first so the call stack view opens on the chosen
				// thread or frame.
				ActivateSelection();
				_Host.Debugger.GetDebugContext().GetStackTrace().ActivateThread(DebuggerGuiCommand.ShowCallStack);
			}

			private void SetVisible(bool visible)
			{
				_IsVisible = visible;
				if (visible)
				{
					_Host.Debugger.GetDebugContext().AddDebugContextEventHandler(Debugger_DebugContextEvent);
					_StackPreferences.ValueChanged += _StackPreferences_ValueChanged;
					// Invoking the handler right away syncs both bound properties with the
					// preferences on becoming visible.
					_StackPreferences_ValueChanged(_StackPreferences, null);
					UpdateThreads(_Host.Debugger.GetDebugContext().GetStopModel());
				}
				else
				{
					_Host.Debugger.GetDebugContext().RemoveDebugContextEventHandler(Debugger_DebugContextEvent);
					_StackPreferences.ValueChanged -= _StackPreferences_ValueChanged;
					UpdateThreads(null);
				}
				// Runs after _IsVisible is updated, so hiding the window stops the frame and
				// location requests.
				UpdateDebuggerRequests();
			}

			#region Nodes implementation

			public abstract partial class ThreadNodeBase : TreeNodeBase<ThreadNodeBase>, INotifyPropertyChanged, ISelectableLine, IDisposable, IExpandableParent, ICopyableNode
			{
				public virtual bool IsTransparent => false;

				public virtual ObservableLineExecutionState SelectionState
				{
					get => _SelectionState;
					protected set
					{
						// Notification is raised only when the state actually changes.
						if (_SelectionState == value)
							return;
						_SelectionState = value;
						OnPropertyChanged(nameof(SelectionState));
					}
				}

				public string PersistentID => null;

				public override FilterResult ApplyTextFilter(string filter)
				{
					var result = base.ApplyTextFilter(filter);
					// A Default match gets the TransparentToBaseFilter flag; any other result is
					// returned as is.
					if (result.Kind == FilterMatchKind.Default)
						return new FilterResult(result.Kind, FilterFlags2.TransparentToBaseFilter);
					return result;
				}

				public virtual string LocationText => null;

				public virtual void Dispose()
				{
				}

				protected ThreadNodeBase()
					: base(default(string))
				{
				}
			}

			public partial class ThreadNode : ThreadNodeBase
			{
				public override IExpandableParent ParentExpandableNode => null;
				/// <summary>
				/// Starts collapsed, pushes its requested fields and sets its initial selection
				/// state; Dispose must be called to remove the info handler added here.
				/// </summary>
				public ThreadNode(JointStopInfoModel stopModel, DebuggedThread thread, ModelImpl outerModel)
				{
					_StopModel = stopModel;
					Thread = thread;
					_OuterModel = outerModel;
					Thread.AddInfoLoadedHandler(_Thread_InfoLoaded);
					SetIsExpandedFromGUIThread(false, ExpandSource.Default);
					UpdateRequestedFields();
					ApplyState();
				}

				public void UpdateRequestedFields()
				{
					// Only adds the Frames bit when the outer flag is set; it never clears
					// requested bits.
					var mask = Thread.GetRequestedFields();
					if (_OuterModel._FramesNeeded)
						mask |= ThreadInfoFields.Frames;
					Thread.SetRequestedFields(mask);
				}

				private void _Thread_InfoLoaded(object sender, ThreadInfoChangeEventArgs args)
				{
					// Each changed-field bit is handled separately: name/ID raises text
					// notifications, frames rebuild the children, and location refreshes
					// LocationText.
					if ((args.ChangedFields & ThreadInfoFields.NameAndID) != 0)
					{
						OnPropertyChanged(nameof(ID));
						OnPropertyChanged(nameof(Name));
						OnPropertyChanged("HighlightBlocks");
					}

					if ((args.ChangedFields & ThreadInfoFields.Frames) != 0)
						RebuildFrameNodes(GetChildren());
					if ((args.ChangedFields & ThreadInfoFields.Location) != 0)
						OnPropertyChanged(nameof(LocationText));
				}

				public override string LocationText => Thread.GetCachedInfo()?.CurrentLocation;

				/// <summary>
				/// Always true so the expander is shown before any frames have loaded.
				/// </summary>
				public override bool HasChildren => true;

				protected override void LoadInitialChildren(ChildCollection<ThreadNodeBase> xmlChildren)
				{
					base.LoadInitialChildren(xmlChildren);
					RebuildFrameNodes(xmlChildren);
				}

				private void RebuildFrameNodes(ChildCollection<ThreadNodeBase> xmlChildren)
				{
					// Old frame nodes are disposed before clearing; a null frame list leaves the
					// thread with no children.
					foreach(var node in xmlChildren)
						node.Dispose();
					xmlChildren.Clear();
					foreach (var frame in Thread.GetFrames() ?? new DebugFrame[0])
						xmlChildren.Add(new ThreadFrameNode(this, frame));
				}

				public override void SetIsExpandedFromGUIThread(bool expanded, ExpandSource reason)
				{
					// Only a user expansion adds the Frames request; collapsing does not remove
					// it.
					if (expanded && reason == ExpandSource.ByUser)
						Thread.SetRequestedFields(Thread.GetRequestedFields() | ThreadInfoFields.Frames);
					base.SetIsExpandedFromGUIThread(expanded, reason);
				}

				public override string ID => Thread.GetInfo().GetNumberString();

				public override string Name => Thread.GetInfo().GetAugmentedName();

				public override void Dispose()
				{
					Thread.RemoveInfoLoadedHandler(_Thread_InfoLoaded);
					foreach (var node in GetChildren())
						node.Dispose();
					base.Dispose();
				}

				public void ApplyState()
				{
					// The thread is marked current only when it is the stop model's selected
					// thread; children are then updated because their state depends on this one.
					SelectionState = _StopModel?.GetSelectedThread() == Thread ? ObservableLineExecutionState.HasCurrentExecutionPoint : ObservableLineExecutionState.Default;
					foreach (var node in GetChildren())
						if (node is ThreadFrameNode frameNode)
							frameNode.UpdateSelectionState();
				}
			}

			public partial class ThreadFrameNode : ThreadNodeBase, IThreadFrameNode, ISelectableLine
			{
				public SourceFrameViewModel Frame { get; }

				public override IExpandableParent ParentExpandableNode => _Parent;

				/// <summary>
				/// A frame with no text for function matching is transparent.
				/// </summary>
				public override bool IsTransparent => string.IsNullOrEmpty(Frame?.Frame?.GetTextForFunctionMatching());

				public void UpdateSelectionState()
				{
					// Frames of a thread that is not selected are always Default. Otherwise the
					// frame's own state is shown as inactive: HasCurrentExecutionPoint becomes
					// HasInactiveExecutionPoint, HasCallerPoint becomes HasInactiveCallerPoint,
					// and any other state passes through.
					if (_Parent.SelectionState == ObservableLineExecutionState.Default)
						SelectionState = ObservableLineExecutionState.Default;
					else
					{
						var subState = Frame.Frame.GetSelectionState();
						SelectionState = subState == ObservableLineExecutionState.HasCurrentExecutionPoint
							? ObservableLineExecutionState.HasInactiveExecutionPoint
							: subState == ObservableLineExecutionState.HasCallerPoint
								? ObservableLineExecutionState.HasInactiveCallerPoint
								: subState;
					}
				}

				private void Frame_PropertyChanged(object sender, PropertyChangedEventArgs e)
				{
					// Recomputes the state whenever the underlying frame reports a SelectionState
					// change.
					if (e.PropertyName == "SelectionState")
						UpdateSelectionState();
				}

				public override string ID => null;

				public override string Name => Frame.Frame.GetDecoratedName();

				public override void Dispose()
				{
					// Detaches the frame listener so a disposed node no longer reacts to frame
					// changes.
					Frame.Frame.PropertyChanged -= Frame_PropertyChanged;
					base.Dispose();
				}
			}
			#endregion Nodes implementation

			#region Preferences
			public partial class PreferencesModel : NotifyPropertyChangedImpl
			{
				public PreferencesModel(PreferenceStore<ThreadViewPreferences> preferences, ModelImpl outer)
				{
					_Model = outer;
					_Preferences = preferences;
				}

				public bool ShowLocationColumn
				{
					get => _Preferences.Value.Columns.Location;
					set
					{
						// An equal value returns early; otherwise the new value is saved and the
						// debugger requests are recomputed so the Location field is requested or
						// dropped.
						if (ShowLocationColumn == value)
							return;
						_Preferences.MarkUnsaved().Columns.Location = value;
						OnPropertyChanged(nameof(ShowLocationColumn));
						_Model.UpdateDebuggerRequests();
					}
				}
			}

			#endregion Preferences
		}
		#endregion Implementation
	}
}
