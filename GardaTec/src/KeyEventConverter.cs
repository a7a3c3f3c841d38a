using Dravidor.ObjectSystem.Keyboard;

/// <summary>
/// Turns a WPF key event into the framework-neutral key that key bindings look up (Dravidor's
/// KeyConverter does the same for Avalonia). WPF and Avalonia number their keys alike, so the key
/// converts by value, as KeyConverter.ToPortableKey does.
/// </summary>
public static class KeyEventConverter
{
	public static KeyRoutingInfo.KeyInfo ToKeyInfo(System.Windows.Input.KeyEventArgs e)
	{
		// With Alt held, WPF reports the key as System and the real key in SystemKey.
		var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
		return new KeyRoutingInfo.KeyInfo((PortableKeyCode)key, ToPortableModifiers(e.KeyboardDevice.Modifiers));
	}

	static PortableKeyModifiers ToPortableModifiers(System.Windows.Input.ModifierKeys modifiers)
	{
		PortableKeyModifiers result = PortableKeyModifiers.None;
		if ((modifiers & System.Windows.Input.ModifierKeys.Alt) != 0)
			result |= PortableKeyModifiers.Alt;
		if ((modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
			result |= PortableKeyModifiers.Control;
		if ((modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
			result |= PortableKeyModifiers.Shift;
		if ((modifiers & System.Windows.Input.ModifierKeys.Windows) != 0)
			result |= PortableKeyModifiers.Meta;
		return result;
	}
}
