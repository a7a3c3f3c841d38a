/*
 * Hosts a TreeModel in an Avalonia user control and turns keyboard, focus and drag-and-drop events
 * into edits on nodes that implement IEditableTreeNode. F2 and Delete on the list act on the
 * tree's selected node. Return, Escape and focus loss in a rename text box act on that box's data
 * context node. A dragged node is carried as Move data and handed to the node under the drop
 * point. The key and focus handlers pass exceptions to AppHost.ReportException, while the drag
 * handlers do not catch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.Core.Trees.Presentable;
using Dravidor.GUI.Portable.Dialogs;
using System;

namespace Dravidor.GUI.Portable.Controls.Trees
{
    public partial class EditableTreePresenter : UserControl
    {
        public EditableTreePresenter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered with a null default, so Tree has no model until one is set or bound.
        /// </summary>
        public static readonly StyledProperty<TreeModel> TreeProperty = PropertyRegistrar<TreeModel>.RegisterAffectingProperty<EditableTreePresenter>(nameof(Tree), null, HighlightFlags.None);

        public TreeModel Tree
        {
            get { return GetValue(TreeProperty); }
            set { SetValue(TreeProperty, value); }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Senders that are not a TextBox, contexts that are not editable nodes, and keys
                // other than Return and Escape are ignored.
                if (sender is TextBox t && t.DataContext is IEditableTreeNode n)
                    switch (e.Key)
                    {
                        case Key.Return:
                            n.RenameItem(RenamingAction.Commit);
                            break;
                        case Key.Escape:
                            n.RenameItem(RenamingAction.Cancel);
                            break;
                    }
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        private void TreeListBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Acts on the tree's selection rather than the event source, so nothing happens
                // when the selected item is not editable.
                if (Tree.GetSelectedItem() is IEditableTreeNode n)
                    switch (e.Key)
                    {
                        case Key.F2:
                            n.RenameItem(RenamingAction.Begin);
                            break;
                        case Key.Delete:
                            // The node is deleted only when the confirmation returns true; the
                            // prompt takes the name from the node cast to TreeNode.
                            if (AppHost.FindHost(this, false).Messages.Show($"Are you sure you want to delete '{((TreeNode)n).Name}'?", CommonMessageBoxImageType.Question))
                                n.DeleteItem();
                            break;
                    }
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        private void TreeListBox_LocateDraggedItem(object sender, DragStartingEventArgs e)
        {
            // Only editable nodes start a drag, and the node object itself becomes the drag data.
            if (e.Source is IEditableTreeNode n)
                e.SetData(n, DragDropEffects.Move);
        }

        private void TreeListBox_DragEnter(object sender, Avalonia.Input.DragEventArgs e)
        {
            // Move is offered only when the drag carries an editable node, so other drag data
            // shows no drop effect.
            if (DragDropHelper.GetDragDataAs<IEditableTreeNode>(e) != null)
                DragDropHelper.SetDragEffects(e, DragDropEffects.Move);
            else
                DragDropHelper.SetDragEffects(e, DragDropEffects.None);
        }

        private void TreeListBox_Drop(object sender, Avalonia.Input.DragEventArgs e)
        {
            if (sender is TreeListBox tl)
            {
                var dragged = DragDropHelper.GetDragDataAs<IEditableTreeNode>(e);
                if (dragged != null)
                {
                    // This is null when the pointer is over empty space or a non-editable item,
                    // and DragItemTo then receives null.
                    var target = tl.ItemFromPosition(e.GetPosition(tl)) as IEditableTreeNode;
                    dragged.DragItemTo(target);
                }
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Leaving the box commits the rename just as Return does, so the typed name is
                // kept rather than discarded.
                if (sender is TextBox t && t.DataContext is IEditableTreeNode n)
                    n.RenameItem(RenamingAction.Commit);
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }
    }
}
