/*
 * Draws the editor's left-edge folding bar. A triangle marks each rendered line where a
 * collapsible region starts and a short tick marks each line where one ends, with vertical lines
 * joining them through expanded regions. After each layout pass, OnLayoutPassCompleted collects
 * the rows that start or end regions, sorted by top, and decides whether the visible range begins
 * or ends inside a region; OnRender then walks those rows. Mouse movement picks the hovered row's
 * first starting region, which is drawn with a thicker outline, and a left click toggles its
 * collapsed state. The rows, the hovered region and the two edge flags are shared by the layout,
 * render and input handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

/// <summary>
/// Shows markers for collapsible regions and vertical lines for the text blocks they span.
/// </summary>
public class OutlineBarControl
   : PortableSimpleControlWithChildren, IEditorBar, IBarLayout
{
   private readonly AdvancedEditorPresenter presenter;
   private double outlineBarWidth;
   private FoldingRegion currentRegion;
   private Point lastMousePosition;
   /// <summary>
   /// These flags are set when the visible rows begin or end inside a region, so the vertical line
   /// runs from the top edge or to the bottom edge of the control.
   /// </summary>
   private bool startsInRegion, endsInRegion = false;
   public Control Control => this;
   public PortableDirection Edge => PortableDirection.Left;
   public int Order => 0;

   public OutlineBarControl(AdvancedEditorPresenter presenter)
   {
      canvas = new Canvas();
      this.presenter = presenter;
      this.Children.Add(canvas);
   }

   OutlineRow[] rows = new OutlineRow[0];
   Canvas canvas;
   protected override Size MeasureOverride(Size constraint)
   {
      // The width is one line height plus padding on both sides, and it is cached for rendering.
      // For example, a line height of 16 and padding of 2 give 20.
      return new Size(outlineBarWidth = presenter.GlyphFactory.LineHeight + presenter.PortableTheme.OutlineBarPadding * 2, constraint.Height);
   }

   private static PathGeometry CreateTriangleAtPoint(bool rotate, double x, double y, double height, double width)
   {
      // With rotate set, the triangle points right (collapsed); otherwise it points down. In both
      // cases height is half the long side and width is half the depth.
      if(rotate)
      {
         return GeometryHelper.CreatePathGeometry(true, new Point(x - width, y - height), new Point(x + width, y), new Point(x - width, y + height));
      }
      else
         return GeometryHelper.CreatePathGeometry(true, new Point(x - height, y - width), new Point(x, y + width), new Point(x + height, y - width));
   }

   protected override void OnRender(DrawingContext drawingContext)
   {
      Rect visibleBounds = new Rect(0, 0, this.Bounds.Width, this.Bounds.Height);
      drawingContext.DrawRectangle(presenter.Background, null, visibleBounds);

      // A negative value means no segment is open. Starting inside a region opens one at y=1.
      double currentRegionTop = -1, currentRegionBottom = -1;
      if(startsInRegion)
         currentRegionTop = currentRegionBottom = 1;

      Pen pen = new Pen(presenter.PortableTheme.OutlineBarForeground, 1);
      // The +.5 centres the 1-pixel line on a pixel so it stays crisp; for example, a width of 20
      // gives xmid 10.5.
      double xmid = Math.Round(outlineBarWidth / 2) + .5;
      int padding = presenter.PortableTheme.OutlineBarPadding;
      var expandedRegions = new HashSet<FoldingRegion>();
      foreach(var row in rows.EnsureNotNull())
      {
         double rowMid = Math.Round(row.Bounds.Top + row.Bounds.Height / 2 + .5) - .5;
         if(row.startRegions != null)
         {
            // An enclosing expanded region keeps the line running down to the top of this row.
            if(expandedRegions.Count > 0)
               currentRegionBottom = row.Bounds.Top;
            if(currentRegionTop >= 0)
            {
               // This draws the pending segment. The else branch handles a bottom set by an end
               // tick that is not below the top: it draws to this row's top only if the gap
               // exceeds 2 pixels.
               if(currentRegionBottom > currentRegionTop)
                  drawingContext.DrawLine(pen, new Point(xmid, currentRegionTop), new Point(xmid, currentRegionBottom));
               else if(currentRegionBottom >= 0 && row.Bounds.Top > currentRegionTop + 2)
                  drawingContext.DrawLine(pen, new Point(xmid, currentRegionTop), new Point(xmid, row.Bounds.Top));
            }

            // Only the first region starting on the row decides the triangle's direction and the
            // hover highlight.
            bool collapsed = row.FirstRegion?.IsCollapsed == true;
            var geometry = CreateTriangleAtPoint(collapsed, xmid, rowMid, Math.Round(outlineBarWidth - padding * 2) / 2, Math.Round(row.Bounds.Height / 6));
            if(currentRegion != null && currentRegion == row.FirstRegion)
               drawingContext.DrawGeometry(null, new Pen(pen.Brush, 2), geometry);
            else
               drawingContext.DrawGeometry(null, pen, geometry);

            // The next segment starts just below this row's triangle.
            currentRegionTop = row.Bounds.Bottom;
            currentRegionBottom = -1;

            foreach(var region in row.startRegions)
               if(!region.IsCollapsed)
                  expandedRegions.Add(region);
         }
         else if(row.endRegions != null)
         {
            if(currentRegionTop < 0)
               currentRegionTop = 1;
            // A row that only ends regions draws a tick from the vertical line to the inner
            // padding edge, and the open segment stops one pixel below the tick.
            drawingContext.DrawLine(pen, new Point(xmid + .5, rowMid), new Point(outlineBarWidth - padding, rowMid));
            currentRegionBottom = rowMid + 1;
         }

         // Only expanded regions were added to the set, so only expanded ones are removed when
         // they end.
         foreach(var region in row.endRegions.EnsureNotNull())
            if(!region.IsCollapsed)
               expandedRegions.Remove(region);
      }
      // If a region is still open after the last row, or the view ends inside one, the line
      // extends to the bottom of the control.
      if(expandedRegions.Count > 0 || endsInRegion)
         currentRegionBottom = this.Bounds.Height;

      if(currentRegionTop >= 0 && currentRegionBottom > currentRegionTop)
         drawingContext.DrawLine(pen, new Point(xmid, currentRegionTop), new Point(xmid, currentRegionBottom));
   }
   static bool SameRows(OutlineRow[] a, OutlineRow[] b)
   {
      if(a.Length != b.Length)
         return false;
      for(int i = 0; i < a.Length; i++)
         if(!OutlineRow.SameLayout(a[i], b[i]))
            return false;
      return true;
   }

   public void OnLayoutPassCompleted(LayoutPassCompletedArgs layoutPass)
   {
      // Only lines that start or end a region become rows, ordered from top to bottom.
      var rows = layoutPass.RenderedLines.Select(l => new OutlineRow(l)).Where(l => l.HasRegions).OrderBy(l => l.Bounds.Top).ToArray() ?? new OutlineRow[0];
      var openRegions = new HashSet<FoldingRegion>();
      bool startsInRegion = false, endsInRegion = false;
      FoldingRegion firstRegion = null, lastRegion = null;
      foreach(var row in rows)
      {
         if(row.startRegions != null)
         {
            foreach(var region in row.startRegions)
            {
               if(firstRegion == null)
                  firstRegion = region;
               lastRegion = region;
               openRegions.Add(region);
            }
         }
         if(row.endRegions != null)
         {
            foreach(var region in row.endRegions)
            {
               if(firstRegion == null)
                  firstRegion = region;
               lastRegion = region;
               // An end with no matching start among the rows means the region began above the
               // visible range.
               if(!openRegions.Remove(region))
                  startsInRegion = true;
            }
         }
      }

      // Any start left without a matching end means a region continues below the visible range.
      endsInRegion = openRegions.Count > 0;
      // When the first and last regions met are both flagged, the whole visible range is treated
      // as lying inside a region.
      if((firstRegion as CollapsibleRegionStore.CollapsibleRegion)?.IsFlagged == true)
         if((lastRegion as CollapsibleRegionStore.CollapsibleRegion)?.IsFlagged == true)
            startsInRegion = endsInRegion = true;

      // The control repaints only when the row layout or an edge flag changes. SameRows compares
      // bounds and whether start and end lists exist, not which regions they hold.
      bool invalidate = !SameRows(rows, this.rows) || startsInRegion != this.startsInRegion || endsInRegion != this.endsInRegion;
      this.rows = rows;
      this.startsInRegion = startsInRegion;
      this.endsInRegion = endsInRegion;
      // The hover target is recomputed against the new rows even if the mouse has not moved.
      UpdateCurrentRegion();
      if(invalidate)
         this.InvalidateVisual();
   }

   protected override void OnMouseMove(MouseEventArgs e)
   {
      base.OnMouseMove(e);
      this.lastMousePosition = e.GetPosition(this);
      UpdateCurrentRegion();
   }

   private void UpdateCurrentRegion()
   {
      FoldingRegion r = null;
      // The default point stands for no known position, as set on mouse leave, and leaves the
      // hover unchanged. A pointer exactly at (0,0) is treated the same way.
      if(this.lastMousePosition != default(Point))
      {
         foreach(var l in this.rows.EnsureNotNull())
         {
            // Every row is checked, and the last row containing the point wins. A row that only
            // ends regions yields a null hover.
            if(l.ContainsY(this.lastMousePosition.Y))
               r = l.FirstRegion;
         }
         if(r != this.currentRegion)
         {
            this.currentRegion = r;
            this.InvalidateVisual();
         }
      }
   }

   protected override void OnMouseDown(MouseButtonEventArgs e)
   {
      base.OnMouseDown(e);
      if(e.GetPointerUpdateKind() == Avalonia.Input.PointerUpdateKind.LeftButtonPressed)
      {
         // Clicks act only while a region is hovered. The bar repaints at once, before any later
         // layout pass refreshes the rows.
         if(this.currentRegion != null)
         {
            this.currentRegion.SetCollapsed(!this.currentRegion.IsCollapsed, new NullCollapseCallback());
            this.InvalidateVisual();
         }
      }

   }

   protected override void OnMouseLeave(MouseEventArgs e)
   {
      base.OnMouseLeave(e);
      this.lastMousePosition = default(Point);
      if(this.currentRegion != null)
      {
         this.currentRegion = null;
         this.InvalidateVisual();
      }
   }

   /// <summary>
   /// Holds one rendered line's bounds and the regions that start or end on it. The lists stay null
   /// when empty, which HasRegions and SameLayout rely on.
   /// </summary>
   struct OutlineRow
   {
      public Rect Bounds;
      public List<FoldingRegion> startRegions, endRegions;
      public FoldingRegion FirstRegion => startRegions?.FirstOrDefault();
      public bool HasRegions => startRegions != null || endRegions != null;
      public override string ToString()
      {
         var result = new StringBuilder();
         result.Append($"[y={Bounds.Top:f0}; ");
         if(!startRegions.IsNullOrEmpty())
            result.Append($"{startRegions.Count} regions start here; ");
         if(!endRegions.IsNullOrEmpty())
            result.Append($"{endRegions.Count} regions end here;");

         return result.ToString();
      }
      public OutlineRow(RenderedLine line)
      {
         Bounds = line.InlineRectangleRelativeToTextArea;
         startRegions = endRegions = null;
         var textLine = line.Line;
         // Only markers that are both a FoldingRegion and a SourceSpan count. A single-line region
         // is recorded only as a start, because the start test runs first.
         foreach(var segment in (textLine?.GetSegments()).EnsureNotNull())
            if(segment.GetMarker() is FoldingRegion region && region is SourceSpan span)
            {
               // A region is marked on its first and on its last line.
               if(span.StartCoordinates.Line == textLine.Index)
                  (startRegions ?? (startRegions = new List<FoldingRegion>())).Add(region);
               else if(span.EndCoordinates.Line == textLine.Index)
                  (endRegions ?? (endRegions = new List<FoldingRegion>())).Add(region);
            }
      }

      public static bool SameLayout(OutlineRow first, OutlineRow second)
      {
         if(first.Bounds != second.Bounds) return false;
         return (first.startRegions != null) == (second.startRegions != null) && (first.endRegions != null) == (second.endRegions != null);
      }

      /// <summary>
      /// Top is inclusive and bottom is exclusive, so a point on a shared boundary falls in the
      /// lower row.
      /// </summary>
      public bool ContainsY(double y) => y >= Bounds.Top && y < Bounds.Bottom;
   }
}
