/*
 * Shows the debugger's breakpoints as a tree and lets the user edit them. Each top-level row wraps
 * one breakpoint and gets child rows only when that breakpoint has more than one known location.
 * The control forwards grid and menu events to ModelImpl, and most handlers catch exceptions and
 * pass them to the error reporter. ModelImpl subscribes to the breakpoint manager's list changes
 * and the debugger's state changes in its constructor and unsubscribes in Dispose. List changes
 * add, remove or rebuild rows, while state changes refresh only the rows from the last layout
 * pass. A separate array of selected breakpoint rows drives the keyboard commands and
 * double-click.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces.GUI;
using DravidorDevTools.Debugging;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.IDE.GUI.ToolWindows.Debugging
{
	public partial class BreakpointsToolWindow : UserControl
	{
		public BreakpointsToolWindow(ToolWindowDescriptor site)
		{
			// Model is assigned before InitializeComponent, so it is already set while the XAML
			// loads.
			Model = new ModelImpl(site, this);
			InitializeComponent();
		}

		public ModelImpl Model
		{
			get;
		}

		private void HyperTreeGridBox_SelectionChanged(object sender, HyperGridSelectionChangedEventArgs e)
		{
			Model.HandleSelection(e);
		}

		private void HyperTreeGridBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				Model.HandleKeyPress(e.Key);
			}
			catch (Exception ex)
			{
				// Exceptions from key handling are passed to the error reporter instead of
				// escaping the WPF event.
				ErrorReporter2.UnhandledException(this, ex);
			}
		}

		private void HyperTreeGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Model.HandleDoubleClick();
			}
			catch (Exception ex)
			{
				ErrorReporter2.UnhandledException(this, ex);
			}
		}

		private void HyperTreeGridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
		{
			// Records which rows are on screen, so a debugger state change refreshes only those
			// rows.
			Model.SetVisibleNodes(e);
		}

		private void EditCondition_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.EditSelectedNodeCondition();
			}
			catch (Exception ex)
			{
				ErrorReporter2.UnhandledException(this, ex);
			}
		}

		private void EnableAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ExecuteBulkCommand(ModelImpl.BulkCommand.EnableAll);
			}
			catch (Exception ex)
			{
				ErrorReporter2.UnhandledException(this, ex);
			}
		}

		private void DisableAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ExecuteBulkCommand(ModelImpl.BulkCommand.DisableAll);
			}
			catch (Exception ex)
			{
				ErrorReporter2.UnhandledException(this, ex);
			}
		}

		private void DeleteAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ExecuteBulkCommand(ModelImpl.BulkCommand.DeleteAll);
			}
			catch (Exception ex)
			{
				ErrorReporter2.UnhandledException(this, ex);
			}
		}

		private void GoToDisassembly_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The selected item may be a breakpoint row or a binding row, and GoToDisassembly
				// handles both.
				Model.GoToDisassembly(Model.Tree.GetSelectedItem());
			}
			catch (Exception ex)
			{
				ErrorReporter2.UnhandledException(this, ex);
			}
		}

		/// <summary>
		/// Common row type for the tree. Breakpoint rows override every member, while binding rows
		/// keep the base IsCurrent and ConditionText.
		/// </summary>
		public abstract class BreakpointNodeBase : TreeNodeBase<BreakpointNodeBase>, IBreakpointNodeBase
		{
			public virtual bool IsEnabled { get; set; }
			public abstract string LocationText { get; }
			public abstract ObservableBreakpointState ObservableState { get; }
			public abstract string HitCountText { get; }
			/// <summary>
			/// Only a breakpoint row can be the one the debugger stopped at; binding rows never are.
			/// </summary>
			public virtual bool IsCurrent => false;
			public virtual string ConditionText { get; }
			/// <summary>
			/// Raises change notifications for every displayed property so bound cells read them
			/// again. The reason is ignored here and used only by the BreakpointNode override.
			/// </summary>
			public virtual void InvalidateState(BreakpointInvalidationReason reason)
			{
				OnPropertyChanged(nameof(IsEnabled));
				OnPropertyChanged(nameof(ObservableState));
				OnPropertyChanged(nameof(HitCountText));
				OnPropertyChanged(nameof(IsCurrent));
				OnPropertyChanged(nameof(ConditionText));
			}

			protected BreakpointNodeBase() : base(null)
			{
			}
		}

		public partial class BreakpointNode : BreakpointNodeBase, IPortableBreakpoint, IBreakpointListener
		{
			public BreakpointBinding Breakpoint { get; }

			MainController _IDE;
			ModelImpl _Model;

			public BreakpointNode(BreakpointBinding breakpoint, MainController ide, ModelImpl model)
			{
				Breakpoint = breakpoint;
				_IDE = ide;
				_Model = model;
				// Registers this row as a listener on its breakpoint.
				breakpoint.AddListener(this);
				// Builds any child location rows, and the next line leaves the row collapsed at
				// first.
				RebuildBindingNodes();
				this.SetIsExpandedFromGUIThread(false, default(ExpandSource));
			}

			public override bool IsEnabled
			{
				get { return Breakpoint.IsEnabled; }
				set
				{
					// Writes through to the breakpoint, then notifies, so the checkbox shows the
					// breakpoint's own value.
					Breakpoint.IsEnabled = value;
					OnPropertyChanged(nameof(IsEnabled));
				}
			}

			public override string ConditionText => Breakpoint.EffectiveConfiguration.Condition;

			public override string LocationText
			{
				get
				{
					// A custom location wins. Otherwise the text is file name and one-based line,
					// for example "main.c:42".
					return Breakpoint.CustomLocation ?? $"{Breakpoint.Location.File.FileName}:{Breakpoint.Location.OneBasedLine}";
				}
			}

			public override ObservableBreakpointState ObservableState => Breakpoint.ObservableState;

			public override string HitCountText => Breakpoint.HitCountDescription;

			public override bool IsCurrent => Breakpoint.IsInCurrentProcess;

			public override void InvalidateState(BreakpointInvalidationReason reason)
			{
				base.InvalidateState(reason);
				// A location change replaces the children with new BindingNodes, because each
				// binding row's text and enabled state are captured when it is built. Any other
				// reason only refreshes the existing children.
				if ((reason & BreakpointInvalidationReason.LocationChanged) != 0)
					RebuildBindingNodes();
				else
				{
					foreach (BreakpointNodeBase node in GetChildren())
						node.InvalidateState(reason);
				}
			}

			void RebuildBindingNodes()
			{
				// Deferring updates batches the clear and the adds into one tree update.
				using (_Model.Tree.DeferUpdates(false))
				{
					// A null KnownLocations is treated as an empty array.
					var locs = Breakpoint.KnownLocations ?? new DebuggerBreakpointLocation[0];
					GetChildren().Clear();
					// With one location or none, that location is shown on the parent row and no
					// children are made. With three locations, three binding rows are added.
					if (locs.Length > 1)
						foreach (var loc in Breakpoint.KnownLocations)
							GetChildren().Add(new BindingNode(Breakpoint, loc));
				}
			}

			public void GoToLocation()
			{
				var loc = Breakpoint.Location;
				// An invalid location opens nothing. The line is passed zero-based, with -1 for
				// the column.
				if (loc.IsValid)
					_IDE.Open(loc.File, loc.ZeroBasedLine, -1, null, false);
			}
		}

		public partial class BindingNode : BreakpointNodeBase, IPortableBreakpointLocation
		{
			/// <summary>
			/// Taken once from the location status at construction and never updated, so a later
			/// change shows only after a rebuild.
			/// </summary>
			readonly bool _IsEnabled;
			public DebuggerBreakpointLocation Binding { get; }

			BreakpointBinding _Breakpoint;

			public BindingNode(BreakpointBinding parent, DebuggerBreakpointLocation location)
			{
				_Breakpoint = parent;
				Binding = location;
				// A missing status gives null text and a disabled row.
				LocationText = location.Status?.LocationText;
				_IsEnabled = location.Status?.Enabled ?? false;
			}

			public override bool IsEnabled => _IsEnabled;
			public override string LocationText { get; }
			/// <summary>
			/// An enabled binding is shown with the Hit state and a disabled one with Disabled.
			/// </summary>
			public override ObservableBreakpointState ObservableState => IsEnabled ? ObservableBreakpointState.Hit : ObservableBreakpointState.Disabled;
			public override string HitCountText => null;
		}

		public partial class ModelImpl : ToolWindowPanel
		{
			readonly ToolWindowDescriptor _Site;
			bool _IsAddCommandDropdownOpen;
			AddBreakpointCommand? _SelectedAddCommand;
			/// <summary>
			/// Holds only breakpoint rows, never binding rows, so Delete and Space act on whole
			/// breakpoints.
			/// </summary>
			BreakpointNode[] _SelectedBreakpoints;
			/// <summary>
			/// Rows from the most recent layout pass, refreshed when the debugger state changes.
			/// </summary>
			BreakpointNodeBase[] _PreesntedNodes;


			public enum BulkCommand
			{
				EnableAll,
				DisableAll,
				DeleteAll
			}

			public enum AddBreakpointCommand
			{
				AddFunctionBreakpoint,
				AddDataBreakpoint,
				ImportBreakpoints,
				ExportBreakpoints
			}

			public ObservableTree<BreakpointNodeBase> Tree { get; }
			public AddBreakpointCommand[] SupportedAddCommands { get; }

			public ModelImpl(ToolWindowDescriptor site, BreakpointsToolWindow control)
				: base(site, site.ResolveNode("Breakpoints"), control, "Breakpoints", ToolWindowIcons.Breakpoints)
			{
				_Site = site;
				Tree = new ObservableTree<BreakpointNodeBase>(true);
				// Every AddBreakpointCommand value is offered.
				SupportedAddCommands = (AddBreakpointCommand[])Enum.GetValues(typeof(AddBreakpointCommand));
				// Empty until the view reports its first layout pass or selection.
				_PreesntedNodes = new BreakpointNodeBase[0];
				_SelectedBreakpoints = new BreakpointNode[0];
				// Both handlers are removed again in Dispose.
				site.Ide.core.debugger.Breakpoints.BreakpointsChanged += Breakpoints_ObservableBreakpointsChanged;
				site.Ide.core.debugger.StateChanged += Debugger_DebugLifecycleEvent;
				RebuildAllNodes();
			}

			public override void Dispose()
			{
				_Site.Ide.core.debugger.Breakpoints.BreakpointsChanged -= Breakpoints_ObservableBreakpointsChanged;
				_Site.Ide.core.debugger.StateChanged -= Debugger_DebugLifecycleEvent;
				base.Dispose();
			}
			/// <summary>
			/// Choosing a non-null command closes the dropdown and runs the command at once.
			/// Reopening the dropdown resets this to null, so the same command can be chosen again.
			/// </summary>
			public AddBreakpointCommand? SelectedAddCommand
			{
				get { return _SelectedAddCommand; }
				set
				{
					_SelectedAddCommand = value;
					OnPropertyChanged(nameof(SelectedAddCommand));
					if (value != null)
					{
						IsAddCommandDropdownOpen = false;

						try
						{
							switch (value.Value)
							{
								case AddBreakpointCommand.AddFunctionBreakpoint:
									AddFunctionBreakpoint();
									break;
								case AddBreakpointCommand.AddDataBreakpoint:
									AddDataBreakpoint();
									break;
								case AddBreakpointCommand.ImportBreakpoints:
									string path = WpfCommonDialogs.SelectFile(new FileDialogOptions(FileDialogType.Open, "Import Breakpoints", "XML files|*.xml|All files|*.*"));
									if (path != null)
									{
										// Loads the saved records from the chosen XML file and
										// hands them to the breakpoint manager.
										var breakpoints = ConfigSerializer.Load<WorkspaceStateCache.PersistentBreakpointRecord[]>(path);
										_Site.Ide.core.debugger.Breakpoints.Restore(breakpoints, true);
									}
									break;
								case AddBreakpointCommand.ExportBreakpoints:

									// The records are read before the save dialog opens, and
									// nothing is written if the dialog is cancelled.
									var targetBreakpoints = _Site.Ide.core.debugger.Breakpoints.GetRecords();
									string saveAs = WpfCommonDialogs.SelectFile(new FileDialogOptions(FileDialogType.Save, "Export Breakpoints", "XML files|*.xml") { DefaultExtension = ".xml" });
									if (saveAs != null)
										ConfigSerializer.Save(targetBreakpoints, saveAs, null);

									break;
							}
						}
						catch (Exception ex)
						{
							// Failures from dialogs, loading or saving are reported through the
							// owner instead of being thrown back into the binding.
							_Site.Ide.Owner.ReportException(ex);
						}
					}
				}
			}

			private void AddFunctionBreakpoint()
			{
				var funcName = _Site.Ide.Owner.Dialogs.InputBox("Add Function Breakpoint", "Please enter the function name", null, null, null);
				// Cancelled or empty input adds no breakpoint.
				if (!string.IsNullOrEmpty(funcName))
					_Site.Ide.core.debugger.Breakpoints.AddRequest(new PortableBreakpointRequest.BySymbol { SymbolName = funcName });
			}

			private void AddDataBreakpoint()
			{
				var funcName = _Site.Ide.Owner.Dialogs.InputBox("Add Data Breakpoint", "Please enter the address or expression to watch", null, null, null);
				if (!string.IsNullOrEmpty(funcName))
					_Site.Ide.core.debugger.Breakpoints.AddRequest(new PortableBreakpointRequest.Data { Expression = funcName });
			}

			public bool IsAddCommandDropdownOpen
			{
				get { return _IsAddCommandDropdownOpen; }
				set
				{
					// The guard prevents repeated notifications and stops an already-open dropdown
					// from clearing the selection again.
					if (_IsAddCommandDropdownOpen == value)
						return;
					_IsAddCommandDropdownOpen = value;
					// This sets the selection to null, and the selection setter only acts on
					// non-null values, so the two setters do not call each other in a loop.
					if (value)
						SelectedAddCommand = null;
					OnPropertyChanged(nameof(IsAddCommandDropdownOpen));
				}
			}

			private void Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs ev)
			{
				// Only rows from the last layout pass are refreshed. A BreakpointNode passes the
				// refresh on to its own children.
				foreach (var node in _PreesntedNodes)
					node.InvalidateState(BreakpointInvalidationReason.State);
			}

			void RebuildAllNodes()
			{
				// Recreates every row from the manager's current array, and is used at startup and
				// after a restore completes.
				using (Tree.DeferUpdates(false))
				{
					Tree.Nodes.Clear();
					foreach (var bpt in _Site.Ide.core.debugger.Breakpoints.BreakpointArray)
						Tree.Nodes.Add(new BreakpointNode(bpt, _Site.Ide, this));
				}
			}

			private void Breakpoints_ObservableBreakpointsChanged(object sender, BreakpointManager3.BreakpointListChangedArgs e)
			{
				// Other kinds of change arguments are ignored.
				if (e is BreakpointManager3.BreakpointListChangedArgs.BreakpointAddedArgs added)
					Tree.Nodes.Add(new BreakpointNode(added.Breakpoint, _Site.Ide, this));
				else if (e is BreakpointManager3.BreakpointListChangedArgs.BreakpointRemovedArgs removed)
				{
					// Finds the row by reference to its breakpoint. A breakpoint with no row is
					// ignored.
					var node = Tree.Nodes.OfType<BreakpointNode>().FirstOrDefault(n => n.Breakpoint == removed.Breakpoint);
					if (node != null)
						Tree.Nodes.Remove(node);
				}
				else if (e is BreakpointManager3.BreakpointListChangedArgs.RestoreCompletedArgs)
					RebuildAllNodes();
			}

			internal void HandleSelection(HyperGridSelectionChangedEventArgs e)
			{
				// The kept selection drops removed items and gains added ones, and binding rows are
				// filtered out, so Delete and Space act on breakpoint rows alone.
				var removed = e.RemovedItems.EnsureNotNull().OfType<BreakpointNode>().ToArray();
				// For example, if A and B are selected, B is removed and C plus a binding row are
				// added, the result is {A, C}. Distinct keeps a row from being listed twice.
				_SelectedBreakpoints = (_SelectedBreakpoints ?? new BreakpointNode[0]).Except(removed).Concat(e.AddedItems.EnsureNotNull().OfType<BreakpointNode>()).Distinct().ToArray();
			}

			public void HandleKeyPress(Key data)
			{
				if (data == Key.Delete)
				{
					foreach (var bpt in _SelectedBreakpoints)
						bpt.Breakpoint.Delete();
				}
				else if (data == Key.Space)
				{
					var first = _SelectedBreakpoints.FirstOrDefault();
					if (first == null)
						return;
					// The new state is taken from the first selected row. If A is enabled and B is
					// disabled, pressing Space disables both.
					bool enable = !first.IsEnabled;
					foreach (var bpt in _SelectedBreakpoints)
						bpt.IsEnabled = enable;
				}
			}

			public void HandleDoubleClick()
			{
				// Goes to the first selected breakpoint. Nothing happens when the selection is
				// empty.
				_SelectedBreakpoints?.FirstOrDefault()?.GoToLocation();
			}

			internal void SetVisibleNodes(HyperListBox.LayoutPassCompletedEventArgs e)
			{
				_PreesntedNodes = e.PresentedItems.EnsureNotNull().OfType<BreakpointNodeBase>().ToArray();
			}

			internal void EditSelectedNodeCondition()
			{
				// Only a breakpoint row can take a condition, so a selected binding row does
				// nothing.
				if (Tree.SelectedNode is BreakpointNode bnd)
				{
					var newExpr = _Site.Ide.Owner.Dialogs.InputBox("Set Breakpoint Condition", "You specify a condition for the breakpoint below", bnd.Breakpoint.EffectiveConfiguration.Condition, "Condition expression:", null);
					// A null result means the dialog was cancelled. An empty string is still saved
					// as the condition.
					if (newExpr != null)
						bnd.Breakpoint.SetCondition(new BasicBreakpointConfiguration.BreakpointCondition(newExpr, false));
				}
			}

			public void ExecuteBulkCommand(BulkCommand data)
			{
				try
				{
					// Acts on every breakpoint in the manager, not only the rows on screen.
					var bpts = _Site.Ide.core.debugger.Breakpoints.BreakpointArray;
					switch (data)
					{
						case BulkCommand.EnableAll:
							foreach(var b in bpts)
								b.IsEnabled = true;
							break;
						case BulkCommand.DisableAll:
							foreach (var b in bpts)
								b.IsEnabled = false;
							break;
						case BulkCommand.DeleteAll:
							if (!_Site.Ide.Owner.Messages.Show("Are you sure you want to delete all breakpoints?", CommonMessageBoxImageType.Warning))
								throw new OperationCanceledException();

							// ToArray copies the breakpoints first, so deleting them does not
							// change the sequence being looped over.
							foreach (var b in bpts.ToArray())
								b.Delete();
							break;
					}
				}
				catch(Exception ex)
				{
					_Site.Ide.Owner.ReportException(ex);
				}
			}

			public void GoToDisassembly(BreakpointNodeBase data)
			{
				// A binding row uses its own address. If it has none, the check below also fails,
				// so nothing is shown.
				if(data is BindingNode )
				{
					if (((BindingNode)data).Binding.Address is ulong address)
					{
						_Site.Ide.core.debugger.Navigator.ShowDisassembly(new AddressExpression.AbsoluteAddress(address), true);
						return;
					}
				}

				// A breakpoint row uses its first known location. Nothing is shown when it has no
				// locations or that location has no address.
				if (data is BreakpointNode && ((BreakpointNode)data).Breakpoint.KnownLocations?.FirstOrDefault() is DebuggerBreakpointLocation bpl)
				{
					if(bpl.Address is ulong address)
						_Site.Ide.core.debugger.Navigator.ShowDisassembly(new AddressExpression.AbsoluteAddress(address), true);
				}
			}

			public void CreateDataBreakpoint(ulong address, int size)
			{
				// Creates a data breakpoint from a known address and size, whereas
				// AddDataBreakpoint asks for an expression.
				_Site.Ide.core.debugger.Breakpoints.AddRequest(new PortableBreakpointRequest.Data { KnownAddress = address, OptionalSize = size });
			}
		}
	}
}
