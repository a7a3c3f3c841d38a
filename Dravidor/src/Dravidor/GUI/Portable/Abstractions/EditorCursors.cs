using Avalonia.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
    /// <summary>The pointer shapes the portable controls show.</summary>
    public static class EditorCursors
    {
        public static readonly Cursor Hand = new Cursor(StandardCursorType.Hand);
        public static readonly Cursor BottomRightCorner = new Cursor(StandardCursorType.BottomRightCorner);
    }
}
