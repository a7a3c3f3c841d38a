namespace Dravidor.ObjectSystem.Keyboard
{
    /// <summary>
    /// A keyboard event in a form that does not depend on the GUI framework. A handler that
    /// consumes it marks it handled, so the framework's own event is marked handled as well.
    /// </summary>
    public abstract class PortableKeyEvent
    {
        public bool Handled { get; private set; }

        public void SetHandled(bool handled) => Handled = handled;

        public sealed class KeyPressedEvent : PortableKeyEvent
        {
            public readonly PortableKeyCode Code;
            public readonly PortableKeyModifiers Modifiers;

            public KeyPressedEvent(PortableKeyCode code, PortableKeyModifiers modifiers)
            {
                Code = code;
                Modifiers = modifiers;
            }

            public override string ToString() => Modifiers == PortableKeyModifiers.None ? Code.ToString() : $"{Modifiers}+{Code}";
        }
    }
}
