/*
 * A WPF control that plots an expression detail as a graph. The Detail dependency property holds
 * the detail, and while the control is loaded each new value is pushed into ModelImpl. ModelImpl
 * builds a GridView and a GraphDataHints helper from the detail's graph and disposes the graph it
 * held before. Unloading passes null, which releases the graph. The presenter's overlay and mouse
 * events go to the hint helper, and the add button raises HandleCommand with the current detail.
 */
using Dravidor.Core.Tools;
using System;
using System.Windows;
using System.Windows.Input;

namespace GardaTec.Debugging.Watch.Details
{
	public partial class GraphDetailViewer
	{
		public static DependencyProperty DetailProperty = DependencyProperty.Register(nameof(Detail), typeof(DravidorDevTools.Debugging.IPlottableExpressionDetail),
			typeof(GraphDetailViewer), new PropertyMetadata(null));

		public event EventHandler<PlottableDetailWrapper> HandleCommand;


		public GraphDetailViewer()
		{
			Model = new ModelImpl();
			InitializeComponent();
			// This pairing means a graph exists only while the control is on screen.
			Loaded += (s, e) => PropagateDetail(true);
			Unloaded += (s, e) => PropagateDetail(false);
		}

		public ModelImpl Model { get; }

		public DravidorDevTools.Debugging.IPlottableExpressionDetail Detail
		{
			get => (DravidorDevTools.Debugging.IPlottableExpressionDetail)GetValue(DetailProperty);
			set => SetValue(DetailProperty, value);
		}

		private void AddToGraphWindow_Click(object sender, RoutedEventArgs e) => HandleCommand?.Invoke(this, new PlottableDetailWrapper(OutputMode.None, Detail));

		private void PropagateDetail(bool isLoaded)
		{
			try
			{
				Model.SetDetail(isLoaded ? Detail : null);
			}
			catch (Exception ex)
			{
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// A change made before loading is not pushed here; the Loaded handler picks up
			// whatever value is current then.
			if (e.Property == DetailProperty)
				if (IsLoaded)
					PropagateDetail(true);
			base.OnPropertyChanged(e);
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl
		{
			DravidorDevTools.Debugging.PlottedExpressionGraph _DisposableDocument;

			public GridView Document { get; private set; }
			public GraphDataHints OverlayHelper { get; private set; }

			public void SetDetail(DravidorDevTools.Debugging.IPlottableExpressionDetail detail)
			{
				// Disposal comes first, so the previous graph is released on every call, including
				// a call with a null detail.
				DisposeHelper.Dispose(ref _DisposableDocument);
				if (detail == null)
				{
					Document = null;
					OverlayHelper = null;
				}
				else
				{
					var graph = detail.CreateGraph();
					if (graph?.SourceDocument == null)
						return;
					Document = new GridView(graph.SourceDocument, null);
					OverlayHelper = new GraphDataHints(graph.BindingInformation);
					// The graph is kept only so that the next SetDetail call, or unloading, can
					// dispose it.
					_DisposableDocument = graph;
				}

				OnPropertyChanged(nameof(Document));
			}
		}

		private void GraphDocumentPresenter_UpdateOverlayModels(object sender, GraphPointEventArgs e) => Model.OverlayHelper?.UpdateDataHints(e);

		private void GraphDocumentPresenter_MouseDown(object sender, MouseButtonEventArgs e) => Model.OverlayHelper?.OnGraphMouseDoubleClick(e);
	}
}
