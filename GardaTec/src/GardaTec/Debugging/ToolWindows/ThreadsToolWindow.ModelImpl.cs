/*
 * Keeps a tree of thread nodes in step with the threads of the debugger's active stop model. Each
 * thread node expands into one child node per stack frame. The control's visibility drives the
 * wiring. When shown, the model hooks debugger context events and call-stack preference changes,
 * binds to the active stop model and rebuilds the nodes. When hidden, it unhooks them and binds to
 * null. The node dictionary and the tree's root elements are changed together by full rebuilds,
 * incremental adds and removes, and resets. The debugger's thread request flags are recomputed
 * whenever visibility, pause state or the location column setting changes.
 */
using Avalonia.Controls;
using DravidorDevTools;
using DravidorDevTools.Debugging;
using Dravidor.Core.Tools;
using Dravidor.GUI;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Trees;
using System;
using System.ComponentModel;
using System.Linq;

namespace GardaTec.Debugging.ToolWindows
{
	public partial class ThreadsToolWindow
	{
		public class ModelImpl : CloseableToolWindow, IGuiAwareToolWindow, IToolWindow, IDisposable
		{
			private readonly ThreadsToolWindow _Control;

			public PreferencesModel Preferences { get; }

			public FilterableTreeModel<ThreadNodeBase> Tree { get; } = new FilterableTreeModel<ThreadNodeBase>(true);
			/// <summary>
			/// Maps each thread pointer to its node so a removed thread can be found, taken out of
			/// the tree and disposed; it must always hold the same nodes as Tree.RootElements.
			/// </summary>
			readonly System.Collections.Generic.Dictionary<ThreadPointer, ThreadNode> _ThreadNodes = new();

			public ModelImpl(IServiceLocator serviceLocator, OperationIdentifier identifier)
			: base(identifier.WithComponent("ThreadsToolWindow"))
			{
				_Host = serviceLocator;

				// Set up the control and its associated model
				_Control = new ThreadsToolWindow(this);

				// Setup preferences.
				_Preferences = ((ISettingsManager)_Host.MostCompleteServiceLocator.GetSettingsManager()).GetNamedSettings<ThreadViewPreferences>();
				_StackPreferences = ((ISettingsManager)_Host.MostCompleteServiceLocator.GetSettingsManager()).GetNamedSettings<CallStackPreferences>();
				// Created after _Preferences is assigned because it wraps it, and before the
				// visibility callback, because UpdateDebuggerRequests reads
				// Preferences.ShowLocationColumn.
				Preferences = new PreferencesModel(_Preferences, this);
				Tree.InitializeTreeRoot(new TreeRootNode());

				// Subscribe to debugger events only while the tool window is visible
				PortableSimpleControl.MonitorVisibility(_Control, visible =>
				{
					// Stored first because UpdateDebuggerRequests at the end of this callback
					// reads it.
					_IsVisible = visible;
					if (visible)
					{
						_Host.MostCompleteServiceLocator.GetDebugger().AddDebugContextEventHandler(Debugger_DebugContextEvent);
						_StackPreferences.ValueChanged += _StackPreferences_ValueChanged;
						// Calls the handler once by hand so the bindings pick up current values;
						// the handler ignores both arguments, so a null snapshot is fine.
						_StackPreferences_ValueChanged(_StackPreferences, null);
						UpdateThreads(_Host.MostCompleteServiceLocator.GetDebugger().GetActiveRealDebugContext());
					}
					else
					{
						_Host.MostCompleteServiceLocator.GetDebugger().RemoveDebugContextEventHandler(Debugger_DebugContextEvent);
						_StackPreferences.ValueChanged -= _StackPreferences_ValueChanged;
						// Passing null unhooks the stop model's thread handler and marks the view
						// stale, but it leaves the existing nodes in the tree.
						UpdateThreads(null);
					}
					UpdateDebuggerRequests();
				});
			}

			/// <summary>
			/// Both properties read call-stack preferences, so any change to those settings
			/// re-raises their notifications and re-evaluates the request flags.
			/// </summary>
			void _StackPreferences_ValueChanged(INamedSettingsSource<CallStackPreferences> settings, RawSettingsSnapshot<CallStackPreferences> prefs)
			{
				NotifyPropertyChanged(nameof(HighlightOtherThreads));
				NotifyPropertyChanged(nameof(IsPaused));
				UpdateDebuggerRequests();
			}

