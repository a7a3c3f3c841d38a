/*
 * Draws a narrow left margin marker for each line. It shows either the line's status kind or,
 * while DiffEnabled is set, one merged diff status drawn as plus, minus or arrow strokes. Each
 * layout pass creates a DiffStatusLayoutPass that turns a line's data into a StatusIconElement or
 * a DiffMarkElement, and reuses the previous element when its status is unchanged. Diff brushes
 * are looked up lazily from the theme host found by the VisibilityTracker. PlaceAt fills a hover
 * payload with the description of a line's diff annotation.
 */
using Avalonia;
using Avalonia.Media;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using System;
using System.Linq;
using Avalonia.Controls;
using Dravidor.GUI.Portable.Theming;

public class DiffStatusMargin : PortableSimpleControlWithChildren, IEditorLineItem, IEditorAdornment, ILayoutPassSource, IPositionedAdornment
{
	private readonly AdvancedEditorPresenter m_Editor;
	private readonly IBrushProvider<TextLineStatusKind> m_BrushStorage;
	private readonly VisibilityTracker m_CommandSource;
	/// <summary>
	/// Cached after the first lookup that finds a host, and stays null until then.
	/// </summary>
	private IBrushProvider<DiffLineStatus> m_DiffLineStatusManager;

	public Control Control => this;
	public PortableDirection Edge => PortableDirection.Left;
	public int Order => 0;
	public ILayoutPassSource Layout => this;
	public ElementLayer Layer => m_Layer;
	private PresenterVisualHost m_Layer = new PresenterVisualHost();
	public bool DiffEnabled { get; set; }

	/// <summary>While a change review runs, the margin shows its diff markers instead of the line status.</summary>
	public void SetReviewActive(bool active)
	{
		if (DiffEnabled == active)
			return;
		DiffEnabled = active;
		// Layout is invalidated only on an actual change, so the markers are rebuilt in the new
		// mode.
		m_Editor.InvalidateEditorLayout();
	}

	public DiffStatusMargin(AdvancedEditorPresenter editor, IBrushProvider<TextLineStatusKind> brushStorage)
	{
		this.m_Editor = editor;
		this.m_BrushStorage = brushStorage;
		m_CommandSource = new VisibilityTracker(this);
		Children.Add(m_Layer);
	}

	/// <summary>
	/// The width comes from the theme, and the height takes all the space offered.
	/// </summary>
	protected override Avalonia.Size MeasureOverride(Size availableSize)
		=> new Size(m_Editor.PortableTheme.LineStatusBarWidth, availableSize.Height);
	protected override void OnRender(Avalonia.Media.DrawingContext context)
	{
		var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
		context.DrawRectangle(m_Editor.Background, null, rect);
	}

	IBrushProvider<DiffLineStatus> GetDiffLineStatusManager()
	{
		if (m_DiffLineStatusManager != null)
			return m_DiffLineStatusManager;

		// With no host yet the result is null and nothing is cached, so the lookup runs again on
		// the next call.
		m_DiffLineStatusManager = m_CommandSource.Host?.Themes.GetBrushProvider<DiffLineStatus>(ThemeManager.QueryOptions.None);
		return m_DiffLineStatusManager;
	}
	public ILayoutPass BeginLayoutPass(IEditorViewState info) => new DiffStatusLayoutPass(this);
	public void PlaceAt(PointerDragEventArgs tooltip, TextLine line)
	{
		if (DiffEnabled)
		{
			var lines = line?.GetAnnotations(true)?.OfType<DiffAnnotation>()?.ToArray();

			// The payload is set only when the line has exactly one diff annotation and it has a
			// description. Otherwise it is left untouched.
			if (lines != null && lines.Length == 1)
			{
				var diff = lines[0].GetDescription();
				if (diff != null)
					tooltip.Payload = new TextBlock() { Text = diff };
			}
		}
	}

	class DiffStatusLayoutPass : ILayoutPass, IDisposable
	{
		DiffStatusMargin m_Dad;
		public DiffStatusLayoutPass(DiffStatusMargin dad)
		{
			m_Dad = dad;
		}

		public LayoutPassPhase Pass => LayoutPassPhase.Arrange;

