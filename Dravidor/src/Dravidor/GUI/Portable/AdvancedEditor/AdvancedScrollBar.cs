/*
 * Scroll bar control that draws itself in OnRender: optional arrow buttons at each end, a thumb,
 * and, when vertical, marker strips from up to three IScrollMarkerSource objects. ArrangeOverride
 * turns Value, MaxValue and ViewportSize into cached thumb pixel positions. The mouse handlers
 * hit-test against those pixels and map pointer positions back to values with
 * PixelDistanceToTargetDistance. Arrow and track clicks set a step in AutoScrollDelta, apply it
 * once and let a disabled-by-default timer repeat it until mouse up or leave; thumb drags capture
 * the mouse instead. Every value change goes through UpdateValue, which clamps to 0..MaxValue and
 * raises AdvancedScrollBarScrolled, while FilterScrollBarAction lets handlers take over button,
 * page and wheel actions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using System;

using Avalonia.Media.TextFormatting;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    //This control implements a full-featured scroll bar.
    public class AdvancedScrollBar : Abstractions.PortableSimpleControl, IEditorAdornment
    {
        /// <summary>
        /// Part of the bar under the pointer: Button1 is the top or left arrow, Button2 the bottom
        /// or right arrow.
        /// </summary>
        private enum HighlightedElementType
        {
            None,
            Button1,
            Thumb,
            Button2,
        }

        /// <summary>
        /// Lets subscribers rewrite the wheel step, already divided by 120, before it is subtracted
        /// from Value.
        /// </summary>
        public delegate void ScrollDeltaFilter(ref double delta);

        /// <summary>
        /// Changes are mirrored into _Orientation by OnPropertyChanged, and the rest of the class
        /// reads that copy.
        /// </summary>
        public static readonly StyledProperty<Orientation> OrientationProperty =
            PropertyRegistrar<Orientation>.Register<AdvancedScrollBar>(nameof(Orientation),
    Orientation.Horizontal,
   HighlightFlags.None);

        /// <summary>
        /// Visible span in value units; it sets the thumb's share of the track and the page step,
        /// which is half of it.
        /// </summary>
        public static readonly StyledProperty<double> ViewportSizeProperty =
PropertyRegistrar<double>.Register<AdvancedScrollBar>(nameof(ViewportSize),
0,
HighlightFlags.None);

        /// <summary>
        /// Upper clamp for Value in UpdateValue; when zero, ArrangeOverride gives the thumb no
        /// size.
        /// </summary>
        public static readonly StyledProperty<double> MaxValueProperty =
PropertyRegistrar<double>.Register<AdvancedScrollBar>(nameof(MaxValue),
0,
HighlightFlags.None);
        public static readonly StyledProperty<double> ClickAmountProperty =
PropertyRegistrar<double>.Register<AdvancedScrollBar>(nameof(ClickAmount),
0,
HighlightFlags.None);
        public static readonly StyledProperty<double> ValueProperty =
PropertyRegistrar<double>.Register<AdvancedScrollBar>(nameof(Value),
0,
HighlightFlags.None);

        /// <summary>
        /// Step per arrow click and per timer tick while an arrow is held; defaults to 1.
        /// </summary>
        public static readonly StyledProperty<double> ButtonClickDeltaProperty =
PropertyRegistrar<double>.Register<AdvancedScrollBar>(nameof(ButtonClickDelta),
1,
HighlightFlags.None);


        public Orientation Orientation
        {
            get => GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }
        public double ViewportSize
        {
            get => GetValue(ViewportSizeProperty);
            set => SetValue(ViewportSizeProperty, value);
        }
        public double MaxValue
        {
            get => GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }
        public double ClickAmount
        {
            get => GetValue(ClickAmountProperty);
            set => SetValue(ClickAmountProperty, value);
        }
        public double Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        public double ButtonClickDelta
        {
            get => GetValue(ButtonClickDeltaProperty);
            set => SetValue(ButtonClickDeltaProperty, value);
        }

        private Orientation _Orientation;

        Control IEditorAdornment.Control => this;

        public int Order => 0;

        /// <summary>
        /// A vertical bar docks on the right edge and a horizontal bar on the bottom edge.
        /// </summary>
        public PortableDirection Edge => _Orientation == Orientation.Vertical ? PortableDirection.Right : PortableDirection.Bottom;

        /// <summary>
        /// True only when MaxValue and Value are both zero; it turns off hit-testing and mouse-down
        /// handling.
        /// </summary>
        private bool _ViewportFitsAll;

        ScrollBarTheme _PortableTheme = new ScrollBarTheme();

        public event ScrollDeltaFilter FilterScrollDelta;
        /// <summary>
        /// Step added on each timer tick; its sign gives the direction and zero means no repeat.
        /// </summary>
        double AutoScrollDelta;
        private DispatcherTimer _ScrollTimer;
        System.IDisposable _ThemeHandle;

        public AdvancedScrollBar()
        {
            // The repeat timer starts disabled and is switched on only by a mouse-down that sets a
            // nonzero step. The theme callback invalidates measure, arrange and visual, since
            // ShowButtons changes where the track and thumb lie.
            _ScrollTimer = CreateDisabledTimer(200, AutoScrollTimer_Tick);
            _ThemeHandle = KeyEventHooks.Subscribe<ScrollBarTheme>(this, theme =>
            {
                _PortableTheme = theme;
                InvalidateMeasure();
                InvalidateArrange();
                InvalidateVisual();
            });
        }
        /// <summary>
        /// When a page click set _AutoScrollLimit, the step is cut off at that value. With Value
        /// 100, step -25 and limit 30, the ticks give 75, 50, then 30; after that 5 is clamped to
        /// 30, which equals Value, so UpdateValue returns early.
        /// </summary>
        private void AutoScrollTimer_Tick(object sender, EventArgs e)
        {
            double newValue = Value + AutoScrollDelta;
            if (!double.IsNaN(_AutoScrollLimit))
            {
                if (AutoScrollDelta > 0 && newValue > _AutoScrollLimit)
                    newValue = _AutoScrollLimit;
                else if (AutoScrollDelta < 0 && newValue < _AutoScrollLimit)
                    newValue = _AutoScrollLimit;
            }
            UpdateValue(newValue);
        }
        /// <summary>
        /// The thumb geometry is computed in ArrangeOverride, so any change to value, range or
        /// viewport must re-arrange as well as repaint.
        /// </summary>
        protected override void OnPropertyChanged(PortablePropertyChangedArgs e)
        {
            if (e.IsPropertyMatch(OrientationProperty))
                _Orientation = (Orientation)e.NewValue;
            else if (e.IsPropertyMatch(ValueProperty) || e.IsPropertyMatch(MaxValueProperty) || e.IsPropertyMatch(ViewportSizeProperty))
            {
                _ViewportFitsAll = MaxValue == 0 && Value == 0;
                InvalidateArrange();
                InvalidateVisual();
            }

            base.OnPropertyChanged(e);
        }


        private HighlightedElementType _HighlightedElement;

        /// <summary>
        /// Repaints only when the hovered part actually changes.
        /// </summary>
        private void UpdateHighlightedElement(double distance)
        {
            var newHighlight = GetHighlightedElement(distance, out _);
            if (newHighlight != _HighlightedElement)
            {
                _HighlightedElement = newHighlight;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Buttons are tested first and take a thickness-sized square at each end when shown; then
        /// the half-open thumb range is tested. A NaN distance, used while the pointer is outside,
        /// yields None. thumbDistance is the pointer's pixel offset into the thumb, otherwise NaN.
        /// </summary>
        private HighlightedElementType GetHighlightedElement(double distance, out double thumbDistance)
        {
            thumbDistance = double.NaN;
            if (double.IsNaN(distance) || _ViewportFitsAll)
                return HighlightedElementType.None;

            if (_PortableTheme.ShowButtons)
            {
                if (distance < EffectiveThickness)
                    return HighlightedElementType.Button1;

                if (distance > VisualLength - EffectiveThickness)
                    return HighlightedElementType.Button2;
            }

            if (distance >= _ThumbStart && distance < _ThumbStart + _ThumbSize)
            {
                thumbDistance = distance - _ThumbStart;
                return HighlightedElementType.Thumb;
            }
            
            return HighlightedElementType.None;
        }
        /// <summary>
        /// Cross-axis size taken from Width or Height, truncated to int; the arrow buttons are
        /// squares of this side.
        /// </summary>
        private int EffectiveThickness => (int)(IsVertical ? Width : Height);
        private bool IsVertical => _Orientation == Orientation.Vertical;
        /// <summary>
        /// Along-axis length from Bounds, truncated to int.
        /// </summary>
        private int VisualLength => (int)(IsVertical ? Bounds.Height : Bounds.Width);

        protected override Size MeasureOverride(Size availableSize) => base.MeasureOverride(availableSize);

        /// <summary>
        /// The thumb's pixels depend on the bar length, so a resize must re-run ArrangeOverride.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo e)
        {
            base.OnRenderSizeChanged(e);
            InvalidateArrange();
            InvalidateVisual();
        }

        /// <summary>
        /// Pointer position along the axis, or NaN while outside; ArrangeOverride reuses it to
        /// refresh the highlight after the thumb moves.
        /// </summary>
        double _LastKnownDistance = double.NaN;
        /// <summary>
        /// NaN unless a thumb drag is active; otherwise the value difference between the thumb
        /// centre and the pointer at press time.
        /// </summary>
        double _MouseDownThumbOffset = double.NaN;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var pt = e.GetPosition(this);

            _LastKnownDistance = IsVertical ? pt.Y : pt.X;

            UpdateHighlightedElement(_LastKnownDistance);
            if (!double.IsNaN(_MouseDownThumbOffset))
            {
                // While dragging, adding the stored offset keeps the thumb in the same relation to
                // the grab point, so it does not jump to centre on the pointer.
                var newValue = PixelDistanceToTargetDistance(IsVertical ? pt.Y : pt.X);

                UpdateValue(newValue + _MouseDownThumbOffset);
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Thumb position and length in pixels along the axis, including the button offset; both
        /// are zero when MaxValue is zero.
        /// </summary>
        int _ThumbStart, _ThumbSize;

        /// <summary>
        /// Leaving the control cancels the highlight, any drag and any auto-repeat.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_HighlightedElement != HighlightedElementType.None)
            {
                _HighlightedElement = HighlightedElementType.None;
                InvalidateVisual();
            }
            
            _MouseDownThumbOffset = double.NaN;
            _LastKnownDistance = double.NaN;
            AutoScrollDelta = 0;
            _ScrollTimer.IsEnabled = false;
        }

        /// <summary>
        /// Set from outside; when true, a track click jumps straight to the clicked value instead
        /// of paging.
        /// </summary>
        public bool IsShiftDown
        {
            get; set;
        }

        public event EventHandler<ScrollBarActionEventArgs> FilterScrollBarAction;
        /// <summary>
        /// Returns false when nobody subscribes; otherwise returns whether a handler set IsHandled,
        /// in which case the default action is skipped.
        /// </summary>
        bool RaiseFilterScrollBarAction(ScrollBarAction action, double delta = 0)
        {
            if (FilterScrollBarAction == null)
                return false;
            var args = new ScrollBarActionEventArgs(action, delta);
            FilterScrollBarAction(this, args);
            return args.IsHandled;
        }

        /// <summary>
        /// Value at which page auto-repeat stops; NaN for arrow repeat, which runs until
        /// UpdateValue clamps at 0 or MaxValue.
        /// </summary>
        double _AutoScrollLimit = double.NaN;
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Uses the highlight set by the last mouse move rather than hit-testing again. Only a
            // left press acts, and nothing happens while the whole range fits.
            if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonPressed)
            {
                if (!_ViewportFitsAll)
                {
                    var pt = e.GetPosition(this);
                    double distance = IsVertical ? pt.Y : pt.X;

                    double value = PixelDistanceToTargetDistance(distance);


                    _AutoScrollLimit = double.NaN;

                    // Button1 raises PaneScrollRight and, if no handler takes it, steps backward
                    // by ButtonClickDelta; Button2 raises PaneScrollLeft and steps forward.
                    if (_HighlightedElement == HighlightedElementType.Button1)
                    {
                        if (!RaiseFilterScrollBarAction(ScrollBarAction.PaneScrollRight))
                            AutoScrollDelta = -ButtonClickDelta;
                    }
                    else if (_HighlightedElement == HighlightedElementType.Button2)
                    {
                        if (!RaiseFilterScrollBarAction(ScrollBarAction.PaneScrollLeft))
                            AutoScrollDelta = ButtonClickDelta;
                    }
                    else if (_HighlightedElement == HighlightedElementType.Thumb)
                    {
                        // Capturing the mouse keeps the drag going when the pointer leaves the
                        // bar.
                        _MouseDownThumbOffset = PixelDistanceToTargetDistance(_ThumbStart + _ThumbSize / 2) - value;
                        e.CaptureMouse(this);
                    }
                    else if (_HighlightedElement == HighlightedElementType.None && !double.IsNaN(value))
                    {
                        if (IsShiftDown)
                            UpdateValue(value);
                        else if (distance < _ThumbStart)
                        {
                            // A click before the thumb pages backward by half the viewport until
                            // the clicked value is reached; a click after the thumb pages forward
                            // the same way.
                            if (!RaiseFilterScrollBarAction(ScrollBarAction.PanePageRight))
                            {
                                AutoScrollDelta = -ViewportSize / 2;
                                _AutoScrollLimit = value;
                            }
                        }
                        else if (distance > _ThumbStart + _ThumbSize)
                        {
                            if (!RaiseFilterScrollBarAction(ScrollBarAction.PanePageLeft))
                            {
                                AutoScrollDelta = ViewportSize / 2;
                                _AutoScrollLimit = value;
                            }
                        }
                    }
                    // The first step is applied at once, so a quick click moves the bar even if
                    // released before the first tick.
                    _ScrollTimer.IsEnabled = AutoScrollDelta != 0;
                    if (AutoScrollDelta != 0)
                        UpdateValue(Value + AutoScrollDelta);
                }
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Maps a pixel to the value whose viewport is centred there. With buttons shown, thickness
        /// 16 and length 216, the track is 184 pixels. With MaxValue 150 and ViewportSize 50, pixel
        /// 108 gives (92 / 184) * 200 - 25 = 75. Returns NaN when the track length is not positive.
        /// </summary>
        private double PixelDistanceToTargetDistance(double distance)
        {
            var visualLength = VisualLength;
            double value = double.NaN;
            if (_PortableTheme.ShowButtons)
            {
                distance -= EffectiveThickness;
                visualLength -= 2 * EffectiveThickness;
            }

            if (visualLength > 0)
                value = ((distance / visualLength) * (MaxValue + ViewportSize)) - ViewportSize / 2;
            return value;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // A filter handler receives the raw delta; otherwise a delta of 120 becomes 1, and
            // after FilterScrollDelta the step is subtracted, so positive deltas lower Value.
            if (RaiseFilterScrollBarAction(ScrollBarAction.ScrollWheelSigned, e.Delta))
                return;
            double delta = e.Delta / 120.0;
            
            FilterScrollDelta?.Invoke(ref delta);
            UpdateValue(Value - delta);
        }

        public event EventHandler<ScrollBarScrolledEventArgs> AdvancedScrollBarScrolled;

        /// <summary>
        /// The early return compares the unclamped value with Value; the result is then clamped to
        /// 0..MaxValue, and that clamped value is what the event carries.
        /// </summary>
        private void UpdateValue(double newValue, bool raiseEvent = true)
        {
            if (newValue == Value)
                return;

            if (newValue < 0)
                newValue = 0;
            if (newValue >= MaxValue)
                newValue = MaxValue;

            Value = newValue;
            if (raiseEvent)
                AdvancedScrollBarScrolled?.Invoke(this, new ScrollBarScrolledEventArgs(newValue));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // Capture is released only if a thumb drag took it; both drag and auto-repeat end on
            // left release.
            if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonReleased)
            {
                if (!double.IsNaN(_MouseDownThumbOffset))
                    e.CaptureMouse(this, false);

                _MouseDownThumbOffset = double.NaN;

                _ScrollTimer.IsEnabled = false;
                AutoScrollDelta = 0;
            }
        }

        /// <summary>
        /// If the bar is no longer than its thickness, the previous thumb values are kept. The
        /// thumb size is viewport / (MaxValue + viewport) of the track. With a 184-pixel track,
        /// MaxValue 150 and viewport 50, it is 46 pixels, and Value 75 puts it at 69 + 16 = 85.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            int start = 0, length = VisualLength, thickness = EffectiveThickness;
            if (length <= 0 || length <= EffectiveThickness)
                return base.ArrangeOverride(finalSize);
            if (_PortableTheme.ShowButtons)
            {
                start += EffectiveThickness;
                length -= 2 * EffectiveThickness;
            }

            double value = this.Value;
            double maxValue = this.MaxValue;
            double viewport = this.ViewportSize;

            if (maxValue == 0)
            {
                _ThumbSize = _ThumbStart = 0;
            }
            else
            {
                // Value is clamped here only for layout; the property itself is left untouched.
                if (value > MaxValue)
                    value = MaxValue;

                double pageSize = maxValue + viewport;
                int thumbSize = (int)((viewport / pageSize) * length);

                // The thumb is never shorter than half the thickness. Enlarging pageSize to match
                // keeps MaxValue at the track end. With thickness 16, MaxValue 10000, viewport 10
                // and track 184, the thumb grows from 0 to 8 and pageSize becomes about 10435.
                // Value 10000 then starts at 176 + 16 = 192, ending exactly at 200.
                if (thumbSize < thickness / 2)
                {
                    thumbSize = thickness / 2;
                    var delta = thumbSize * pageSize / length;
                    pageSize = maxValue + delta;
                }

                int thumbStart = (int)((value / pageSize) * length);

                thumbStart += start;

                _ThumbSize = thumbSize;
                _ThumbStart = thumbStart;
            }
            // The thumb may have moved under a still pointer, so the highlight is recomputed from
            // the last known position.
            UpdateHighlightedElement(_LastKnownDistance);
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Maps diff line types to overlay brushes from the palette. Conflict gets a two-colour
        /// split fill; Added, Edited and Deleted are drawn as outlines; every other type is a solid
        /// fill. CombineValues merges types with CombineDiffOverlayTypes.
        /// </summary>
        public class DiffOverlayAttributeManager : IAttributeResolver<DiffLineOverlayType>
        {
            private readonly IBrushProvider<DiffLineOverlayType> _ElementColors;

            public DiffOverlayAttributeManager(ColorManager colorTheme)
            {
                _ElementColors = colorTheme.GetPalette<DiffLineOverlayType>();
            }

            public DiffLineOverlayType CombineValues(DiffLineOverlayType a, DiffLineOverlayType b) => CombineDiffOverlayTypes(a, b);

            public OverlayAttributes GetAttributesForType(DiffLineOverlayType type)
            {
                if (type == DiffLineOverlayType.Conflict)
                {
                    return new OverlayAttributes(_ElementColors.GetBrush(DiffLineOverlayType.ConflictBlock1), false) { SecondaryFill = _ElementColors.GetBrush(DiffLineOverlayType.ConflictBlock2) };
                }
                return new OverlayAttributes(_ElementColors.GetBrush(type), type == DiffLineOverlayType.Added || type == DiffLineOverlayType.Edited|| type == DiffLineOverlayType.Deleted);
            }
        }

        public IScrollMarkerSource LeftOverlay
        {
            get => _LeftOverlay;
            set
            {
                _LeftOverlay = value;
                InvalidateVisual();
            }
        }
        public IScrollMarkerSource RightOverlay
        {
            get => _RightOverlay;
            set
            {
                _RightOverlay = value;
                InvalidateVisual();
            }
        }
        public IScrollMarkerSource MidOverlay
        {
            get => _MidOverlay;
            set
            {
                _MidOverlay = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Generations hold each source's Generation at the last vertical render, or -1 when there
        /// is no source.
        /// </summary>
        IScrollMarkerSource _LeftOverlay, _RightOverlay, _MidOverlay;
        int _LeftOverlayGeneration, _RightOverlayGeneration, _MidOverlayGeneration;

        /// <summary>
        /// Repaints when a source's Generation differs from the stored one; null sources never
        /// trigger a repaint.
        /// </summary>
        internal void InvalidateIfOverlaysChanged()
        {
            if (_LeftOverlay?.Generation is int leftGen && leftGen != _LeftOverlayGeneration)
                InvalidateVisual();
            if (_RightOverlay?.Generation is int rightGen && rightGen != _RightOverlayGeneration)
                InvalidateVisual();
            if (_MidOverlay?.Generation is int midGen && midGen != _MidOverlayGeneration)
                InvalidateVisual();
        }

        /// <summary>
        /// Any exception while drawing is caught and ignored, leaving whatever was already drawn.
        /// The arrows sit in squares shrunk by a third of the thickness on each side. The thumb is
        /// inset 3 pixels across the axis and, with ThumbRounding, rounded by half the thickness.
        /// </summary>
        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            var bounds = this.Bounds;
            try
            {
                context.DrawRectangle(_PortableTheme.Background, null,
                    new Rect(0, 0, bounds.Width, bounds.Height));

                int thick = EffectiveThickness, offset = 0, totalLength = VisualLength;
                if(_PortableTheme.ShowButtons)
                {
                    var rc = new Rect(0, 0, thick, thick);
                    rc = AvaloniaExtensions.InflateBy(rc, -thick / 3, -thick / 3);
                    var geom = ShapeGeometries.CreateArrowGeometry(IsVertical ? PortableDirection.Top : PortableDirection.Left, rc.Top, rc.Left, rc.Right, rc.Bottom);
                    context.DrawGeometry(_HighlightedElement == HighlightedElementType.Button1 ?
                        _PortableTheme.ButtonHoverColor : _PortableTheme.ButtonColor, null, geom);

                    
                    // Shifts the first arrow's square by the length minus thickness to reach the
                    // far end.
                    var bottomDelta = VisualLength - thick;
                    if(IsVertical)
                        rc = AvaloniaExtensions.OffsetBy(rc, new Vector(0, bottomDelta));
                    else
                        rc = AvaloniaExtensions.OffsetBy(rc, new Vector(bottomDelta, 0));

                    geom = ShapeGeometries.CreateArrowGeometry(IsVertical ? PortableDirection.Bottom : PortableDirection.Right, rc.Top, rc.Left, rc.Right, rc.Bottom);
                    context.DrawGeometry(_HighlightedElement == HighlightedElementType.Button2 ? 
                        _PortableTheme.ButtonHoverColor : _PortableTheme.ButtonColor, null, geom);

                    totalLength -= 2 * thick;
                    offset += thick;
                }

                if (_ThumbSize != 0)
                {
                    const int Delta = 3;
                    var brush = _HighlightedElement == HighlightedElementType.Thumb ? _PortableTheme.ThumbHoverColor : _PortableTheme.ThumbColor;

                    int rounding = _PortableTheme.ThumbRounding ?  thick / 2 : 0;
                    if (IsVertical)
                        AvaloniaExtensions.DrawRoundedRect(context, brush, null,
                            new Rect(Delta, _ThumbStart, thick - 2 * Delta, _ThumbSize), rounding);
                    else
                        AvaloniaExtensions.DrawRoundedRect(context, brush, null,
                            new Rect(_ThumbStart, Delta, _ThumbSize, thick - 2 * Delta), rounding);
                }

                // Overlays are drawn only on a vertical bar. Each strip is a quarter of the
                // thickness wide, placed at the left edge, the right edge or the centre. Sources
                // receive the track length and the truncated total range, and block offsets are
                // shifted past the top button.
                if (Orientation == Orientation.Vertical)
                {
                    int overlayThickness = thick /4, overlayOffset=thick / 2;
                    foreach (var block in _LeftOverlay?.GetActualOverlayBlocks(totalLength, (int)(MaxValue + ViewportSize), _PortableTheme) ?? Array.Empty<OverlayBlock>())
                    {
                        if (block.Length > 0 && block.Attributes.Fill != null)
                            DrawOverlayBlock(context, new Rect(0, offset + block.Offset, overlayThickness, block.Length), block.Attributes);
                    }
                    foreach (var block in _RightOverlay?.GetActualOverlayBlocks(totalLength, (int)(MaxValue + ViewportSize), _PortableTheme) ?? Array.Empty<OverlayBlock>())
                    {
                        if (block.Length > 0 && block.Attributes.Fill != null)
                            DrawOverlayBlock(context, new Rect(thick - overlayThickness, offset + block.Offset, overlayThickness, block.Length), block.Attributes);
                    }
                    foreach (var block in _MidOverlay?.GetActualOverlayBlocks(totalLength, (int)(MaxValue + ViewportSize), _PortableTheme) ?? Array.Empty<OverlayBlock>())
                    {
                        if (block.Length > 0 && block.Attributes.Fill != null)
                            DrawOverlayBlock(context, new Rect(overlayOffset - overlayThickness/2, offset + block.Offset, overlayThickness, block.Length), block.Attributes);
                    }

                    // Recorded here so that InvalidateIfOverlaysChanged can tell whether a source
                    // changed since this frame.
                    _LeftOverlayGeneration = _LeftOverlay?.Generation ?? -1;
                    _RightOverlayGeneration = _RightOverlay?.Generation ?? -1;
                    _MidOverlayGeneration = _MidOverlay?.Generation ?? -1;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A bordered block is drawn as a 1-pixel outline in Fill, inset by half a pixel so the
        /// stroke stays inside rc. A block with SecondaryFill is split into left and right halves;
        /// any other block is filled solid.
        /// </summary>
        public static void DrawOverlayBlock(DrawingContext context, Rect rc, OverlayAttributes attr)
        {
            if (attr.IsBordered)
            {
                rc = rc.Inflate(-0.5);
                context.DrawRectangle(null, new Pen(attr.Fill, 1), rc);
                return;
            }
            if (attr.SecondaryFill != null)
            {
                context.DrawRectangle(attr.Fill, null, new Rect(rc.Left, rc.Top, rc.Width / 2, rc.Height));
                context.DrawRectangle(attr.SecondaryFill, null, new Rect(rc.Left + rc.Width / 2, rc.Top, rc.Width / 2, rc.Height));
            }
            else
                context.DrawRectangle(attr.Fill, null, rc);
        }

        /// <summary>
        /// None acts as identity and equal types are kept, while two different non-None types merge
        /// to Conflict; for example, Added with Deleted gives Conflict.
        /// </summary>
        public static DiffLineOverlayType CombineDiffOverlayTypes(DiffLineOverlayType type1, DiffLineOverlayType type2)
        {
            if (type1 == DiffLineOverlayType.None)
                return type2;
            else if (type2 == DiffLineOverlayType.None)
                return type1;
            else if (type1 == type2)
                return type1;
            else
                return DiffLineOverlayType.Conflict;
        }
    }
}

public class ScrollBarScrolledEventArgs : EventArgs
{
    /// <summary>
    /// The value after clamping in UpdateValue.
    /// </summary>
    public readonly double NewValue;
    public ScrollBarScrolledEventArgs(double newValue)
    {
        NewValue = newValue;
    }
}

public struct OverlayAttributes
{
    public readonly IBrush Fill;
    /// <summary>
    /// The only mutable field; it is set through an object initializer for split fills.
    /// </summary>
    public IBrush SecondaryFill;

    public readonly bool IsBordered;

    public OverlayAttributes(IBrush fill, bool isBordered = false)
    {
        this.Fill = fill;
        SecondaryFill = null;
        this.IsBordered = isBordered;
    }

    public override string ToString() => Fill.ToString();
}
