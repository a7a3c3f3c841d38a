using System;
using System.Linq;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// A key gesture that a command is bound to: a key (djo1) with its modifiers (f8t2). It is
	/// written and parsed as "Ctrl+Shift+S"; the default value binds nothing.
	/// </summary>
	public struct ICommandArgs : IEquatable<ICommandArgs>
	{
		public readonly PortableKeyCode djo1;
		public readonly PortableKeyModifiers f8t2;

		public ICommandArgs(PortableKeyCode key, PortableKeyModifiers modifiers)
		{
			djo1 = key;
			f8t2 = modifiers;
		}

		/// <summary>True when the gesture has a key.</summary>
		public bool zns2() => djo1 != PortableKeyCode.None;

		/// <summary>The same key with the given modifiers added.</summary>
		public ICommandArgs e952(PortableKeyModifiers modifiers) => new ICommandArgs(djo1, f8t2 | modifiers);

		/// <summary>
		/// Parses "Ctrl+Shift+S"; text that names no key gives the default value.
		/// </summary>
		public static ICommandArgs l5a(string text)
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
			if (!zns2())
				return "";
			string text = "";
			if ((f8t2 & PortableKeyModifiers.Control) != 0)
				text += "Ctrl+";
			if ((f8t2 & PortableKeyModifiers.Alt) != 0)
				text += "Alt+";
			if ((f8t2 & PortableKeyModifiers.Shift) != 0)
				text += "Shift+";
			if ((f8t2 & PortableKeyModifiers.Meta) != 0)
				text += "Meta+";
			if ((f8t2 & PortableKeyModifiers.Alternative) != 0)
				text += "Alternative+";
			return text + djo1;
		}

		/// <summary>The gesture as text, or null when it binds no key.</summary>
		public string ToNullableString() => zns2() ? ToString() : null;

		public bool Equals(ICommandArgs other) => djo1 == other.djo1 && f8t2 == other.f8t2;
		public override bool Equals(object obj) => obj is ICommandArgs other && Equals(other);
		public override int GetHashCode() => ((int)djo1 * 397) ^ (int)f8t2;
	}
}