		public ILayoutPresenter CreateLineRelatedElement(IEditorLineContext lineInfo, ILayoutPresenter existing)
		{
			if (m_Dad.DiffEnabled)
			{
				var statuses = lineInfo.Line?.GetAnnotations(true)?.OfType<DiffAnnotation>();

				// Merges all diff annotations into one status. The first non-default status is
				// taken, and any later different status turns it into Modified. For example, Added
				// with Added stays Added, while Added with Deleted becomes Modified.
				DiffLineStatus status = default;
				foreach (var hintRecipient in statuses.EnsureNotNull())
					if (hintRecipient.GetStatus() != status)
					{
						if (status == default)
							status = hintRecipient.GetStatus();
						else
						{
							status = DiffLineStatus.Modified;
							break;
						}
					}

				if (status != default)
				{
					var lastData = existing as DiffMarkElement;
					// Returning the existing element when the status matches avoids building a new
					// marker.
					if (lastData?.Status == status)
						return existing;

					var area = lineInfo.InlineAreaRelativeToLine;
					// The marker spans the full margin width and the line's inline area
					// vertically.
					return new DiffMarkElement(m_Dad.Layer, new Rect(0, area.Top, AvaloniaExtensions.GetSize(m_Dad).Width, area.Height), status, m_Dad.GetDiffLineStatusManager());
				}
				else
					return null;
			}

			// Outside diff mode the plain line status is shown, and a default status draws
			// nothing.
			var lineStatus = lineInfo.Line.GetLineStatus();
			if (lineStatus == default)
				return null;

			var lastVisual = existing as StatusIconElement;
			if (lastVisual?.Kind == lineStatus)
				return existing;

			var brush = m_Dad.m_BrushStorage.GetBrush(lineStatus);
			var area2 = lineInfo.InlineAreaRelativeToLine;
			return new StatusIconElement(m_Dad.Layer, brush, new Rect(0, area2.Top, AvaloniaExtensions.GetSize(m_Dad).Width, area2.Height), lineStatus);
		}

		public void Dispose()
		{
		}

		class StatusIconElement : HighlightRectElement
		{
			public StatusIconElement(ElementLayer dad, IBrush brush, Rect area, TextLineStatusKind status) : base(dad, brush, area)
			{
				this.Kind = status;
				LayoutKind = PresenterKind.Overlay;
			}

			public TextLineStatusKind Kind { get; }
		}

		class DiffMarkElement : LayoutElementBase
		{
			Rect area;
			private readonly IBrushProvider<DiffLineStatus> statusManager;

			public DiffMarkElement(ElementLayer dad, Rect area, DiffLineStatus status, IBrushProvider<DiffLineStatus> statusManager) : base(dad)
			{
				this.area = area;
				this.Status = status;
				this.statusManager = statusManager;
				LayoutKind = PresenterKind.Overlay;
			}

			public DiffLineStatus Status { get; }

			/// <summary>
			/// Measures to the rectangle's far corner, so the element covers its area as measured
			/// from the origin.
			/// </summary>
			public override Avalonia.Size Measure(Avalonia.Size availableSize) => new Size(area.Right, area.Bottom);
			public override void Render(Avalonia.Media.DrawingContext context)
			{
				const int arrowHeadLength = 2;
				// The center point is rounded to whole pixels. s is the marker width, which also
				// sets the length of the vertical plus stroke.
				var y = (int)(area.Top + Math.Round(area.Height / 2));
				var x = (int)(area.Left + Math.Round(area.Width / 2));
				var s = (int)area.Width;

				const int thickness = 2;

				// Modified draws its plus sign with the Added brush and then its minus line with
				// the Deleted brush. A null provider gives a pen with no brush.
				var pen = new Pen(statusManager?.GetBrush(Status == DiffLineStatus.Modified ? DiffLineStatus.Added : Status), thickness);
				switch (Status)
				{
					case DiffLineStatus.Added:
						context.DrawLine(pen, new Point(area.Left, y), new Point(area.Right, y));
						context.DrawLine(pen, new Point(x, y - s / 2), new Point(x, y + s / 2));
						break;
					case DiffLineStatus.Deleted:
						context.DrawLine(pen, new Point(area.Left, y), new Point(area.Right, y));
						break;
					// Two lines run from the left edge near the top and bottom and meet at the
					// middle of the right edge, forming an arrow pointing right. ChangedThere
					// mirrors it to point left.
					case DiffLineStatus.ChangedHere:
						context.DrawLine(pen, new Point(area.Left, area.Top + arrowHeadLength), new Point(area.Right, y));
						context.DrawLine(pen, new Point(area.Left, area.Bottom - arrowHeadLength), new Point(area.Right, y));
						break;
					case DiffLineStatus.ChangedThere:
						context.DrawLine(pen, new Point(area.Right, area.Top + arrowHeadLength), new Point(area.Left, y));
						context.DrawLine(pen, new Point(area.Right, area.Bottom - arrowHeadLength), new Point(area.Left, y));
						break;
					case DiffLineStatus.Modified:
						// Stacks a plus of height s above a minus line. The cast truncates before
						// halving. For example, height 20 and width 8 give yy = (20 − 8 − 2 − 2) /
						// 2 = 4: a vertical stroke from 4 to 12, a cross bar at 8 and the minus
						// line at 14.
						var yy = (int)(area.Height - s - thickness - arrowHeadLength) / 2;
						context.DrawLine(pen, new Point(area.Left, yy + s / 2), new Point(area.Right, yy + s / 2));
						context.DrawLine(pen, new Point(x, yy), new Point(x, yy + s));

						pen = new Pen(statusManager?.GetBrush(DiffLineStatus.Deleted), thickness);
						context.DrawLine(pen, new Point(area.Left, yy + s + arrowHeadLength), new Point(area.Right, yy + s + arrowHeadLength));
						break;
					default:
						break;
				}
			}
		}
	}
}
