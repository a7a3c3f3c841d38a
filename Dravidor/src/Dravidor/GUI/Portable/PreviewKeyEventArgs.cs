using System;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable
{
    /// <summary>A key pressed in an edit box, offered to its owner before the box handles it.</summary>
    public class PreviewKeyEventArgs : EventArgs
    {
        public PreviewKeyEventArgs(PortableKeyCode key, PortableKeyModifiers modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public PortableKeyCode Key { get; }
        public PortableKeyModifiers Modifiers { get; }
        /// <summary>Set by a handler that consumed the key; the box then ignores it.</summary>
        public bool Handled { get; set; }
    }
}
