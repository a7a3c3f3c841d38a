using System;
using System.Linq;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// A key gesture that a command is bound to: a key (Key) with its modifiers (Modifiers). It is
	/// written and parsed as "Ctrl+Shift+S"; the default value binds nothing.
	/// </summary>
	public struct ICommandArgs : IEquatable<ICommandArgs>
	{
		public readonly PortableKeyCode Key;
		public readonly PortableKeyModifiers Modifiers;

		public ICommandArgs(PortableKeyCode key, PortableKeyModifiers modifiers)
		{
			Key = key;
			Modifiers = modifiers;
		}

		/// <summary>True when the gesture has a key.</summary>
		public bool HasKey() => Key != PortableKeyCode.None;

		/// <summary>The same key with the given modifiers added.</summary>
		public ICommandArgs WithModifiers(PortableKeyModifiers modifiers) => new ICommandArgs(Key, Modifiers | modifiers);

		/// <summary>
		/// Parses "Ctrl+Shift+S"; text that names no key gives the default value.
		/// </summary>
		public static ICommandArgs Parse(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return default;
			var parts = text.Split('+').Select(p => p.Trim()).ToArray();
			var modifiers = PortableKeyModifiers.None;
			for (int i = 0; i < parts.Length - 1; i++)
			{
				if (!Enum.TryParse(parts[i], true, out PortableKeyModifiers m))
					return default;
				modifiers |= m;
			}
			if (!Enum.TryParse(parts[parts.Length - 1], true, out PortableKeyCode key) || !Enum.IsDefined(key))
				return default;
			return new ICommandArgs(key, modifiers);
		}

		public override string ToString()
		{
			if (!HasKey())
				return "";
			string text = "";
			if ((Modifiers & PortableKeyModifiers.Control) != 0)
				text += "Ctrl+";
			if ((Modifiers & PortableKeyModifiers.Alt) != 0)
				text += "Alt+";
			if ((Modifiers & PortableKeyModifiers.Shift) != 0)
				text += "Shift+";
			if ((Modifiers & PortableKeyModifiers.Meta) != 0)
				text += "Meta+";
			if ((Modifiers & PortableKeyModifiers.Alternative) != 0)
				text += "Alternative+";
			return text + Key;
		}

		/// <summary>The gesture as text, or null when it binds no key.</summary>
		public string ToNullableString() => HasKey() ? ToString() : null;

		public bool Equals(ICommandArgs other) => Key == other.Key && Modifiers == other.Modifiers;
		public override bool Equals(object obj) => obj is ICommandArgs other && Equals(other);
		public override int GetHashCode() => ((int)Key * 397) ^ (int)Modifiers;
	}
}
