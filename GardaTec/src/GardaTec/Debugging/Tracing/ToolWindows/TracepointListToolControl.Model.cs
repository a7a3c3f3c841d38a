using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	// The fields of the tracepoint window's model (its constructor as the workbench calls it:
	// `new TracepointListToolControl.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null),
	// core.Workspace.StateTracker, core.Debugger, traceTimeline)`), and what the plain WPF list of
	// the page hands to the handlers of the tree grid the code-behind was written for.
	public partial class TracepointListToolControl
	{
		Point? _DragStart;

		void TracepointList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var list = (ListBox)sender;
			Model.Tree.Select(list.SelectedItem as TreeNodeBase2);
			Model.Tree.NotifySelectionChanged(list.SelectedItems);
		}

		/// <summary>The rows the list shows now are the nodes whose event counts the window refreshes.</summary>
		void TracepointList_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			var list = (ListBox)sender;
			var presented = list.Items.Cast<object>().Where(i => list.ItemContainerGenerator.ContainerFromItem(i) != null).ToArray();
			HyperTreeGridBox_LayoutPassCompleted(sender, new HyperListBox.LayoutPassCompletedEventArgs(presented));
		}

		void TracepointList_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var key = KeyEventConverter.ToKeyInfo(e);
			var args = new PreviewItemKeyDownArgs(new KeyShortcut(key.Code, key.Modifiers));
			HyperTreeGridBox_PreviewItemKeyDown(sender, args);
			e.Handled = args.IsHandled;
		}

		void TracepointList_HeaderClick(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is GridViewColumnHeader header && header.Column != null)
				HyperTreeGridBox_HeaderClicked(sender, new HeaderClickedEventArgs(((System.Windows.Controls.GridView)((ListView)sender).View).Columns.IndexOf(header.Column), header.Tag as string));
		}

		void Expander_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is TreeNodeBase2 node)
				node.SetIsExpandedFromGUIThread(!node.IsExpanded, ExpandSource.User);
		}

		void TracepointList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _DragStart = e.GetPosition(this);

		/// <summary>Dragging rows moves them (the tree grid's LocateDraggedItem decides what is dragged).</summary>
		void TracepointList_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton != MouseButtonState.Pressed || _DragStart == null)
				return;
			var moved = e.GetPosition(this) - _DragStart.Value;
			if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;
			_DragStart = null;
			var args = new DragLocateEventArgs((e.OriginalSource as FrameworkElement)?.DataContext);
			HyperTreeGridBox_LocateDraggedItem(sender, args);
			if (args.Data != null)
				DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(args.Data.GetType(), args.Data), args.Effects);
		}

		void TracepointList_Drop(object sender, DragEventArgs e)
		{
			var data = e.Data.GetData(typeof(TreeNodeBase2[]));
			HyperTreeGridBox_HyperDrop(sender, new HyperDropEventArgs(data, (e.OriginalSource as FrameworkElement)?.DataContext as TreeNodeBase2));
		}

		public partial class ModelImpl
		{
			readonly WorkspaceStateTracker _Tracepoints;
			readonly DebuggerUI _DebuggerGUI;
			readonly DebuggerSession _Debugger;
			readonly ITraceSession _TracingGUI;
			readonly PreferenceStore<TracepointPreferences> _Preferences;
			readonly TracepointListToolControl _Control;
			readonly ProjectWorkspace _Workspace;
			readonly ErrorReporter2 _GUIService;
			readonly ShowWithEventsOnlyFilter _EventsOnlyFilter;
			readonly PresentedNodeTracker<TreeNodeBase2> _PresentedNodesTracker;
			readonly UiTimer _UpdateTimer;
			readonly IPageCollectionSource<WorkspaceLevelTracingPreferences> _WorkspacePreferences;
			ITracepointSource _CurrentSource;
			ITraceEventNavigator _Navigator;
			bool _IsVisible;
			bool _NodeRebuildPending;

			void NotifyPropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

			private partial class ShowWithEventsOnlyFilter
			{
				readonly ModelImpl _Model;
				bool _IsEnabled;
			}
		}
	}
}
