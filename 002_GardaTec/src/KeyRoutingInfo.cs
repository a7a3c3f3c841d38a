using System;
using Dravidor.ObjectSystem.Keyboard;

/// <summary>
/// A keyboard event as an editor routes it to its handlers before acting on it itself: a key press
/// (KeyInfo) or typed text (TextInputEventArgs). A handler that consumes it marks it handled, and
/// the editor then leaves the key alone.
/// </summary>
public abstract partial class KeyRoutingInfo : EventArgs
{
	public bool Handled { get; private set; }

	public void SetEventHandling(bool handled) => Handled = handled;
	public void SetHandled(bool handled) => Handled = handled;
	public void hfj1(bool handled) => Handled = handled;

	public class KeyInfo : KeyRoutingInfo
	{
		public readonly PortableKeyCode Code;
		public readonly PortableKeyModifiers Modifiers;

		public KeyInfo(PortableKeyCode code, PortableKeyModifiers modifiers)
		{
			Code = code;
			Modifiers = modifiers;
		}

		public PortableKeyCode KeyCode => Code;
		public PortableKeyCode fhb1 => Code;
		public PortableKeyModifiers az13 => Modifiers;

		/// <summary>True when the given modifier is held (with or without others).</summary>
		public bool a392(PortableKeyModifiers modifier) => (Modifiers & modifier) != 0;

		/// <summary>The key with its modifiers, as key bindings look it up.</summary>
		public ICommandArgs ToGesture() => new ICommandArgs(Code, Modifiers);
		public ICommandArgs z8a2() => ToGesture();

		public override string ToString() => Modifiers == PortableKeyModifiers.None ? Code.ToString() : Modifiers + "+" + Code;
	}

	public class TextInputEventArgs : KeyRoutingInfo
	{
		public readonly string Characters;

		public TextInputEventArgs(string characters)
		{
			Characters = characters;
		}

		public string CharacterValue => Characters;
		public string h5w1 => Characters;
	}
}
