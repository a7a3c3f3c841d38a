/*
 * A ListBox that shows a tree model flattened into a linear list, binding its items and its
 * selection to that model through its own Tree property. A double click toggles a node's
 * expansion, and Left/Right set it; after a key change, keyboard focus is put back on the selected
 * node's container once the dispatcher has run. Space raises ToggleItemsChecked with the current
 * selection, and its CheckedItems arguments can give every item one shared check state. Dragging
 * is optional and passes drag starts on through LocateDraggedItem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Metadata;
using Avalonia.Threading;
using Dravidor.GUI.Portable.Controls.Trees;
using System;
using System.Linq;

using Dravidor.Core.Tools;
namespace Dravidor.GUI.Portable.Controls.Trees
{
    public class TreeListBox : ListBox
    {
        public static readonly StyledProperty<TreeModel> TreeProperty = PropertyRegistrar<TreeModel>.Register<TreeListBox>("Tree", null, HighlightFlags.None);
        DragStartDetector _DragController;
        DataTemplate _NodeTemplate;

        public TreeListBox()
        {
            // Both bindings use RelativeSource Self and a path through Tree, so they follow
            // whichever model is assigned to Tree later.
            this.SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            this.SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            ItemsPanel = new FuncTemplate<Panel>(() => new VirtualizingStackPanel());

            SelectionChanged += TreeListBox_SelectionChanged;
            // Registered for the tunnel phase so the double-click check sees the press before the
            // ListBox's own handling.
            AddHandler(PointerPressedEvent, HandlePointerPressed, RoutingStrategies.Tunnel);
            
            KeyEventHooks.SubscribePreviewKeyDown(this, DoPreviewKeyDown);
        }

        public event EventHandler<PointerReleasedEventArgs> PreviewMouseUp
        {
            add { AddHandler(PointerReleasedEvent, value, RoutingStrategies.Tunnel); }
            remove { RemoveHandler(PointerReleasedEvent, value); }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ItemsSourceProperty)
            {
                // When the items source is replaced and the shown selection no longer matches the
                // model's selected node, the value is cleared and the Tree.SelectedNode binding is
                // set again so both stay in step.
                if (SelectedItem != Tree?.SelectedNode)
                {
                    ClearValue((DirectProperty<SelectingItemsControl, object>)SelectedItemProperty);
                    SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
                }
            }
        }

        public bool AllowDraggingItems
        {
            get { return _DragController != null; }
            set
            {
                // Setting the current value does nothing; otherwise the old detector is disposed
                // first, so at most one detector is ever attached.
                if (value == AllowDraggingItems)
                    return;
                DisposableHelper.Dispose(ref _DragController);
                if (value)
                {
                    _DragController = new DragStartDetector(this);
                    _DragController.DragStarting += _DragController_LocateDraggedItem;
                }
            }
        }

        public event EventHandler<CheckedItems<TreeNode>> ToggleItemsChecked;
        void _DragController_LocateDraggedItem(object sender, DragStartingEventArgs e) { LocateDraggedItem?.Invoke(this, e); }

        public event EventHandler<DragStartingEventArgs> LocateDraggedItem;

        private void DoPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only when someone subscribes and Space is pressed; a Space typed into a TextBox
            // is left alone so editing still works.
            if (ToggleItemsChecked != null && SelectedItems != null && e.Key == Key.Space)
            {
                if (e.Source is TextBox)
                    return;
                var selections = SelectedItems.OfType<TreeNode>().ToArray();
                ToggleItemsChecked(this, new CheckedItems<TreeNode>(selections));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Makes this control use the ListBox theme and styles.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ListBox);

        [Content]
        public DataTemplate NodeTemplate
        {
            get { return _NodeTemplate; }
            set
            {
                _NodeTemplate = value;
                // The raw template is kept for the getter, while the ListBox renders items through
                // the wrapped one.
                ItemTemplate = new TreeGridColumn.TemplateImpl(value);
            }
        }

        public TreeModel Tree { get { return PropertyAccessor.GetPropertyValue<TreeModel>(TreeProperty, this); } set { PropertyAccessor.SetPropertyValue<TreeModel>(TreeProperty, this, value); } }

        BindingExpressionBase SetBinding(AvaloniaProperty property, IBinding binding) { return Bind(property, binding); }

        void TreeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        void HandlePointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only the second click of a double click toggles, and nodes without children are
            // ignored.
            if (e.ClickCount == 2)
            {
                var node = (e.Source as StyledElement)?.DataContext as TreeNode;
                if (node != null && node.HasChildren)
                    ((IExpandable)node).SetIsExpandedFromGUIThread(!((IExpandable)node).IsExpanded, ExpandSource.NoChange);
            }
        }

        void FixKeyboardFocus()
        {
            var node = SelectedItem as TreeNode;
            if (node != null)
                ContainerFromItem(node)?.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var node = SelectedItem as TreeNode;

            // Left collapses and Right expands a node that has children.
            if (node != null && node.HasChildren)
            {
                if (e.Key == Key.Left || e.Key == Key.Right)
                {
                    ((IExpandable)node).SetIsExpandedFromGUIThread(e.Key == Key.Right, ExpandSource.NoChange);
                    // Expanding or collapsing changes the linear list, and containers may be
                    // rebuilt, so focus is moved later rather than immediately.
                    InvokeWhenContainersUpdated(FixKeyboardFocus);
                }

            }
        }

        private void InvokeWhenContainersUpdated(Action action)
        {
            void HandledAction()
            {
                try { action(); }
                catch
                {
                }
            }

            // Posted at Input priority, and any exception thrown by the action is swallowed.
            Dispatcher.UIThread.Post(HandledAction, DispatcherPriority.Input);
        }

        public object ItemFromPosition(Point p)
        {
            // Hit-tests the point and returns the DataContext of the first non-null element in the
            // walk, or null when the walk yields nothing.
            foreach (StyledElement e in UiHelpers.GetVisualAncestors(InputExtensions.InputHitTest(this, p) as Visual))
                if (e != null)
                    return e.DataContext;
            return null;
        }
    }
}

public class CheckedItems<T1> : EventArgs
{
    public readonly T1[] Items;
    /// <summary>
    /// The selection is copied into an array when the arguments are created.
    /// </summary>
    public CheckedItems(System.Collections.Generic.IEnumerable<T1> selectedItems) { Items = selectedItems.ToArray(); }

    public void ApplyCheckToAll<T0>(Func<T0, bool?> getstate, Action<T0, bool?> setState) where T0 : class
    {
        var items = Items.OfType<T0>().ToArray();
        // Only items of type T0 take part; with none, no state is changed.
        if (!items.Any()) return;

        // The new state is the opposite of the first non-null state, and all items get it: states
        // null, true, false give false for all; all null gives true.
        bool rv = true;
        foreach (var item in items)
        {
            var state = getstate(item);
            if (state != null)
            {
                rv = !state.Value;
                break;
            }
        }
        foreach (var item in items)
            setState(item, rv);
    }
}
