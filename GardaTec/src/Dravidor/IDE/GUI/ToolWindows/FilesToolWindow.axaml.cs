/*
 * Code-behind for the files tool window view: it creates the ViewModel and passes tree, toolbar,
 * drag, layout and in-place rename events from the controls to it. Most handlers catch exceptions
 * and pass them to Model.HandleError so they do not escape the UI event. Toolbar controls
 * contributed by the model's ApplyToolbarControls event are tracked separately from the toolbar's
 * other children, so each presentation change swaps only those controls.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.Framework.Documents;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces.GUI;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Raw;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.IDE.AIWorkbenchBundle;
using Dravidor.IDE.Framework;
using Dravidor.ObjectSystem;
namespace Dravidor.IDE.GUI.ToolWindows
{
	public partial class FilesToolWindow : UserControl
	{
		public ViewModel Model { get; }
		/// <summary>
		/// Holds only the controls added by the current toolbar presentation, so the next change
		/// removes exactly these and leaves the toolbar's other children in place.
		/// </summary>
		private List<Avalonia.Controls.Control> _DynamicToolbarControls = new List<Avalonia.Controls.Control>();
		public FilesToolWindow(IDEInstance ide)
		{
			Model = new ViewModel(ide, this);
			Model.ApplyToolbarControls += Model_ApplyToolbarControls;
			InitializeComponent();
			// The callback passes the selected item only when it is an OuterFileTreeNode;
			// otherwise the model receives null.
			treeListBox.MonitorContextMenu(e => Model.RebuildContextMenu(e, (treeListBox.SelectedItem as OuterFileTreeNode)));
		}

		/// <summary>
		/// Removes the previous dynamic controls first, then adds the new ones. A null presentation
		/// or null Controls list just clears them, and non-Control entries are skipped.
		/// </summary>
		private void Model_ApplyToolbarControls(ToolbarPresentation presentation)
		{
			foreach (var ctl in _DynamicToolbarControls)
				toolbar.Children.Remove(ctl);
			_DynamicToolbarControls.Clear();
			foreach (var ctl in (presentation?.Controls?.EnsureNotNull() ?? []).OfType<Control>())
			{
				toolbar.Children.Add(ctl);
				_DynamicToolbarControls.Add(ctl);
			}
		}

		private void ListBox_MouseDoubleClick(object? sender, TappedEventArgs e)
		{
			try { Model.OpenSelectedDocument(); }
			catch (Exception ex) { Model.HandleError(ex); }
		}

		private void SynchronizeSelection_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try { Model.SynchronizeSelection(); }
			catch (Exception ex) { Model.HandleError(ex); }
		}
		/// <summary>
		/// Converts the Avalonia key event to its raw form so the model can match it against
		/// command shortcuts.
		/// </summary>
		private void TreeListBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
		{
			try { Model.TryHandleKey(BasicConverter.ConvertKeyToRaw(e)); }
			catch (Exception ex) { Model.HandleError(ex); }
		}

		/// <summary>
		/// Escape ends in-place editing with true and Enter ends it with false; other keys are
		/// ignored.
		/// </summary>
		private void TextBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
		{
			try
			{
				if (e.Key == Avalonia.Input.Key.Escape)
					(((sender as Avalonia.Controls.TextBox)?.DataContext as OuterFileTreeNode)?.EndInplaceNameEditing(true));
				else if (e.Key == Avalonia.Input.Key.Enter)
					(((sender as Avalonia.Controls.TextBox)?.DataContext as OuterFileTreeNode)?.EndInplaceNameEditing(false));
			}
			catch (Exception ex) { Model.HandleError(ex); }
		}

		/// <summary>
		/// Ends editing with false, the same as Enter, when keyboard focus leaves the text box.
		/// </summary>
		private void Box_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
		{
			if (sender is Avalonia.Controls.TextBox tb && e.Property == Avalonia.Input.InputElement.IsKeyboardFocusWithinProperty &&
				e.NewValue is bool != false && !((bool)e.NewValue))
					(((sender as Avalonia.Controls.TextBox)?.DataContext as OuterFileTreeNode)?.EndInplaceNameEditing(false));
		}
		/// <summary>
		/// Each loaded rename box gets the focus-loss handler, and the name part is preselected
		/// when the box is shown. TextBox_Unloaded removes the handler again.
		/// </summary>
		private void TextBox_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (sender is Avalonia.Controls.TextBox box)
			{
				box.PropertyChanged += Box_PropertyChanged;
				box.MonitorVisibility(e => Model.PreselectFileName(box));
			}
		}

		private void TextBox_Unloaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (sender is Avalonia.Controls.TextBox box)
				box.PropertyChanged -= Box_PropertyChanged;
		}

		/// <summary>
		/// The drag payload is the node's source path; items without a Node produce no data object.
		/// </summary>
		private void TreeListBox_LocateDraggedItem(object? sender, HyperListBox.DraggedItemDescriptor e)
		{
			if (e.Presenter is OuterFileTreeNode otn && otn.Node != null)
				e.SetDataObject(new FilePathDataObject(otn.Node.SourcePath));
		}

		private void treeListBox_LayoutPassCompleted(object? sender, HyperListBox.LayoutPassCompletedEventArgs e)
		{
			// Any exception from the model here is discarded, so a failed update does not
			// interrupt layout.
			try { Model.OnLayoutPassCompleted(e.PresentedItems!); } catch { }
		}
	}
}
