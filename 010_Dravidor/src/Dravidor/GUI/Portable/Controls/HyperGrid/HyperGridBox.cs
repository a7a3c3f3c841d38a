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
    /// A column of a HyperGridBox: its header, width, and either the binding whose value a cell
    /// shows as text or the template a cell is built from.
    /// </summary>
    public class HyperGridColumn : AvaloniaObject
    {
        public static readonly StyledProperty<object> HeaderProperty = AvaloniaProperty.Register<HyperGridColumn, object>(nameof(Header));
        public static readonly StyledProperty<double> WidthProperty = AvaloniaProperty.Register<HyperGridColumn, double>(nameof(Width), 100);
        public static readonly StyledProperty<bool> IsVisibleProperty = AvaloniaProperty.Register<HyperGridColumn, bool>(nameof(IsVisible), true);

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public double Width { get => GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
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
        }

        public AvaloniaList<HyperGridColumn> Columns { get; } = new AvaloniaList<HyperGridColumn>();

        public double[] ColumnWidths => Columns.Where(c => c.IsVisible).Select(c => c.Width).ToArray();

        double HeaderHeight => _header.DesiredSize.Height;

        void Refresh()
        {
            _header.Children.Clear();
            _header.ColumnDefinitions.Clear();
            int i = 0;
            foreach (var column in Columns.Where(c => c.IsVisible))
            {
                _header.ColumnDefinitions.Add(new ColumnDefinition(column.Width, GridUnitType.Pixel));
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
                row.ColumnDefinitions.Add(new ColumnDefinition(column.Width, GridUnitType.Pixel));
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
