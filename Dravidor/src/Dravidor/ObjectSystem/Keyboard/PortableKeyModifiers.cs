using System;

namespace Dravidor.ObjectSystem.Keyboard
{
    /// <summary>
    /// Modifier keys held with a key. Alternative marks the secondary binding of a shortcut.
    /// </summary>
    [Flags]
    public enum PortableKeyModifiers
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Meta = 8,
        Alternative = 16,
        Ctrl = Control,
        CtrlModifier = Control,
        Win = Meta,
    }
}
