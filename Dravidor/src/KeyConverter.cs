/*
 * Converts Avalonia key input into the portable keyboard types. The key code is cast by its
 * number, modifiers are copied flag by flag, and both are combined into a key-pressed event.
 */
using Avalonia.Input;
using Dravidor.ObjectSystem.Keyboard;

public static class KeyConverter
{
    /// <summary>
    /// The cast keeps the numeric value, so each Avalonia Key becomes the PortableKeyCode with the
    /// same underlying number.
    /// </summary>
    public static Dravidor.ObjectSystem.Keyboard.PortableKeyCode ToPortableKey(Avalonia.Input.Key key) => (Dravidor.ObjectSystem.Keyboard.PortableKeyCode)key;
    public static Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers GetPortableModifiers(Avalonia.Input.KeyEventArgs e) => ToPortableModifiers(e.KeyModifiers);

    /// <summary>
    /// Modifiers are copied flag by flag, so only Alt, Control, Shift and Meta carry over; no
    /// modifiers gives None.
    /// </summary>
    public static PortableKeyModifiers ToPortableModifiers(KeyModifiers modifiers)
    {
        PortableKeyModifiers r = PortableKeyModifiers.None;
        if ((modifiers & KeyModifiers.Alt) != 0)
            r |= PortableKeyModifiers.Alt;
        if ((modifiers & KeyModifiers.Control) != 0)
            r |= PortableKeyModifiers.Control;
        if ((modifiers & KeyModifiers.Shift) != 0)
            r |= PortableKeyModifiers.Shift;
        if ((modifiers & KeyModifiers.Meta) != 0)
            r |= PortableKeyModifiers.Meta;

        return r;
    }

    /// <summary>
    /// Takes the key and modifiers from the same event, so Shift+A becomes the A code with the
    /// Shift flag.
    /// </summary>
    public static PortableKeyEvent.KeyPressedEvent ToPortableKeyEvent(Avalonia.Input.KeyEventArgs e) => new PortableKeyEvent.KeyPressedEvent(ToPortableKey(e.Key), GetPortableModifiers(e));
}