			/// <summary>
			/// Reads the debugger's current flags and toggles only the ThreadInfos and
			/// ThreadLocations bits, leaving every other request untouched. Example: visible, not
			/// paused and location column off sets ThreadInfos and clears ThreadLocations; hidden
			/// or paused clears both.
			/// </summary>
			void UpdateDebuggerRequests()
			{
				var flags = _Host.MostCompleteServiceLocator.GetDebugger().GetDebugRequests();
				if (_IsVisible && !IsPaused)
					flags |= DebuggerRequestIDs.ThreadInfos;
				else
					flags &= ~DebuggerRequestIDs.ThreadInfos;

				if (_IsVisible && !IsPaused && Preferences.ShowLocationColumn)
					flags |= DebuggerRequestIDs.ThreadLocations;
				else
					flags &= ~DebuggerRequestIDs.ThreadLocations;

				_Host.MostCompleteServiceLocator.GetDebugger().SetDebugRequests(flags);
			}

			/// <summary>
			/// Stored as HighlightInactiveFrames in the call-stack preferences rather than in this
			/// model; an unchanged value returns early with no notification.
			/// </summary>
			public bool HighlightOtherThreads
			{
				get { return _StackPreferences.Value.HighlightInactiveFrames; }
				set
				{
					if (value == _StackPreferences.Value.HighlightInactiveFrames)
						return;
					_StackPreferences.MarkUnsaved().HighlightInactiveFrames = value;
					_StackPreferences.NotifyValueChanged();
					NotifyPropertyChanged(nameof(HighlightOtherThreads));
					UpdateDebuggerRequests();
				}
			}
			

			/// <summary>
			/// Stored as SuspendUpdates; while it is true UpdateDebuggerRequests clears both thread
			/// request bits, so the debugger stops gathering thread data for this window.
			/// </summary>
			public bool IsPaused
			{
				get { return _StackPreferences.Value.SuspendUpdates; }
				set
				{
					if (value == _StackPreferences.Value.SuspendUpdates)
						return;
					_StackPreferences.MarkUnsaved().SuspendUpdates = value;
					_StackPreferences.NotifyValueChanged();
					NotifyPropertyChanged(nameof(IsPaused));
					UpdateDebuggerRequests();
				}
			}

			/// <summary>
			/// The two checks are independent. Stopped rebinds to the active context and clears the
			/// selection. ProcessStateChanged only refreshes the highlighting of the existing
			/// thread nodes.
			/// </summary>
			private void Debugger_DebugContextEvent(object sender, DebugContextEventArgs e)
			{
				if (e is DebugContextEventArgs.Stopped)
				{
					UpdateThreads(_Host.MostCompleteServiceLocator.GetDebugger().GetActiveRealDebugContext());
					Tree.GetTreeCore().ClearSelection(null);
				}
				if (e is DebugContextEventArgs.ProcessStateChanged)
				{
					foreach (var th in Tree.RootElements.OfType<ThreadNode>())
						th.ApplyState();
				}
			}

			/// <summary>
			/// Disposes each node first, which detaches its info-loaded handler and disposes its
			/// frame children, and only then clears the tree and the dictionary. Suspension batches
			/// the tree updates.
			/// </summary>
			void ResetTreeNodes()
			{
				using (Tree.Suspend(false))
				{
					foreach (var thread in _ThreadNodes.Values)
						thread.Dispose();
					Tree.RootElements.Clear();
					_ThreadNodes.Clear();
				}
			}

			IDBDiscoveredStopModel _StopModel;
			readonly IServiceLocator _Host;

			private bool _IsVisible;
			bool _FramesNeeded;

			/// <summary>
			/// Passing the same model again does nothing. Otherwise the ThreadsChanged handler
			/// moves from the old model to the new one before a full rebuild. A null model leaves
			/// the view stale, with its old nodes kept.
			/// </summary>
			void UpdateThreads(IDBDiscoveredStopModel model)
			{
				if (_StopModel == model)
					return;

				if (_StopModel != null)
					_StopModel.RemoveThreadsChangedHandler(StopModel_ThreadsChanged);

				_StopModel = model;
				if (_StopModel != null)
					_StopModel.AddThreadsChangedHandler(StopModel_ThreadsChanged);

				RebuildAllThreadNodes(_StopModel?.GetAllThreads());
			}

