using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Shows a graph document (a GridView): one PageRenderer per plotted series, stacked over each
	/// other, rebuilt when the document's bands change. When the graphs together take long to
	/// build (ThrottleGraphRendering), each renderer waits before it redraws. Pointer moves ask
	/// the handlers of UpdateOverlayModels for the tips at the pointer.
	/// </summary>
	public class GraphDocumentPresenter : Grid
	{
		public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register(nameof(Document), typeof(GridView), typeof(GraphDocumentPresenter), new PropertyMetadata(null, (d, e) => ((GraphDocumentPresenter)d).OnDocumentChanged((GridView)e.OldValue, (GridView)e.NewValue)));

		readonly List<PageRenderer> _Renderers = new List<PageRenderer>();

		public GraphDocumentPresenter()
		{
			ClipToBounds = true;
		}

		public GridView Document
		{
			get => (GridView)GetValue(DocumentProperty);
			set => SetValue(DocumentProperty, value);
		}

		/// <summary>Whether renderers wait before redrawing when the graphs take long to build.</summary>
		public bool ThrottleGraphRendering { get; set; } = true;

		/// <summary>The number of plotted series.</summary>
		public int GraphCount => _Renderers.Count;

		/// <summary>How long the last builds of all graphs took together.</summary>
		public TimeSpan TotalEstimatedGraphBuildTime => TimeSpan.FromTicks(_Renderers.Sum(r => r.RenderDuration.Ticks));

		/// <summary>Raised on pointer moves over the graph, for the tips shown at the pointer.</summary>
		public event EventHandler<GraphPointEventArgs> UpdateOverlayModels;

		/// <summary>Raised when a button of the graph's legend is clicked (which one: the kind of item it adds).</summary>
		public event EventHandler<SelectionEventArgs2> LegendButtonClicked;

		/// <summary>Raised after the renderers were arranged, with how long that took.</summary>
		public event EventHandler<DurationEventArgs> ArrangePassCompleted;

		void OnDocumentChanged(GridView oldDocument, GridView newDocument)
		{
			if (oldDocument != null)
				oldDocument.Changed -= OnGraphChanged;
			if (newDocument != null)
				newDocument.Changed += OnGraphChanged;
			RebuildRenderers();
		}

		void OnGraphChanged(object sender, GraphEventArgs e)
		{
			var series = Document?.Bands?.SelectMany(b => b.Series ?? Array.Empty<GridView.SeriesView>()).ToArray() ?? Array.Empty<GridView.SeriesView>();
			if (!series.SequenceEqual(_Renderers.Select(r => r.DataSource)))
				RebuildRenderers();
			else
				foreach (var renderer in _Renderers)
					renderer.ThrottleRender();
		}

		void RebuildRenderers()
		{
			Children.Clear();
			_Renderers.Clear();
			var document = Document;
			if (document?.Bands == null)
				return;
			foreach (var band in document.Bands)
				foreach (var series in band.Series ?? Array.Empty<GridView.SeriesView>())
				{
					var renderer = new PageRenderer(this, series);
					_Renderers.Add(renderer);
					Children.Add(renderer);
				}
		}

		public static readonly DependencyProperty LegendPositionProperty = DependencyProperty.Register(nameof(LegendPosition), typeof(Point), typeof(GraphDocumentPresenter), new FrameworkPropertyMetadata(new Point(-10, 10), FrameworkPropertyMetadataOptions.AffectsArrange));

		/// <summary>
		/// Where the legend is in the graph area: a positive X (Y) is the distance from the left
		/// (top) edge, a negative one from the right (bottom) edge.
		/// </summary>
		public Point LegendPosition
		{
			get => (Point)GetValue(LegendPositionProperty);
			set => SetValue(LegendPositionProperty, value);
		}

		/// <summary>The space around the plotted area that the axes' labels take.</summary>
		public Thickness ComputedGraphAreaPadding { get; private set; }

		/// <summary>Sets the space the axes take, as the axis layout measured it.</summary>
		public void SetGraphAreaPadding(Thickness padding)
		{
			ComputedGraphAreaPadding = padding;
			InvalidateArrange();
		}

		public void OnLegendButtonClicked(ItemKind kind) => LegendButtonClicked?.Invoke(this, new SelectionEventArgs2(kind));

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			var document = Document;
			if (document == null)
				return;
			var position = e.GetPosition(this);
			UpdateOverlayModels?.Invoke(this, new GraphPointEventArgs(position, document, position.Y));
		}

		protected override Size ArrangeOverride(Size arrangeSize)
		{
			var started = DateTime.UtcNow;
			var result = base.ArrangeOverride(arrangeSize);
			ArrangePassCompleted?.Invoke(this, new DurationEventArgs(DateTime.UtcNow - started));
			return result;
		}
	}
}
