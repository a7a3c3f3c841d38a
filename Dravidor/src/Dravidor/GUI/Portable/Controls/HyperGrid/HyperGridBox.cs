using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
    /// <summary>
    /// A column of a HyperGridBox: its header, width (pixels, Auto for the widest of its header and
    /// cells, or a share of the width left, as "2*"), and either the binding whose value a cell
    /// shows as text or the template a cell is built from.
    /// </summary>
    public class HyperGridColumn : AvaloniaObject
    {
        public static readonly StyledProperty<object> HeaderProperty = AvaloniaProperty.Register<HyperGridColumn, object>(nameof(Header));
        public static readonly StyledProperty<GridLength> WidthProperty = AvaloniaProperty.Register<HyperGridColumn, GridLength>(nameof(Width), new GridLength(100));
        public static readonly StyledProperty<bool> IsVisibleProperty = AvaloniaProperty.Register<HyperGridColumn, bool>(nameof(IsVisible), true);

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public GridLength Width { get => GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
        public bool IsVisible { get => GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        /// <summary>When set, the column may be narrower than its content asks for.</summary>
        public bool IgnoreComputedMinimumWidth { get; set; }

        [AssignBinding]
        public Binding DisplayMemberBinding { get; set; }

        [Content]
        public IDataTemplate CellTemplate { get; set; }
    }

    /// <summary>
    /// A HyperListBox whose items are rows of cells, one for each visible column, under a header
    /// row.
    /// </summary>
    public class HyperGridBox : HyperListBox, ISharedLayoutContext
    {
        readonly Grid _header = new Grid();

        public HyperGridBox()
        {
            Columns.CollectionChanged += (s, e) => Refresh();
            Children.Add(_header);
            // The header and the rows share the widths of their pixel and Auto columns.
            Grid.SetIsSharedSizeScope(this, true);
        }

        public AvaloniaList<HyperGridColumn> Columns { get; } = new AvaloniaList<HyperGridColumn>();

        /// <summary>The widths the visible columns got in the last layout.</summary>
        public double[] ColumnWidths => _header.ColumnDefinitions.Select(c => c.ActualWidth).ToArray();

        /// <summary>
        /// A column's definition in the header or a row: pixel and Auto columns are one shared size
        /// group, star columns of a row follow the header (SyncStarColumns).
        /// </summary>
        static ColumnDefinition Define(HyperGridColumn column, int index)
            => new ColumnDefinition(column.Width) { SharedSizeGroup = column.Width.IsStar ? null : "Column" + index };

        /// <summary>Gives the star columns of the rows the widths that the header's got.</summary>
        void SyncStarColumns()
        {
            var widths = ColumnWidths;
            foreach (var row in PresentedItems.Select(i => i.Content).OfType<Grid>())
                for (int i = 0; i < Math.Min(widths.Length, row.ColumnDefinitions.Count); i++)
                    if (_header.ColumnDefinitions[i].Width.IsStar && row.ColumnDefinitions[i].Width != new GridLength(widths[i]))
                        row.ColumnDefinitions[i].Width = new GridLength(widths[i]);
        }

        double HeaderHeight => _header.DesiredSize.Height;

        void Refresh()
        {
            _header.Children.Clear();
            _header.ColumnDefinitions.Clear();
            int i = 0;
            foreach (var column in Columns.Where(c => c.IsVisible))
            {
                _header.ColumnDefinitions.Add(Define(column, i));
                var text = new TextBlock { Text = column.Header?.ToString(), FontWeight = FontWeight.Bold, Margin = new Thickness(3, 1, 3, 1) };
                Grid.SetColumn(text, i++);
                _header.Children.Add(text);
            }
            RebuildItems();
        }

        /// <summary>A cell: the column's template applied to the row, or the text of its binding.</summary>
        protected virtual Control CreateCellPresenter(HyperGridColumn column, object rowItem, out bool supportsLookupThroughContextInput)
        {
            supportsLookupThroughContextInput = column.CellTemplate == null;
            if (column.CellTemplate != null)
                return new ContentPresenter { ContentTemplate = column.CellTemplate, Content = rowItem };
            var text = new TextBlock { DataContext = rowItem, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            if (column.DisplayMemberBinding != null)
                text.Bind(TextBlock.TextProperty, column.DisplayMemberBinding);
            else
                text.Text = rowItem?.ToString();
            return text;
        }

        protected override Control CreateItemContent(object item)
        {
            var row = new Grid();
            int i = 0;
            foreach (var column in Columns.Where(c => c.IsVisible))
            {
                row.ColumnDefinitions.Add(Define(column, i));
                var cell = CreateCellPresenter(column, item, out _);
                Grid.SetColumn(cell, i++);
                row.Children.Add(cell);
            }
            return row;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _header.Measure(availableSize);
            var rest = base.MeasureOverride(new Size(availableSize.Width, Math.Max(0, availableSize.Height - HeaderHeight)));
            return new Size(Math.Max(rest.Width, _header.DesiredSize.Width), rest.Height + HeaderHeight);
        }

        protected override void ArrangeOverlays(Rect rect, Size size)
        {
            _header.Arrange(new Rect(0, 0, size.Width, HeaderHeight));
            SyncStarColumns();
            base.ArrangeOverlays(rect, size);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var child in Children.OfType<ScrollViewer>())
                child.Arrange(new Rect(0, HeaderHeight, finalSize.Width, Math.Max(0, finalSize.Height - HeaderHeight)));
            ArrangeOverlays(new Rect(0, HeaderHeight, finalSize.Width, Math.Max(0, finalSize.Height - HeaderHeight)), finalSize);
            return finalSize;
        }
    }
}
