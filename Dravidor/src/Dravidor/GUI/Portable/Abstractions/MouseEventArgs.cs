using Avalonia;
using Avalonia.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
    /// <summary>
    /// A pointer event as the portable controls see it, with the members of the desktop toolkit
    /// they were written against.
    /// </summary>
    public class MouseEventArgs
    {
        protected readonly PointerEventArgs Inner;

        public MouseEventArgs(PointerEventArgs inner) => Inner = inner;

        public bool Handled { get => Inner.Handled; set => Inner.Handled = value; }

        public object Source => Inner.Source;

        public KeyModifiers KeyModifiers => Inner.KeyModifiers;

        public Point GetPosition(Visual relativeTo) => Inner.GetPosition(relativeTo);

        public PointerUpdateKind GetPointerUpdateKind() => Inner.GetCurrentPoint(null).Properties.PointerUpdateKind;

        /// <summary>The data context of the element the event came from.</summary>
        public object ExtractDataContextFromSource() => (Inner.Source as StyledElement)?.DataContext;
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public MouseButtonEventArgs(PointerEventArgs inner) : base(inner)
        {
        }

        /// <summary>1 for a single click, 2 for a double click; releases count 1.</summary>
        public int ClickCount => (Inner as PointerPressedEventArgs)?.ClickCount ?? 1;

        /// <summary>Sends all pointer input to <paramref name="element"/> until released (capture false).</summary>
        public void CaptureMouse(IInputElement element, bool capture = true) => Inner.Pointer.Capture(capture ? element : null);
    }

    public class MouseWheelEventArgs : MouseEventArgs
    {
        public MouseWheelEventArgs(PointerWheelEventArgs inner) : base(inner)
        {
        }

        /// <summary>The wheel movement, 120 units a notch, positive away from the user.</summary>
        public double Delta => ((PointerWheelEventArgs)Inner).Delta.Y * 120;
    }

    public class SizeChangedInfo
    {
        public SizeChangedInfo(Size previousSize, Size newSize)
        {
            PreviousSize = previousSize;
            NewSize = newSize;
        }

        public Size PreviousSize { get; }
        public Size NewSize { get; }
    }

    /// <summary>A property change of a portable control.</summary>
    public class PortablePropertyChangedArgs
    {
        readonly AvaloniaPropertyChangedEventArgs _inner;

        public PortablePropertyChangedArgs(AvaloniaPropertyChangedEventArgs inner) => _inner = inner;

        public bool IsPropertyMatch(AvaloniaProperty property) => _inner.Property == property;

        public object NewValue => _inner.NewValue;
    }
}
