/*
 * Draws a small glyph, chosen by the Glyph property, with the foreground brush over an optional
 * background fill. On each render it fills the background, takes a square side from the bounds
 * capped by BaseSize, and builds that glyph's geometry at the top-left corner. It then strokes or
 * fills the geometry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class ComputedGlyphPresenter : PortableSimpleControl
    {
        public ComputedGlyphType Glyph { get => PropertyAccessor.GetPropertyValue<ComputedGlyphType>(GlyphProperty, this); set => PropertyAccessor.SetPropertyValue<ComputedGlyphType>(GlyphProperty, this, value); }
        /// <summary>
        /// Defaults to HollowLeftArrow, so a new presenter draws the stroked left pointer until
        /// another glyph is set.
        /// </summary>
        public static readonly Avalonia.StyledProperty<ComputedGlyphType> GlyphProperty = PropertyRegistrar<ComputedGlyphType>.Register<ComputedGlyphPresenter>(nameof(Glyph), ComputedGlyphType.HollowLeftArrow, HighlightFlags.Border);
        public Avalonia.Media.IBrush Background { get => PropertyAccessor.GetPropertyValue<IBrush>(BackgroundProperty, this); set => PropertyAccessor.SetPropertyValue<IBrush>(BackgroundProperty, this, value); }
        /// <summary>
        /// Defaults to null, which makes OnRender skip the background rectangle.
        /// </summary>
        public static readonly Avalonia.StyledProperty<Avalonia.Media.IBrush> BackgroundProperty = PropertyRegistrar<IBrush>.Register<ComputedGlyphPresenter>(nameof(Background), null, HighlightFlags.None);
        /// <summary>
        /// Upper limit for the side of the glyph's square; the glyph only gets smaller when the
        /// bounds are smaller.
        /// </summary>
        public int BaseSize { get; set; } = 16;

        protected override Avalonia.Size MeasureOverride(Avalonia.Size constraint)
        {
            return base.MeasureOverride(constraint);
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            // Without a foreground brush nothing is drawn, not even the background, because this
            // return comes before the fill.
            var brush = GetValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
            if (brush is null)
                return;

            var bg = Background;
            if (bg != null)
                context.DrawRectangle(bg, null, new Rect(0, 0, KeyEventHooks.GetWidth(this), KeyEventHooks.GetHeight(this)));

            // Bounds 40 by 20 with BaseSize 16 give 16, and bounds 10 by 30 give 10; larger bounds
            // leave the glyph at the top-left rather than centred.
            var unit = Math.Min(Math.Min(Bounds.Width, Bounds.Height), BaseSize);
            PathGeometry geometry = null;

            // Only HollowLeftArrow sets this, so it is the one glyph outlined with a pen.
            bool isHollow = false;
            switch (Glyph)
            {
                case ComputedGlyphType.HollowLeftArrow:
                    isHollow = true;
                    geometry = ShapeGeometries.CreateLeftPointerGeometry(0, 0, unit);
                    break;
                case ComputedGlyphType.DownTriangle:
                    geometry = ShapeGeometries.CreateArrowGeometry(PortableDirection.Bottom, 0, 0, unit, unit);
                    break;
                case ComputedGlyphType.RightTriangle:
                    geometry = ShapeGeometries.CreateArrowGeometry(PortableDirection.Right, 0, 0, unit, unit);
                    break;
                case ComputedGlyphType.Plus:
                    geometry = ShapeGeometries.CreateCrossGeometry(0, 0, unit, unit, 0.25);
                    break;
                case ComputedGlyphType.Close:
                    geometry = ShapeGeometries.CreateChamferedCrossGeometry(0, 0, unit, unit, 0.25);
                    break;
                case ComputedGlyphType.Hamburger:
                    // Three bars a fifth of the glyph high, at its top, middle and bottom.
                    geometry = new PathGeometry();
                    for (int i = 0; i < 3; i++)
                    {
                        // With unit 16 the bars span 0 to 3.2, 6.4 to 9.6 and 12.8 to 16, so the
                        // last bar ends on the bottom edge.
                        double top = unit * 2 * i / 5, bottom = top + unit / 5;
                        geometry.Figures.Add(GeometryHelper.CreatePathFigure(true, new Point(0, top), new Point(unit, top), new Point(unit, bottom), new Point(0, bottom)));
                    }
                    break;
            }

            // A Glyph value the switch does not match leaves geometry null, so only the background
            // is drawn.
            if (geometry is null)
                return;

            if (isHollow)
                context.DrawGeometry(null, new Pen(brush), geometry);
            else
                context.DrawGeometry(brush, null, geometry);
        }
    }
}
