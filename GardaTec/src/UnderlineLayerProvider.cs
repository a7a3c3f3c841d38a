/*
 * Supplies per-line underline overlays to the advanced editor before rendering. When the underline
 * provider has spans, each layout pass collects the line's segment markers that are underline
 * spans. For each span that starts on that line, it converts the start and end positions to pixel
 * offsets and adds a bar whose brush is chosen by the span's underline type. The bars go to a
 * BackgroundOverlay, and the previous presenter is reused when it accepts the new ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.IDE.Framework.Languages.EditorExtensions;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Annotations;
using DravidorDevTools.Editor.Coordinates;


public class UnderlineLayerProvider : ICustomElementSource
{
   readonly MruBrushDispenser<CommonUnderlineType> brushes;

   public UnderlineLayerProvider(UnderlineProvider provider, MruBrushDispenser<CommonUnderlineType> brushes)
   {
      this.provider = provider;
      this.brushes = brushes;
   }

   UnderlineProvider provider;

   public ILayoutPass BeginLayoutPass(ILayoutContext layout)
   {
      // Returning null skips the pass entirely when there are no underlines.
      if(provider.IsEmpty)
         return null;
      return new UnderlineLayoutPass(this, layout);
   }

   class UnderlineLayoutPass : ILayoutPass, IDisposable
   {
      private UnderlineLayerProvider parent;
      private ILayoutContext layout;
      public UnderlineLayoutPass(UnderlineLayerProvider parent, ILayoutContext layout)
      {
         this.parent = parent;
         this.layout = layout;
      }

      public LayoutPassKind Pass => LayoutPassKind.BeforeRendering;

      public ILayoutPresenter CreateLineRelatedElement(EditorLineContext line, ILayoutPresenter previous)
      {
         // Distinct stops a span that covers several segments from being drawn more than once.
         var regions = line.Line?.GetSegments()?.Select(s => s.GetMarker()).OfType<UnderlineProvider.UnderlineSpan>().Distinct();
         List<BackgroundOverlay.OverlayRange> underlineBars = null;
         foreach(var span in regions.EnsureNotNull())
         {
            var positions = span.ToPositions();
            // Spans are drawn only on their starting line, so the later lines of a multi-line span
            // get no bar.
            if(positions.Start.Line == line.Line.Index)
            {
               int startX = line.StructuredPositionToPixels(positions.Start.Position as StructuredPosition, positions.Start.Offset).RoundedOffset;
               int endX;
               if(positions.End.Line != line.Line.Index)
               {
                  // For a multi-line span, the end is taken as the end of the span's first source
                  // line, column int.MaxValue (the editor does not wrap lines).
                  endX = line.StructuredPositionToPixels(null, int.MaxValue).RoundedOffset;
               }
               else
                  endX = line.StructuredPositionToPixels(positions.End.Position as StructuredPosition, positions.End.Offset).RoundedOffset;
               // Ranges with a negative start or no positive width are dropped.
               if(startX >= 0 && endX > startX)
                  (underlineBars ?? (underlineBars = new List<BackgroundOverlay.OverlayRange>())).Add(new BackgroundOverlay.OverlayRange(startX, endX, parent.brushes.GetBrush(span.UnderlineType)));
            }
         }

         if(underlineBars == null)
            return null;
         // The previous overlay is kept when TryReuse accepts the new bars. Otherwise a new
         // overlay is placed at the bottom of the line's inline area.
         if((previous as BackgroundOverlay)?.TryReuse(underlineBars) == true)
            return previous;
         return new BackgroundOverlay(line.StaticOverlayLayer, (int)line.InlineAreaRelativeToLine.Bottom, underlineBars, 3, 3, 1);
      }

      public void Dispose()
      {
      }
   }
}
