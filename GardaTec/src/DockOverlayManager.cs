/*
 * Shows drop-target overlays over each dock host during a drag, tracks which tab group and drop
 * zone the pointer is over, and performs the matching move or split when the item is dropped. The
 * constructor calls BuildOverlays, which creates one OverlayWindow per eligible host. Each
 * OverlayWindow creates a TabGroupZones for every descendant tab group with bounds, and each of
 * those holds its DropZone buttons. UpdateHover must run before HandleDrop, because the drop acts
 * only on the group and zone that the last hover left active. Dispose detaches every overlay and
 * hands the drag session back to the DockManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;
using Dravidor.DockingFramework.Internal;

internal class DockOverlayManager : IDisposable
{
	/// <summary>
	/// Group under the pointer after the latest UpdateHover, or null; HandleDrop reads its
	/// ActiveZone.
	/// </summary>
	TabGroupZones _activeGroup;
	DockManager _manager;
	/// <summary>
	/// Only checked for null, through HasOwner.
	/// </summary>
	DragCaptureHandler _dragCapture;

	/// <summary>
	/// Only the four side values map to a Dock; any other value, including Center, throws, so
	/// HandleDrop returns before calling this for Center.
	/// </summary>
	static Dock SideToDock(ZoneSide side) => side == ZoneSide.Left ? Dock.Left : side == ZoneSide.Right ? Dock.Right : side == ZoneSide.Top ? Dock.Top : side == ZoneSide.Bottom ? Dock.Bottom : throw new ArgumentException("mode");

	/// <summary>
	/// Decides overlay hosting: with a capture handler, overlays go inside the host grid; without
	/// one, each gets its own topmost window.
	/// </summary>
	public bool HasOwner => _dragCapture != null;

	/// <summary>
	/// Within one overlay the first group containing the point wins, but a later overlay whose area
	/// also contains it overwrites the choice.
	/// </summary>
	public void UpdateHover(Point position)
	{
		TabGroupZones theSelection = null;

		foreach (OverlayWindow w in _overlays)
		{
			if(w.AreaBounds.Contains(position))
				foreach(TabGroupZones group in w.Groups)
					if(group.Bounds.Contains(position))
					{
						theSelection = group;
						// Null when the pointer is inside the group but between buttons; the
						// setter repaints even if the group did not change, so the highlight
						// follows the pointer.
						theSelection.ActiveZone = group.Zones.FirstOrDefault(zone => zone.ScreenBounds.Contains(position));
						break;
					}
		}

		// Deactivating first matters when both groups share one overlay: SetActive(false) clears
		// the overlay's active group and SetActive(true) then sets it, whereas the reverse order
		// would leave it null.
		if(_activeGroup != theSelection)
		{
			_activeGroup?.SetActive(false);
			_activeGroup = theSelection;
			_activeGroup?.SetActive(true);
		}
	}

	/// <summary>
	/// Does nothing unless a zone is active, belongs to a tab group and that group is not the
	/// dragged element itself.
	/// </summary>
	public void HandleDrop(DraggableElementSummary summary)
	{
		DockElement element = summary.Element;
		var targetIndicator = _activeGroup?.ActiveZone;
		if(targetIndicator != null && targetIndicator.TabGroup != null && targetIndicator.TabGroup != element)
		{
			// True unless the drag started from a document context.
			bool replaceContent = (summary.OriginalDockPoint.Context != DockContext.Document);
			// A center drop only merges tabs when the dragged element is a tab group; any other
			// element is ignored.
			if (targetIndicator.Side == ZoneSide.Center)
			{
				if (element is DockTabGroup tg)
					tg.MoveAllTabsTo(targetIndicator.TabGroup);
				return;
			}

			var splitDock = SideToDock(targetIndicator.Side);
			// For a side drop on a document group, ancestors of the group's dock point are tried
			// in the reverse of the order GetAncestors yields, and the first that offers a dock
			// target for that side is split instead of the group.
			if (targetIndicator.TabGroup.IsDocument && replaceContent && targetIndicator.TabGroup.Controller.allowAuxiliary)
			{
				var defaultLocation = targetIndicator.TabGroup.DockPoint;

				foreach(DockElement ancestor in Enumerable.Reverse(defaultLocation.GetAncestors()))
				{
					var candidate = ancestor.FindDockTarget(splitDock, false);
					if(candidate != null)
					{
						var newDockHint = candidate.DockPoint.Parent;
						DockSplit chosenSplit = newDockHint as DockSplit;

						// The parent split is doubled only when no nested split shares its
						// orientation.
						if(chosenSplit != null && !chosenSplit.GetDescendants().OfType<DockSplit>().Any(ds => ds.SplitOrientation == chosenSplit.SplitOrientation))
							chosenSplit.ScaleAbsolute(2);

						// The candidate is split toward the opposite side: a Left zone gives
						// Dock.Left here, which becomes Dock.Right.
						candidate.Split2(EnsureCounterDockForInPlaceContent(splitDock), replaceContent, element, double.NaN);
						return;
					}
				}
			}

			// Default path: split the hovered group itself toward the dropped side.
			targetIndicator.TabGroup.Split2(splitDock, replaceContent, element, double.NaN);
		}
	}

	/// <summary>
	/// Left and Right swap, Top and Bottom swap; any other value is returned unchanged.
	/// </summary>
	private static Dock EnsureCounterDockForInPlaceContent(Dock dock)
	{
		switch (dock)
		{
			case Dock.Left: return Dock.Right;
			case Dock.Right: return Dock.Left;
			case Dock.Top: return Dock.Bottom;
			case Dock.Bottom: return Dock.Top;
			default: return dock;
		}
	}

	/// <summary>
	/// One entry per eligible host; refilled by BuildOverlays and emptied by ClearPopups.
	/// </summary>
	List<OverlayWindow> _overlays = new List<OverlayWindow>();

	public DockOverlayManager(DockManager manager, DragCaptureHandler dragCapture)
	{
		_manager = manager;
		_dragCapture = dragCapture;
		BuildOverlays();
	}

	/// <summary>
	/// Clears existing overlays first, so calling it again replaces them instead of stacking
	/// duplicates. Minimized AuxiliaryWindow2 hosts and hosts with no Settings or Bounds get no
	/// overlay.
	/// </summary>
	public void BuildOverlays()
	{
		ClearPopups();
		foreach (DockHost host in _manager.Containers)
		{
			if ((host as AuxiliaryWindow2)?.State == AuxiliaryWindow2.PanelState.Minimized)
				continue;
			var r = host.Settings?.Bounds;
			if (r.HasValue)
				_overlays.Add(new OverlayWindow(host, r.Value, host.Settings, !HasOwner));
		}
	}

	public void Dispose()
	{
		ClearPopups();
		// Overlays are removed before the session is released.
		_manager?.ReleaseDragSession(this);
	}

	void ClearPopups()
	{
		// Detach closes a separate window or removes the control from its grid.
		foreach (OverlayWindow w in _overlays)
			w.Detach();
		_overlays.Clear();
	}

	/// <summary>
	/// ScreenBounds is the button used for hit testing; HighlightRect is the part of the whole
	/// group that would receive the dropped content.
	/// </summary>
	private class DropZone
	{
		public Rect ScreenBounds;
		public Rect HighlightRect;
		public ZoneSide Side;
		public DockTabGroup TabGroup;

		/// <summary>
		/// Truncates to ints and keeps the half facing the side; Center keeps the whole rect.
		/// Example: (10,20,101×50) with Left gives horzMidPoint 50, right 111−50=61, so
		/// (10,20,51×50).
		/// </summary>
		private static Rect buildRectangle(Rect rect, ZoneSide side)
		{
			int top = (int)rect.Top;
			int left = (int)rect.Left;
			int right = (int)rect.Right;
			int bottom = (int)rect.Bottom;

			int horzMidPoint = (int)(rect.Width / 2);
			int vertMidPoint = (int)(rect.Height / 2);
			switch (side)
			{
				case ZoneSide.Left: right -= horzMidPoint; break;
				case ZoneSide.Right: left += horzMidPoint; break;
				case ZoneSide.Top: bottom -= vertMidPoint; break;
				case ZoneSide.Bottom: top += vertMidPoint; break;
			}

			return new Rect { X = left, Y = top, Width = right - left, Height = bottom - top };
		}

		public DropZone(ZoneSide side, DockTabGroup tabGroup, Rect screenBounds, Rect groupBounds)
		{
			ScreenBounds = screenBounds;
			HighlightRect = buildRectangle(groupBounds, side);
			Side = side;
			TabGroup = tabGroup;
		}

		/// <summary>
		/// Draws a miniature tab group inside the button: the top quarter as a header strip, the
		/// chosen half of the rest highlighted, an outline, and a divider line for side zones.
		/// </summary>
		public void Draw(DrawingContext drawingContext, Rect bounds, Rect highlightBounds)
		{
			var theme = TabGroup.Theme;
			int headerHeight = (int)(bounds.Height / 4);
			drawingContext.DrawRectangle(theme.TabHeaderTheme.ActiveSelectedTabFill, null, new Rect { X = bounds.Left, Y = bounds.Top, Width = bounds.Width, Height = headerHeight });
			Rect contentRect = new Rect() { X = bounds.Left, Y = bounds.Top + headerHeight, Width = bounds.Width, Height = bounds.Height - headerHeight };

			var highlightedRect = buildRectangle(contentRect, Side);

			drawingContext.DrawRectangle(theme.DockAreaHighlight, null, highlightedRect);
			drawingContext.DrawRectangle(null, theme.TabHeaderTheme.GetPenPair(true).Normal, bounds);

			if (Side == ZoneSide.Left || Side == ZoneSide.Right)
			{
				int midPoint = (int)(contentRect.Left + contentRect.Width / 2);
				drawingContext.DrawLine(theme.DockAreaSplitPen, new Point(midPoint, contentRect.Top), new Point(midPoint, contentRect.Bottom));
			}
			else if(Side == ZoneSide.Top || Side == ZoneSide.Bottom)
			{
				int midPoint = (int)(contentRect.Top + contentRect.Height / 2);
				drawingContext.DrawLine(theme.DockAreaSplitPen,  new Point(contentRect.Left, midPoint), new Point(contentRect.Right, midPoint));
			}

			// Callers pass default(Rect), whose width is 0, for every zone except the hovered one,
			// so only that zone paints its full-size highlight.
			if (highlightBounds.Width > 0)
				drawingContext.DrawRectangle(TabGroup.Theme.DockAreaHighlight, null, highlightBounds);
		}
	}

	private class TabGroupZones
	{
		public Rect Bounds;
		public readonly OverlayWindow Overlay;
		public DockTabGroup TabGroup;
		DropZone _activeZone;
		public DropZone ActiveZone
		{
			get => _activeZone; set
			{
				_activeZone = value;
				this.Overlay.InvalidateVisual();
			}
		}
		public List<DropZone> Zones = new List<DropZone>();

		/// <summary>
		/// Buttons form a cross around the group centre. With size 32, spacing 4 and centre
		/// (200,100): Center at x 184, Left at x 200−48−4=148, Right at x 220, Top at y 48, Bottom
		/// at y 120.
		/// </summary>
		public TabGroupZones(DockTabGroup tabGroup, Rect bounds, OverlayWindow overlay, bool centerOnly)
		{
			TabGroup = tabGroup;
			Bounds = bounds;
			Overlay = overlay;

			int centerX = (int)(bounds.X + bounds.Width / 2);
			int centerY = (int)(bounds.Y + bounds.Height / 2);
			int buttonSize = tabGroup.Theme.DockButtonSize;
			int spacing = tabGroup.Theme.DockButtonSpacing;

			Zones.Add(new DropZone(ZoneSide.Center, tabGroup, new Rect(centerX - buttonSize / 2, centerY - buttonSize / 2, buttonSize, buttonSize), bounds));
			// centerOnly is true for groups inside an AuxiliaryWindow2, which then offer only tab
			// merging.
			if (!centerOnly)
			{
				Zones.Add(new DropZone(ZoneSide.Left, tabGroup, new Rect(centerX - buttonSize * 3 / 2 - spacing, centerY - buttonSize / 2, buttonSize, buttonSize), bounds));
				Zones.Add(new DropZone(ZoneSide.Right, tabGroup, new Rect(centerX + buttonSize / 2 + spacing, centerY - buttonSize / 2, buttonSize, buttonSize), bounds));
				Zones.Add(new DropZone(ZoneSide.Top, tabGroup, new Rect(centerX - buttonSize / 2, centerY - 3 * buttonSize / 2 - spacing, buttonSize, buttonSize), bounds));
				Zones.Add(new DropZone(ZoneSide.Bottom, tabGroup, new Rect(centerX - buttonSize / 2, centerY + buttonSize / 2 + spacing, buttonSize, buttonSize), bounds));
			}
		}

		/// <summary>
		/// Makes this group the one its overlay paints, or clears it; the overlay setter triggers
		/// the repaint.
		/// </summary>
		internal void SetActive(bool active)
		{
			Overlay.ActiveZone = active ? this : null;
		}
	}

	/// <summary>
	/// Covers one host's area: either inserted into the host grid at Z-index 999, or placed in a
	/// borderless, transparent, topmost window.
	/// </summary>
	private class OverlayWindow : Control
	{
		public readonly Rect AreaBounds;
		private readonly Grid _mainWindowContents;
		private readonly Window theWindow;
		private TabGroupZones _activeZone;
		public List<TabGroupZones> Groups = new List<TabGroupZones>();

		public OverlayWindow(DockHost host, Rect areaBounds, IGridHost gridHost, bool useSeparateWindow)
		{
			AreaBounds = areaBounds;
			// If the grid host has no Host, the control is attached nowhere and Detach then has
			// nothing to remove.
			if (!useSeparateWindow)
			{
				var primaryWindowContents = gridHost?.Host;
				if(primaryWindowContents != null)
				{
					Panel.SetZIndex(this, 999);
					primaryWindowContents.Children.Add(this);
					_mainWindowContents = primaryWindowContents;
				}
			}
			else
			{
				double dpiScaleX = 1, dpiScaleY = 1;

				theWindow = new Window();
				theWindow.Topmost = true;
				theWindow.Background = null;
				theWindow.WindowStartupLocation = WindowStartupLocation.Manual;
				theWindow.WindowStyle = WindowStyle.None;
				theWindow.AllowsTransparency = true;

				var primaryWindowContents = host.Settings?.Host;
				if (primaryWindowContents != null)
				{
					var dpi = VisualTreeHelper.GetDpi(primaryWindowContents);
					dpiScaleX = dpi.DpiScaleX;
					dpiScaleY = dpi.DpiScaleY;
				}
				// areaBounds is divided by the DPI scale of the host's content, or by 1 without
				// content; at 1.5 scale, a width of 1920 becomes 1280.
				theWindow.Left = areaBounds.Left / dpiScaleX;
				theWindow.Top = areaBounds.Top / dpiScaleY;
				theWindow.Width = areaBounds.Width / dpiScaleX;
				theWindow.Height = areaBounds.Height / dpiScaleY;
				theWindow.Content = this;
			}

			// Only tab groups with bounds get zones.
			foreach (var p in host.GetDescendants().OfType<DockTabGroup>())
			{
				var rect = p.Options?.Bounds;
				if (rect.HasValue)
					Groups.Add(new TabGroupZones(p, rect.Value, this, host is AuxiliaryWindow2));
			}
			theWindow?.Show();
		}

		/// <summary>
		/// Claims all offered space so the overlay fills its grid cell or window.
		/// </summary>
		protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize) => new System.Windows.Size(availableSize.Width, availableSize.Height);

		public void Detach()
		{
			if (theWindow != null)
				theWindow.Close();
			else
				_mainWindowContents?.Children.Remove(this);
		}

		public TabGroupZones ActiveZone
		{
			get => _activeZone; set
			{
				_activeZone = value;
				this.InvalidateVisual();
			}
		}
		/// <summary>
		/// PointFromScreen needs the control to be in a presented visual tree, so this is only
		/// called while rendering.
		/// </summary>
		private System.Windows.Rect ScreenToLocal(System.Windows.Rect screenRect) => new System.Windows.Rect(PointFromScreen(screenRect.TopLeft), PointFromScreen(screenRect.BottomRight));
		protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			// A transparent brush still counts for WPF hit testing, so the embedded overlay covers
			// the whole grid area.
			if (theWindow == null)
				drawingContext.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Rect(0, 0, this.ActualWidth, this.ActualHeight));
			// Only the active group's buttons are drawn; the hovered button also gets its
			// group-sized highlight.
			var group = ActiveZone;
			if (group != null)
				foreach (DropZone area in group.Zones)
				{
					Rect nestedAreaHighlightBounds = default(Rect);
					if (group.ActiveZone == area)
						nestedAreaHighlightBounds = ScreenToLocal(area.HighlightRect);
					Rect areaBounds = ScreenToLocal(area.ScreenBounds);
					area.Draw(drawingContext, areaBounds, nestedAreaHighlightBounds);
				}
		}
	}

	private enum ZoneSide
	{
		Center,
		Top,
		Left,
		Right,
		Bottom,
	}
}