			bool _IsStale;
			readonly INamedSettings<ThreadViewPreferences> _Preferences;
			readonly INamedSettings<CallStackPreferences> _StackPreferences;
			public bool IsStale
			{
				get { return _IsStale; }
				private set
				{
					_IsStale = value;
					NotifyPropertyChanged(nameof(IsStale));
				}
			}
			/// <summary>
			/// A null array only sets IsStale and returns without touching any node. Otherwise
			/// every node is disposed and one fresh ThreadNode is created per pointer, in array
			/// order.
			/// </summary>
			void RebuildAllThreadNodes(ThreadPointer[] allThreads)
			{
				IsStale = allThreads == null;
				if (allThreads == null)
					return;

				using (Tree.Suspend(false))
				{
					ResetTreeNodes();
					foreach (var thread in allThreads ?? [])
					{
						var th = new ThreadNode(_StopModel, thread, this);
						_ThreadNodes[thread] = th;
						Tree.RootElements.Add(th);
					}
				}
			}
			/// <summary>
			/// Only Added arguments are handled, and they carry both new threads and removed ones.
			/// A removed pointer with no node in the dictionary is skipped.
			/// </summary>
			void StopModel_ThreadsChanged(object sender, TypedEventArgs<ThreadPointer> e)
			{
				if (e is TypedEventArgs<ThreadPointer>.Added add)
				{
					using (Tree.Suspend(false))
					{
						if (add.Entities != null)
							foreach (var thread in add.Entities)
							{
								var th = new ThreadNode(_StopModel, thread, this);
								_ThreadNodes[thread] = th;
								Tree.RootElements.Add(th);
							}
						if (add.Removed != null)
							foreach (var thread in add.Removed)
								if (_ThreadNodes.TryGetValue(thread, out var th))
								{
									Tree.RootElements.Remove(th);
									th.Dispose();
									_ThreadNodes.Remove(thread);
								}

					}
				}
			}
			#region IToolWindow Members

			public string Name => "Threads";

			public object Icon => PortableDebugToolWindowType.Threads;

			public object Control => _Control;

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public void OnFocusStateChanged(PortableToolWindowFocusState id)
			{
			}

			/// <summary>
			/// A selected thread node activates its thread, and a selected frame node navigates to
			/// its location. No selection, or any other node type, does nothing.
			/// </summary>
			internal void ActivateSelection()
			{
				if (this.Tree.GetFirstSelectedNode() is ThreadNode th)
					th.Thread.Activate();
				else if (this.Tree.GetFirstSelectedNode() is ThreadFrameNode frame)
					frame.Frame.Frame.Navigate(OutputRedirectionBehavior.PreserveActiveIfVisible);
			}
			#endregion
			/// <summary>
			/// ResetTreeNodes runs before UpdateThreads(null), so every node is disposed before the
			/// stop model handler is removed.
			/// </summary>
			public override void Dispose()
			{
				ResetTreeNodes();

				UpdateThreads(null);

				base.Dispose();
			}

			/// <summary>
			/// _FramesNeeded is never reset in this code. Once set, every existing thread node and
			/// every node created later includes Stack in its request.
			/// </summary>
			internal void RequestFrames()
			{
				_FramesNeeded = true;
				UpdateThreadsRequestedFields();
			}

			internal void UpdateThreadsRequestedFields()
			{
				foreach (var th in Tree.RootElements.OfType<ThreadNode>())
					th.UpdateRequestedFields();
			}

			/// <summary>
			/// Uses ExpandedByUser so that the ThreadNode override also requests stack info for
			/// each thread it expands.
			/// </summary>
			internal void SetExpandedStateForAll(bool expanded)
			{
				using (Tree.Suspend(false))
					foreach (var thread in Tree.RootElements.OfType<ThreadNode>())
						thread.SetIsExpandedFromGUIThread(expanded, InternalExpandRequestReason.ExpandedByUser);
			}

			/// <summary>
			/// Activates the selection first so the stack view focused by the command shows the
			/// chosen thread or frame.
			/// </summary>
			internal void GoToStackView()
			{
				ActivateSelection();
				_Host.MostCompleteServiceLocator.GetDebugger().GetClientMenuServices().ExecuteCommandSync(DravidorDevTools.Debugging.Toolbars.DebugCommandID.FocusStackFrames);

			}
			public abstract class ThreadNodeBase : TextFilterableTreeNode<ThreadNodeBase>, INotifyPropertyChanged, IHighlightableBlockProviders, IDisposable, IParentAwareExpandableTreeNode, ICoreAwareTreeNode
			{
				private ObservableLineExecutionState _SelectionState;
				public abstract string ID { get; }

