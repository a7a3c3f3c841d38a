/*
 * Renders one graph series and throttles how often it redraws. OnRender rebuilds the series
 * geometry, records when it did so, and draws it clipped to the visible view range and to the
 * band's constraint range widened by one unit on each side. ThrottleRender redraws at once unless
 * throttling is on and the last build was slow enough; in that case it starts a timer and marks
 * the rebuild as skipped, and the timer callback redraws once the estimate has run out.
 * TipContentBase turns text tip content into an overlay tip container, reusing the given one when
 * it can.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GardaTec.Graphs;
using GardaTec.Graphs.OverlayTips;

public class PageRenderer : RenderedControl
{
	public PageRenderer(GraphDocumentPresenter baseView, GridView.SeriesView dataSource)
	{
		BaseView = baseView;
		DataSource = dataSource;
	}
	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		Data = DataSource.BuildGeometry();
		RenderDate = DateTime.Now;
		var band = DataSource.Band;
		var clip = new Rect(band.Owner.ViewRange.GetStart(), band.ConstraintRange.GetStart() - 1, band.Owner.ViewRange.Length, band.ConstraintRange.Length + 2);
		dc.PushClip(new RectangleGeometry(clip));
		try
		{
			Data?.Render(dc);
		}
		finally
		{
			dc.Pop();
		}
	}

	double EstimatedRenderDuration
	{
		get
		{
			if (Data == null || !BaseView.ThrottleGraphRendering)
				return 0;
			// If all graphs together took under 30 ms to build, there is no waiting.
			if (BaseView.TotalEstimatedGraphBuildTime.TotalMilliseconds < 30)
				return 0;
			var multiplyBy = (BaseView.GraphCount + 1) * 2;
			// For example, with 3 graphs and a last build of 10 ms, the wait is 10 × 8 = 80 ms
			// minus the time since that render; zero or less means no wait.
			return Data.Duration.TotalMilliseconds * multiplyBy - (DateTime.Now - RenderDate).TotalMilliseconds;
		}
	}

	void OnNextFrame(object sender, EventArgs e)
	{
		if (EstimatedRenderDuration > 0)
			return;//That means a new request came while we were waiting
		ThrottlingTimer?.Stop();
		ThrottlingTimer = null;//Stop with the timer
		InvalidateArrange();
		InvalidateVisual();
	}

	internal void ThrottleRender()
	{
		if (!BaseView.ThrottleGraphRendering && ThrottlingTimer != null)
		{
			ThrottlingTimer?.Stop();
			ThrottlingTimer = null;
		}
		if (ThrottlingTimer == null)
		{
			var elementDuration = EstimatedRenderDuration;
			if (elementDuration > 0)
				ThrottlingTimer = new PollingTimer(elementDuration / 2, OnNextFrame, true, null, null);
		}
		if (ThrottlingTimer != null)
			DataSource?.MarkRebuildSkipped();
		else
		{
			InvalidateArrange();
			InvalidateVisual();
		}
	}
	IRenderable Data;
	PollingTimer ThrottlingTimer;
	DateTime RenderDate;
	public TimeSpan RenderDuration => Data?.Duration ?? TimeSpan.Zero;
	readonly GraphDocumentPresenter BaseView;
	public readonly GridView.SeriesView DataSource;
}

public abstract class TipContentBase
{
	public static IControlHost ApplyTipContent(IControlHost existingHost, TipContentBase content)
	{
		var container = existingHost as GraphOverlayTipContainer;
		if (!(content is TextTipContent text))
		{
			// Content other than TextTipContent gets no host.
			return null;
		}
		if (container == null)
			container = new GraphOverlayTipContainer();
		if (!(container.Content is TextBlock tb))
			container.Content = new TextBlock { Text = text.Text };
		else
			tb.Text = text.Text;
		return container;
	}
	protected TipContentBase()
	{
	}
	public class TextTipContent : TipContentBase
	{
		public readonly string Text;
		public TextTipContent(string text)
		{
			Text = text;
		}
	}
}
