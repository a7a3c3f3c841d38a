using System;
using System.Globalization;

namespace Dravidor.GUI.Portable.Theming
{
    /// <summary>
    /// A font family and size, written as "Family, Size" in settings files.
    /// </summary>
    public struct PortableFontSpecifier : IEquatable<PortableFontSpecifier>
    {
        public string FontFamily;
        public double Size;

        public bool IsValid => !string.IsNullOrEmpty(FontFamily) && Size > 0;

        /// <summary>The settings text of a valid font; null for an undefined one.</summary>
        public string AsStringIfDefined => IsValid ? ToString() : null;

        /// <summary>An undefined font where this one equals <paramref name="defaultValue"/>, so only overrides get stored.</summary>
        public PortableFontSpecifier DefaultIfMatches(PortableFontSpecifier defaultValue) => Equals(defaultValue) ? default : this;

        public static PortableFontSpecifier? TryParse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            int idx = text.LastIndexOf(',');
            if (idx <= 0)
                return null;
            if (!double.TryParse(text.Substring(idx + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) || size <= 0)
                return null;
            return new PortableFontSpecifier { FontFamily = text.Substring(0, idx).Trim(), Size = size };
        }

        public override string ToString() => FontFamily + ", " + Size.ToString(CultureInfo.InvariantCulture);

        public bool Equals(PortableFontSpecifier other) => FontFamily == other.FontFamily && Size == other.Size;
        public override bool Equals(object obj) => obj is PortableFontSpecifier f && Equals(f);
        public override int GetHashCode() => (FontFamily?.GetHashCode() ?? 0) ^ Size.GetHashCode();
    }
}