				public abstract IParentAwareExpandableTreeNode ParentExpandableNode { get; }

				public virtual bool IsTransparent => false;
				/// <summary>
				/// Raises PropertyChanged only when the value actually changes.
				/// </summary>
				public virtual ObservableLineExecutionState SelectionState
				{
					get { return _SelectionState; }
					protected set
					{
						if (_SelectionState == value)
							return;
						_SelectionState = value;
						OnPropertyChanged(nameof(SelectionState));
					}
				}

				public string PersistentID => null;

				public override BasicFilterMatchResult ApplyTextFilter(string filterText)
				{
					var result = base.ApplyTextFilter(filterText);
					if (result.Match == FilterMatchKind.EntityIdNotMatched)
						return new BasicFilterMatchResult(result.Match, FilterMatchKind.ChildIdMatch); // Only parents can be filtered by internal thread ID
					return result;
				}

				public virtual string LocationText { get; }

				public virtual void Dispose() { }

				protected ThreadNodeBase() : base(null)
				{
				}
			}
			/// <summary>
			/// Root node for one thread. It subscribes to the thread's info-loaded event on
			/// construction and unsubscribes in Dispose, so every node must be disposed when it
			/// leaves the tree.
			/// </summary>
			public class ThreadNode : ThreadNodeBase
			{
				readonly IDBDiscoveredStopModel _StopModel;
				readonly ThreadsToolWindow.ModelImpl _OuterModel;

				public readonly ThreadPointer Thread;

				public override IParentAwareExpandableTreeNode ParentExpandableNode => null;

				/// <summary>
				/// The handler is attached before fields are requested, so the load notifications
				/// reach this node. The node starts collapsed, and ApplyState sets its initial
				/// highlight.
				/// </summary>
				public ThreadNode(IDBDiscoveredStopModel stopModel, ThreadPointer thread, ModelImpl outerModel)
				{
					_StopModel = stopModel;
					Thread = thread;
					_OuterModel = outerModel;
					Thread.AddInfoLoadedHandler(_Thread_InfoLoaded);
					SetIsExpandedFromGUIThread(false, InternalExpandRequestReason.InitialState);
					UpdateRequestedFields();
					ApplyState();
				}

				/// <summary>
				/// Starts from the thread's currently selected fields and adds Stack only after the
				/// outer model has asked for frames.
				/// </summary>
				public void UpdateRequestedFields()
				{
					ThreadInfo request = Thread.GetSelectedFields();
					if (_OuterModel._FramesNeeded)
						request |= ThreadInfo.Stack;
					Thread.RequestSelectedInfo(request);
				}

				/// <summary>
				/// Each loaded field group raises only the notifications that depend on it; a Stack
				/// load replaces the child frame nodes.
				/// </summary>
				private void _Thread_InfoLoaded(object sender, ThreadInfoLoadedEventArgs e)
				{
					if (e.Fields.HasFlag(ThreadInfo.Basic))
					{
						OnPropertyChanged(nameof(ID));
						OnPropertyChanged(nameof(Name));
						OnPropertyChanged(nameof(HighlightBlocks));
					}
					if (e.Fields.HasFlag(ThreadInfo.Stack))
						RebuildFrameNodes(GetChildren());
					if (e.Fields.HasFlag(ThreadInfo.Location))
						OnPropertyChanged(nameof(LocationText));
				}

				public override string LocationText => Thread.GetCurrentFrame()?.Location;

				/// <summary>
				/// Always true, so the expander shows before any frames have loaded.
				/// </summary>
				public override bool HasChildren => true;

				protected override void LoadInitialChildren(ItemCollectionWithChildLocationProvider<ThreadNodeBase> childrenToPopulate)
				{
					base.LoadInitialChildren(childrenToPopulate);
					RebuildFrameNodes(childrenToPopulate);
				}

				/// <summary>
				/// Old frame nodes are disposed to detach their PropertyChanged handlers before the
				/// list is cleared; a null frame array leaves no children.
				/// </summary>
				private void RebuildFrameNodes(ItemCollectionWithChildLocationProvider<ThreadNodeBase> childrenToPopulate)
				{
					foreach (var child in childrenToPopulate)
						child.Dispose();
					childrenToPopulate.Clear();
					foreach (var frame in Thread.GetFrames() ?? [])
						childrenToPopulate.Add(new ThreadFrameNode(this, frame));
				}
				/// <summary>
				/// Only a user expansion asks for the stack. Collapsing, or setting the initial
				/// state, changes nothing in the request.
				/// </summary>
				public override void SetIsExpandedFromGUIThread(bool expanded, InternalExpandRequestReason reason)
				{
					if (expanded && reason == InternalExpandRequestReason.ExpandedByUser)
						Thread.RequestSelectedInfo(Thread.GetSelectedFields() | ThreadInfo.Stack);

					base.SetIsExpandedFromGUIThread(expanded, reason);
				}


