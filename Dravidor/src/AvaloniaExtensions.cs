/*
 * Thin extension helpers over Avalonia for reading pointer button state and update kind, capturing
 * the pointer, drawing rounded rectangles and axis-aligned lines, moving and growing rectangles,
 * looking up resources, binding properties and converting between PackedColor and Avalonia Color.
 * Each helper forwards to one Avalonia call or does simple arithmetic, and none of them keeps
 * state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Abstractions;

public static class AvaloniaExtensions
{
    /// <summary>
    /// Passing null asks for the point relative to the top level; the update kind does not depend
    /// on which visual the point is relative to.
    /// </summary>
    public static PointerUpdateKind GetPointerUpdateKind(this PointerEventArgs e) => e.GetCurrentPoint(null).Properties.PointerUpdateKind;
    public static void SetPointerCapture(this PointerEventArgs e, Control control, bool capture)
    {
        //See https://github.com/AvaloniaUI/Avalonia/issues/5433
        if (capture)
            e.Pointer.Capture(control);
        else
            e.Pointer.Capture(null);
    }

    public static void DrawRoundedRect(this DrawingContext context, IBrush brush, Pen pen, Rect rect, double radius) => context.DrawRectangle(brush, pen, rect, radius, radius);
    public static Point? TranslatePointTo(this Visual visual, Point point, Visual relativeTo) => visual.TranslatePoint(point, relativeTo);
    public static Size GetSize(this Visual visual) => visual.Bounds.Size;
    public static bool IsVisibleInTree(this Visual visual) => visual.IsVisible && visual.IsAttachedToVisualTree();
    public static bool IsLeftButtonPressed(this PointerEventArgs e, Visual relativeTo) => e.GetCurrentPoint(relativeTo).Properties.IsLeftButtonPressed;
    public static bool IsMiddleButtonPressed(this PointerEventArgs e, Visual relativeTo) => e.GetCurrentPoint(relativeTo).Properties.IsMiddleButtonPressed;
    public static bool IsRightButtonPressed(this PointerEventArgs e, Visual relativeTo) => e.GetCurrentPoint(relativeTo).Properties.IsRightButtonPressed;

    public static bool IsPointerOverElement(this InputElement element) => element.IsPointerOver;

    public static Color ToMediaColor(this PackedColor color)
    {
        // The packed value is read from the high byte down as alpha, red, green, blue: 0x80FF0000
        // gives A=0x80, R=0xFF, G=0 and B=0.
        var v = color.ToUInt32();
        return Color.FromArgb((byte)((v >> 24) & 0xFF), (byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));
    }

    public static PackedColor ToPackedColor(this Color color) => new PackedColor(color.A, color.R, color.G, color.B);

    public static Rect OffsetBy(this Rect rect, Vector offset) => new Rect(rect.X + offset.X, rect.Y + offset.Y, rect.Width, rect.Height);
    public static Rect InflateBy(this Rect rect, double horizontal, double vertical) => rect.Inflate(new Thickness(horizontal, vertical));
    /// <summary>
    /// The found or not-found result of TryFindResource is thrown away, so the caller gets whatever
    /// the out value holds after a failed lookup.
    /// </summary>
    public static object FindResource(this IResourceHost host, object key) { host.TryFindResource(key, out var val); return val; }
    public static void BindProperty(this AvaloniaObject target, AvaloniaProperty property, Avalonia.Data.Binding binding) => target.Bind(property, binding);
    /// <summary>
    /// Rect's own instance Intersects is chosen over this extension during overload resolution, so
    /// the call does not recurse.
    /// </summary>
    public static bool Intersects(this Rect rect, Rect other) => rect.Intersects(other);

    /// <summary>A vertical line at <paramref name="at"/> from <paramref name="start"/> to <paramref name="end"/>, or a horizontal one at that height.</summary>
    public static void DrawLine(this DrawingContext context, IPen pen, double at, double start, double end, bool vertical)
    {
        // When vertical, at is the x coordinate and start and end are y values; otherwise at is y
        // and start and end are x.
        if (vertical)
            context.DrawLine(pen, new Point(at, start), new Point(at, end));
        else
            context.DrawLine(pen, new Point(start, at), new Point(end, at));
    }
}
