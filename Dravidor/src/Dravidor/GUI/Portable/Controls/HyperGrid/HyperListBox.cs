using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
    /// <summary>What lays out the items of a list; grids share their column widths through it.</summary>
    public interface ISharedLayoutContext
    {
        double[] ColumnWidths { get; }
    }

    /// <summary>The control that presents the content of one item; it is told when its item may need a new layout.</summary>
    public interface IItemContentPresenter
    {
        void InvalidateIfNeeded();
        void PrepareForMeasure();
    }

    /// <summary>The container of one item of a HyperListBox.</summary>
    public class HyperGridBoxItem : ContentControl
    {
        public static readonly StyledProperty<bool> IsSelectedProperty = AvaloniaProperty.Register<HyperGridBoxItem, bool>(nameof(IsSelected));

        protected override Type StyleKeyOverride => typeof(ContentControl);

        public HyperGridBoxItem(object item)
        {
            Item = item;
            DataContext = item;
            Focusable = false;
        }

        public object Item { get; }

        public bool IsSelected { get => GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        /// <summary>Where the item was placed by the last layout pass, in the coordinates of the items area.</summary>
        public Rect LayoutSlot { get; internal set; }
    }

    /// <summary>Stacks the item containers of a HyperListBox and reports each layout pass.</summary>
    public class ItemsArea : Panel
    {
        /// <summary>The items placed by one layout pass, top to bottom.</summary>
        public class LayoutPassSummary
        {
            public LayoutPassSummary(HyperGridBoxItem[] presentedItems) => PresentedItems = presentedItems;

            public HyperGridBoxItem[] PresentedItems { get; }
        }

        readonly HyperListBox _owner;

        public ItemsArea(HyperListBox owner) => _owner = owner;

        internal IEnumerable<HyperGridBoxItem> Items => Children.OfType<HyperGridBoxItem>();

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0, height = 0;
            foreach (var c in Children)
            {
                ((c as ContentControl)?.Content as IItemContentPresenter)?.PrepareForMeasure();
                c.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                width = Math.Max(width, c.DesiredSize.Width);
                height += c.DesiredSize.Height;
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double y = 0;
            foreach (var c in Children.OfType<HyperGridBoxItem>())
            {
                var rect = new Rect(0, y, finalSize.Width, c.DesiredSize.Height);
                c.Arrange(rect);
                c.LayoutSlot = rect;
                y += rect.Height;
            }
            _owner.RaiseItemsArranged(new LayoutPassSummary(Items.ToArray()));
            return finalSize;
        }
    }

    /// <summary>
    /// A list of items presented with a template, in a scrolling area, with single or extended
    /// selection by mouse and keyboard. Subclasses (grids, trees) change how an item is presented
    /// and draw overlays over the items.
    /// </summary>
    public class HyperListBox : PortableAdvancedControl
    {
        public static readonly StyledProperty<IEnumerable> ItemsSourceProperty = AvaloniaProperty.Register<HyperListBox, IEnumerable>(nameof(ItemsSource));
        public static readonly StyledProperty<object> SelectedItemProperty = AvaloniaProperty.Register<HyperListBox, object>(nameof(SelectedItem), defaultBindingMode: BindingMode.TwoWay);
        public static readonly StyledProperty<IDataTemplate> ItemTemplateProperty = AvaloniaProperty.Register<HyperListBox, IDataTemplate>(nameof(ItemTemplate));
        public static readonly StyledProperty<Thickness> ItemPaddingProperty = AvaloniaProperty.Register<HyperListBox, Thickness>(nameof(ItemPadding), new Thickness(2, 1, 2, 1));
        public static readonly StyledProperty<Thickness> ItemMarginProperty = AvaloniaProperty.Register<HyperListBox, Thickness>(nameof(ItemMargin));
        public static readonly StyledProperty<ContextMenu> ItemMenuProperty = AvaloniaProperty.Register<HyperListBox, ContextMenu>(nameof(ItemMenu));
        public static readonly StyledProperty<IBrush> SelectionBrushProperty = AvaloniaProperty.Register<HyperListBox, IBrush>(nameof(SelectionBrush), new SolidColorBrush(Color.FromArgb(0x60, 0x33, 0x99, 0xFF)));

        readonly ScrollViewer _scroll;
        readonly ItemsArea _area;
        readonly List<object> _selectedItems = new List<object>();
        INotifyCollectionChanged _observed;
        int _updatingSelection;

        public HyperListBox()
        {
            Focusable = true;
            _area = new ItemsArea(this);
            _scroll = new ScrollViewer { Content = _area, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Children.Add(_scroll);
        }

        public IEnumerable ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        [Content]
        public IDataTemplate ItemTemplate { get => GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public Thickness ItemPadding { get => GetValue(ItemPaddingProperty); set => SetValue(ItemPaddingProperty, value); }
        public Thickness ItemMargin { get => GetValue(ItemMarginProperty); set => SetValue(ItemMarginProperty, value); }
        /// <summary>The context menu shown for an item; its data context is the item.</summary>
        public ContextMenu ItemMenu { get => GetValue(ItemMenuProperty); set => SetValue(ItemMenuProperty, value); }
        public IBrush SelectionBrush { get => GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
        /// <summary>When set, binds the opacity of each item (for example, to grey out stale rows).</summary>
        [AssignBinding]
        public IBinding OpacityBinding { get; set; }

        /// <summary>The selected items, in the order they were selected.</summary>
        public IList SelectedItems => _selectedItems;

        /// <summary>The item containers, top to bottom.</summary>
        public IEnumerable<HyperGridBoxItem> PresentedItems => _area.Items;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        /// <summary>Raised after each layout pass with the items it presented.</summary>
        public event EventHandler<LayoutPassCompletedEventArgs> LayoutPassCompleted;
        /// <summary>Raised before the user selects an item; a handler that clears IsSelectable keeps it from being selected.</summary>
        public event EventHandler<IsItemSelectableEventArgs> IsItemSelectable;

        public class LayoutPassCompletedEventArgs : EventArgs
        {
            public LayoutPassCompletedEventArgs(object[] presentedItems) => PresentedItems = presentedItems;

            /// <summary>The items (not their containers) that the pass laid out, top to bottom.</summary>
            public object[] PresentedItems { get; }
        }

        public class IsItemSelectableEventArgs : EventArgs
        {
            public IsItemSelectableEventArgs(object item) => Item = item;

            public object Item { get; }
            public bool IsSelectable { get; set; } = true;
        }

        bool CanSelect(object item)
        {
            var args = new IsItemSelectableEventArgs(item);
            IsItemSelectable?.Invoke(this, args);
            return args.IsSelectable;
        }

        /// <summary>Creates the control that shows an item's content inside its container.</summary>
        internal virtual IItemContentPresenter CreateItemContentPresenter(IDataTemplate dt, object item)
            => new ItemContentPresenter { ContentTemplate = dt, Content = item };

        /// <summary>Creates the control placed in the container of an item.</summary>
        protected virtual Control CreateItemContent(object item) => (Control)CreateItemContentPresenter(ItemTemplate, item);

        class ItemContentPresenter : ContentPresenter, IItemContentPresenter
        {
            public void InvalidateIfNeeded() => InvalidateMeasure();

            public void PrepareForMeasure()
            {
            }
        }

        protected void RebuildItems()
        {
            _area.Children.Clear();
            foreach (var item in ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var container = new HyperGridBoxItem(item) { Content = CreateItemContent(item), Padding = ItemPadding, Margin = ItemMargin };
                if (OpacityBinding != null)
                    container.Bind(OpacityProperty, OpacityBinding);
                if (ItemMenu != null)
                    container.ContextMenu = ItemMenu;
                _area.Children.Add(container);
            }
            var stillPresent = _selectedItems.Where(i => ItemsSource?.Cast<object>().Contains(i) == true).ToList();
            if (stillPresent.Count != _selectedItems.Count)
                SetSelection(stillPresent, true);
            UpdateContainers();
        }

        void UpdateContainers()
        {
            foreach (var c in _area.Items)
            {
                c.IsSelected = _selectedItems.Contains(c.Item);
                c.Background = c.IsSelected ? SelectionBrush : Brushes.Transparent;
            }
        }

        void SetSelection(List<object> items, bool raise)
        {
            var removed = _selectedItems.Except(items).ToList();
            var added = items.Except(_selectedItems).ToList();
            _selectedItems.Clear();
            _selectedItems.AddRange(items);
            _updatingSelection++;
            try
            {
                SelectedItem = items.LastOrDefault();
            }
            finally
            {
                _updatingSelection--;
            }
            UpdateContainers();
            if (raise && (removed.Count > 0 || added.Count > 0))
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(SelectingItemsControl.SelectionChangedEvent, removed, added));
        }

        /// <summary>
        /// Moves the selection by <paramref name="delta"/> items, keeping it inside the list and
        /// passing over the items that may not be selected.
        /// </summary>
        public void MoveSelection(int delta)
        {
            var items = ItemsSource?.Cast<object>().ToList();
            if (items == null || items.Count == 0)
                return;
            int start = SelectedItem == null ? (delta > 0 ? -1 : items.Count) : items.IndexOf(SelectedItem);
            int index = Math.Max(0, Math.Min(items.Count - 1, start + delta));
            int step = Math.Sign(delta);
            while (step != 0 && !CanSelect(items[index]))
            {
                index += step;
                if (index < 0 || index >= items.Count)
                    return;
            }
            if (index == start)
                return;
            SetSelection(new List<object> { items[index] }, true);
            _area.Items.FirstOrDefault(c => Equals(c.Item, items[index]))?.BringIntoView();
        }

        public void FocusProgrammatically() => Focus();

        /// <summary>Handles a key pressed in the list: Up and Down move the selection.</summary>
        protected virtual void OnPortableKeyboardEvent(PortableKeyEvent e)
        {
            if (e is PortableKeyEvent.KeyPressedEvent kd)
            {
                if (kd.Code == PortableKeyCode.Up)
                {
                    MoveSelection(-1);
                    e.SetHandled(true);
                }
                else if (kd.Code == PortableKeyCode.Down)
                {
                    MoveSelection(1);
                    e.SetHandled(true);
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var portable = KeyConverter.ToPortableKeyEvent(e);
            OnPortableKeyboardEvent(portable);
            if (portable.Handled)
                e.Handled = true;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            var container = (e.Source as Visual)?.GetSelfAndVisualAncestorsOf<HyperGridBoxItem>();
            if (container != null && CanSelect(container.Item))
            {
                bool extend = (e.KeyModifiers & KeyModifiers.Control) != 0;
                var items = extend ? _selectedItems.ToList() : new List<object>();
                if (extend && items.Contains(container.Item))
                    items.Remove(container.Item);
                else if (!items.Contains(container.Item))
                    items.Add(container.Item);
                SetSelection(items, true);
                Focus();
            }
            base.OnPointerPressed(e);
        }

        internal void RaiseItemsArranged(ItemsArea.LayoutPassSummary summary)
        {
            OnItemsArranged(summary, _scroll.Offset.X, null);
            LayoutPassCompleted?.Invoke(this, new LayoutPassCompletedEventArgs(summary.PresentedItems.Select(c => c.Item).ToArray()));
        }

        /// <summary>Called after the items were placed; <paramref name="xOffset"/> is the horizontal scroll offset.</summary>
        protected virtual void OnItemsArranged(ItemsArea.LayoutPassSummary summary, double xOffset, ISharedLayoutContext ctx)
        {
        }

        /// <summary>Places the overlays added to Children over the items area.</summary>
        protected virtual void ArrangeOverlays(Rect rect, Size size)
        {
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var child in Children.OfType<Layoutable>())
                child.Measure(availableSize);
            return _scroll.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var rect = new Rect(finalSize);
            _scroll.Arrange(rect);
            ArrangeOverlays(rect, finalSize);
            return finalSize;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ItemsSourceProperty)
            {
                if (_observed != null)
                    _observed.CollectionChanged -= OnItemsChanged;
                _observed = change.NewValue as INotifyCollectionChanged;
                if (_observed != null)
                    _observed.CollectionChanged += OnItemsChanged;
                RebuildItems();
            }
            else if (change.Property == ItemTemplateProperty || change.Property == ItemPaddingProperty || change.Property == ItemMarginProperty)
                RebuildItems();
            else if (change.Property == SelectedItemProperty && _updatingSelection == 0)
                SetSelection(change.NewValue == null ? new List<object>() : new List<object> { change.NewValue }, true);
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => RebuildItems();
    }

    static class VisualHelpers
    {
        public static T GetSelfAndVisualAncestorsOf<T>(this Visual visual) where T : class
        {
            for (var v = visual; v != null; v = Avalonia.VisualTree.VisualExtensions.GetVisualParent(v))
                if (v is T t)
                    return t;
            return null;
        }
    }
}
