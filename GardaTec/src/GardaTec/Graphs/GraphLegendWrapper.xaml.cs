/*
 * Hosts a graph legend in a draggable, collapsible frame placed over the graph area of a
 * GraphDocumentPresenter. The thumb's drag handler reads the presenter's padding, size and current
 * LegendPosition, moves the legend and writes a new LegendPosition back. The sign of each
 * coordinate selects the anchor edge: zero or positive counts from the left or top, negative from
 * the right or bottom. ModelImpl holds the collapsed flag and the glyph for the hide button, and a
 * theme call sets the frame's brushes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Path = System.IO.Path;

namespace GardaTec.Graphs;

/// <summary>
/// Interaction logic for GraphLegendWrapper.xaml
/// </summary>
public partial class GraphLegendWrapper : UserControl
{
    readonly GraphDocumentPresenter _Presenter;
    public FrameworkElement Legend { get; }
    public GraphLegendWrapper(FrameworkElement legend, GraphDocumentPresenter presenter)
    {
        Model = new();
        Legend = legend;
        _Presenter = presenter;
        InitializeComponent();
    }

    public ModelImpl Model { get; }

    /// <summary>
    /// Marking the press handled stops ordinary bubbling handlers on ancestor elements from acting
    /// on clicks made inside the legend.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        e.Handled = true;
    }

    internal void ApplyTheme(GraphPresenterTheme theme)
    {
        Background = theme.LegendBackground;
        Foreground = theme.Foreground;
        HeaderBrush = theme.LegendHeader;
        BorderBrush = theme.LegendBorder;
        BorderThickness = new(1);
    }

    public Brush HeaderBrush
    {
        get => (Brush)GetValue(HeaderBrushProperty);
        set => SetValue(HeaderBrushProperty, value);
    }

    public static readonly DependencyProperty HeaderBrushProperty = DependencyProperty.Register("HeaderBrush", typeof(Brush), typeof(GraphLegendWrapper), new UIPropertyMetadata());

    /// <summary>
    /// Converts the anchored position to absolute coordinates, adds the drag delta, clamps the
    /// legend inside the graph area, then re-anchors to the nearer edge. Example: area Left 10,
    /// Right 410, legend width 100, pos.X -20 gives x = 410 - 20 - 100 = 290; a +50 drag gives 340,
    /// clamped to 310; distFromLeft 300 and distFromRight 0, so relX = -0.001.
    /// </summary>
    private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var padding = _Presenter.ComputedGraphAreaPadding;
        var desiredSize = this.DesiredSize;
        var pw = _Presenter.ActualWidth;
        var ph = _Presenter.ActualHeight;

        var rect = new Rect(padding.Left, padding.Top, Math.Max(0, pw - padding.Left - padding.Right), Math.Max(0, ph - padding.Top - padding.Bottom));
        var pos = _Presenter.LegendPosition;

        double x = pos.X >= 0 ? rect.Left + pos.X : rect.Right + pos.X - desiredSize.Width;
        double y = pos.Y >= 0 ? rect.Top + pos.Y : rect.Bottom + pos.Y - desiredSize.Height;


        Vector change = new(e.HorizontalChange, e.VerticalChange);

        x = Math.Max(rect.Left, Math.Min(rect.Right - desiredSize.Width, x + change.X));
        y = Math.Max(rect.Top, Math.Min(rect.Bottom - desiredSize.Height, y + change.Y));

        double distFromLeft = x - rect.Left;
        double distFromRight = rect.Right - x - desiredSize.Width;
        double distFromTop = y - rect.Top;
        double distFromBottom = rect.Bottom - y - desiredSize.Height;

        // A distance of zero from the right edge would give 0, which reads back as left-anchored,
        // so Math.Min keeps the value negative.
        var relX = distFromLeft <= distFromRight ? distFromLeft : Math.Min(-0.001, -distFromRight);
        var relY = distFromTop <= distFromBottom ? distFromTop : Math.Min(-0.001, -distFromBottom);

        _Presenter.LegendPosition = new(relX, relY);
    }

    private void ToggleCollapsed_Click(object sender, RoutedEventArgs e)
    {
        // Exceptions from toggling are caught and discarded without being reported.
        try
        {
            Model.ToggleCollapsed();
        }
        catch
        {
        }
    }

    private void AddGraph_Click(object sender, RoutedEventArgs e)
    {
        // ItemKind.None is passed, so the presenter is not told of any particular item kind.
        _Presenter.OnLegendButtonClicked(ItemKind.None);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        e.Handled = true;
    }

    public partial class ModelImpl : NotifyPropertyChangedImpl
    {
        bool _IsCollapsed;

        /// <summary>
        /// The button shows Hamburger while collapsed and Close while expanded.
        /// </summary>
        public ComputedGlyphType HideGlyph => IsCollapsed ? ComputedGlyphType.Hamburger : ComputedGlyphType.Close;

        public bool IsCollapsed
        {
            get => _IsCollapsed;
            set
            {
                // Both notifications are raised even when the value is unchanged, and HideGlyph is
                // raised because it is derived from IsCollapsed.
                _IsCollapsed = value;
                OnPropertyChanged(nameof(IsCollapsed));
                OnPropertyChanged(nameof(HideGlyph));
            }
        }

        internal void ToggleCollapsed()
        {
            IsCollapsed = !IsCollapsed;
        }
    }
}
