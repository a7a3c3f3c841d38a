using System;
using System.Collections.Generic;

namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>
    /// A position in a text: a zero-based line and a character offset within it. Negative
    /// components make the position invalid.
    /// </summary>
    public readonly struct SourceCoordinates : IEquatable<SourceCoordinates>, IComparable<SourceCoordinates>
    {
        public readonly int Line;
        public readonly int CharOffset;

        public SourceCoordinates(int line, int charOffset)
        {
            Line = line;
            CharOffset = charOffset;
        }

        public static readonly SourceCoordinates Invalid = new SourceCoordinates(-1, -1);

        public static readonly IComparer<SourceCoordinates> Comparer = Comparer<SourceCoordinates>.Create((a, b) => a.CompareTo(b));

        public bool Valid => Line >= 0 && CharOffset >= 0;

        public SourceCoordinates WithCharOffset(int charOffset) => new SourceCoordinates(Line, charOffset);

        public int CompareTo(SourceCoordinates other)
        {
            int r = Line.CompareTo(other.Line);
            return r != 0 ? r : CharOffset.CompareTo(other.CharOffset);
        }

        public bool Equals(SourceCoordinates other) => Line == other.Line && CharOffset == other.CharOffset;
        public override bool Equals(object obj) => obj is SourceCoordinates c && Equals(c);
        public override int GetHashCode() => Line * 397 ^ CharOffset;
        public override string ToString() => $"{Line}:{CharOffset}";

        public static bool operator ==(SourceCoordinates a, SourceCoordinates b) => a.Equals(b);
        public static bool operator !=(SourceCoordinates a, SourceCoordinates b) => !a.Equals(b);
        public static bool operator <(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) < 0;
        public static bool operator >(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) > 0;
        public static bool operator <=(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) <= 0;
        public static bool operator >=(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) >= 0;
    }
}
