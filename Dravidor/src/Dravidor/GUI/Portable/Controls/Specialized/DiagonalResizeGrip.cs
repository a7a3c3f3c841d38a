/*
 * Draws a square grip of diagonal lines and, while the pointer is held on it, resizes a target by
 * how far the pointer has moved. A press asks ProvideWindowResizer handlers for an
 * IScrollDeltaApplier. If none supplies one, it falls back to a PopupResizer for the nearest
 * logical Popup ancestor, and with neither the press is ignored. The press stores the chosen
 * resizer and the press point in screen pixels. Each move passes the total offset from that point
 * to ApplyDelta, and release disposes the resizer and clears it, so these fields are set only
 * between press and release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using System;
using System.Linq;
using Dravidor.GUI.Portable.Abstractions;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
    /// <summary>
    /// Implements a grip control that allows resizing of the parent window by dragging
    /// a diagonal resize handle. The appearance of the control can be customized through
    /// its properties.
    /// </summary>
    public class DiagonalResizeGrip : PortableSimpleControl
    {
        /// <summary>
        /// Size of the grip.
        /// </summary>
        public int Size
        {
            get { return _Size; }
            set
            {
                _Size = value;
                InvalidateVisual();
            }
        }
        int _Size;

        /// <summary>
        /// Line length to draw (longer line - less lines, but less detailed grip).
        /// </summary>
        public int LineStep
        {
            get { return _LineStep; }
            set
            {
                _LineStep = value;
                InvalidateVisual();
            }
        }
        int _LineStep;

        /// <summary>
        /// Occurs when a resizer needs to be found. Subscribe to this event and set
        /// <see cref="BlockEventArgs.Payload"/> to the correct window resizer to provide.
        /// If no event handler provides a resizer, automatic resizing of the containing popup is provided.
        /// </summary>
        public event EventHandler<BlockEventArgs> ProvideWindowResizer;

        /// <summary>
        /// Creates a new instance of the <see cref="DiagonalResizeGrip"/> class.
        /// </summary>
        public DiagonalResizeGrip()
        {
            _Size = 16;
            _LineStep = 4;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Bottom;
            Cursor = EditorCursors.BottomRightCorner;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Ignores availableSize, so the desired size is always a Size by Size square.
            return new Size(Size, Size);
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            double width = KeyEventHooks.GetWidth(this);
            double height = KeyEventHooks.GetHeight(this);
            // Filling the whole area with a transparent brush lets the gaps between lines respond
            // to the pointer too.
            context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            IBrush brush = GetValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
            if (brush == null) brush = Brushes.Gray;
            Pen pen = new Pen(brush, 1);
            double limit = Math.Min(width, height);
            double y1 = width;
            double y2 = 0.0;
            double startX = 0.0;
            double endY = height;
            // Each pass draws from (width, y2) on the right edge to (startX, height) on the bottom
            // edge, and both ends move LineStep further from the top-left corner. At 16 by 16 with
            // step 4, y2 takes 0, 4, 8, 12 and 16, giving five lines: the first is the full
            // diagonal and the last is a single point at the bottom-right corner.
            while (y2 <= limit)
            {
                context.DrawLine(pen, new Point(y1, y2), new Point(startX, endY));
                y2 += LineStep;
                startX += LineStep;
            }

        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a pointer update kind equal to the enum's default value starts a resize, and
            // any other kind passes through unhandled.
            if (e.GetPointerUpdateKind() != default)
                return;

            BlockEventArgs args = new BlockEventArgs();
            ProvideWindowResizer?.Invoke(this, args);

            // Handlers take precedence, and the popup fallback applies only when no handler set a
            // payload.
            if (args.Payload == null)
            {
                var popup = UiHelpers.FindLogicalAncestor<Popup>(this);
                if (popup != null)
                    args.Payload = new PopupResizer(popup);
            }

            if (args.Payload == null)
                return;

            _ActiveResizer = args.Payload;
            // Stored in screen pixels so that later deltas do not shift as the grip moves with the
            // growing target.
            _CapturePoint = this.PointToScreen(e.GetPosition(this));
            e.CaptureMouse(this, true);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_ActiveResizer == null)
                return;
            Avalonia.Point relativePosition = e.GetPosition(this);
            // The delta is the total offset since the press, not since the last move, so resizers
            // add it to the size they recorded at the start.
            Avalonia.PixelPoint ptDelta = this.PointToScreen(relativePosition) - _CapturePoint;
            _ActiveResizer.ApplyDelta(new Vector(ptDelta.X, ptDelta.Y));
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (_ActiveResizer == null)
                return;
            e.CaptureMouse(this, false);
            _ActiveResizer.Dispose();
            _ActiveResizer = null;
            e.Handled = true;
        }

        IScrollDeltaApplier _ActiveResizer;
        Avalonia.PixelPoint _CapturePoint;

        class PopupResizer : IScrollDeltaApplier, IDisposable
        {
            public PopupResizer(Popup popup)
            {
                _Target = popup;
                // An unset (NaN) Width falls back to the child's laid-out width, or to 0 when
                // there is no child, and height is handled the same way.
                _InitialWidth = double.IsNaN(popup.Width) ? (popup.Child?.Bounds.Width ?? 0) : popup.Width;
                _InitialHeight = double.IsNaN(popup.Height) ? (popup.Child?.Bounds.Height ?? 0) : popup.Height;
            }

            public void ApplyDelta(Vector delta)
            {
                // With an initial width of 200, dragging 30 right gives 230, and dragging 250 left
                // gives 0 rather than a negative width.
                _Target.Width = Math.Max(0, _InitialWidth + delta.X);
                _Target.Height = Math.Max(0, _InitialHeight + delta.Y);
            }

            public void Dispose()
            {
            }

            private readonly Popup _Target;
            private readonly double _InitialWidth, _InitialHeight;
        }
    }
}