				public override string ID => Thread.GetBasicInfo().GetIdentifierText();

				public override string Name => Thread.GetBasicInfo().GetName();

				public override void Dispose()
				{
					Thread.RemoveInfoLoadedHandler(_Thread_InfoLoaded);
					foreach (var frame in GetChildren())
						frame.Dispose();
					base.Dispose();
				}

				/// <summary>
				/// The thread selected in the stop model gets CurrentIPPointer and all others get
				/// Normal; a null stop model gives Normal. Children are then refreshed because
				/// their state depends on the parent's.
				/// </summary>
				public void ApplyState()
				{
					SelectionState = _StopModel?.GetSelectedThread() == Thread ? ObservableLineExecutionState.CurrentIPPointer : ObservableLineExecutionState.Normal;
					foreach (var child in GetChildren())
						if (child is ThreadFrameNode frame)
							frame.UpdateSelectionState();
				}
			}


			public class ThreadFrameNode : ThreadNodeBase, IThreadFrameNode, IHighlightableBlockProviders
			{
				public DBLocationWithObservableFileLine Frame { get; }

				private readonly ThreadNode _Parent;
				public override IParentAwareExpandableTreeNode ParentExpandableNode => _Parent;

				/// <summary>
				/// A frame whose intended optimization state is null or empty is transparent.
				/// </summary>
				public override bool IsTransparent => string.IsNullOrEmpty(Frame?.Frame?.GetIntendedOptimizationState());
				public ThreadFrameNode(ThreadNode parent, ThreadFrame frame)
				{
					_Parent = parent;
					Frame = new(frame, null);
					frame.PropertyChanged += Frame_PropertyChanged;
					UpdateSelectionState();
				}
				/// <summary>
				/// Frames of a thread that is not selected stay Normal. For the selected thread,
				/// CurrentIPPointer becomes RedirectedInstructionPointer and CallIPPointer becomes
				/// CalledInstructionPointer; any other state passes through unchanged.
				/// </summary>
				public void UpdateSelectionState()
				{
					if (_Parent.SelectionState == ObservableLineExecutionState.Normal)
					{
						SelectionState = ObservableLineExecutionState.Normal;
						return;
					}

					var flags = Frame.Frame.GetExecutionState();
					SelectionState = flags switch
					{
						ObservableLineExecutionState.CurrentIPPointer => ObservableLineExecutionState.RedirectedInstructionPointer,
						ObservableLineExecutionState.CallIPPointer => ObservableLineExecutionState.CalledInstructionPointer,
						_ => flags,
					};
				}

				/// <summary>
				/// Reacts only when the frame reports a property named SelectionState.
				/// </summary>
				private void Frame_PropertyChanged(object sender, PropertyChangedEventArgs e)
				{
					if (e.PropertyName == nameof(SelectionState))
						UpdateSelectionState();
				}

				public override string ID => null; // no IDs for kids

				public override string Name => Frame.Frame.GetFunctionName();

				public override void Dispose()
				{
					Frame.Frame.PropertyChanged -= Frame_PropertyChanged;
					base.Dispose();
				}
			}
			/// <summary>
			/// Exposes the thread-view column settings for binding. Changing the location column
			/// recomputes the debugger requests, because locations are requested only while that
			/// column is shown.
			/// </summary>
			public class PreferencesModel : NotifyPropertyChangedImpl
			{
				private readonly INamedSettings<ThreadViewPreferences> _Preferences;
				private readonly ModelImpl _Model;

				public PreferencesModel(INamedSettings<ThreadViewPreferences> preferences, ModelImpl model)
				{
					_Model = model;
					_Preferences = preferences;
				}

				public bool ShowLocationColumn
				{
					get => _Preferences.Value.Columns.Location;
					set {
						if (ShowLocationColumn == value)
							return;
						_Preferences.MarkUnsaved().Columns.Location = value;
						OnPropertyChanged(nameof(ShowLocationColumn));
						_Model.UpdateDebuggerRequests();
					}
				}
			}
		}
	}
}
