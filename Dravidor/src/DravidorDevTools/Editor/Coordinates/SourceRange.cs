using System;

namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>
    /// A span of text from an inclusive start to an exclusive end.
    /// </summary>
    public readonly struct SourceRange : IEquatable<SourceRange>, IComparable<SourceRange>
    {
        public readonly SourceCoordinates InclusiveStart;
        public readonly SourceCoordinates ExclusiveEnd;

        public SourceRange(SourceCoordinates inclusiveStart, SourceCoordinates exclusiveEnd)
        {
            InclusiveStart = inclusiveStart;
            ExclusiveEnd = exclusiveEnd;
        }

        public static readonly SourceRange Invalid = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);

        /// <summary>From the first character to past the last one, whatever the length.</summary>
        public static readonly SourceRange EntireDocument = new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(int.MaxValue, int.MaxValue));

        public static SourceRange MakeEmpty(SourceCoordinates position) => new SourceRange(position, position);

        public static SourceRange MakeSingleLine(int line, int startOffset, int endOffset)
            => new SourceRange(new SourceCoordinates(line, startOffset), new SourceCoordinates(line, endOffset));

        public bool IsValid => InclusiveStart.Valid && ExclusiveEnd.Valid;
        public bool IsEmpty => InclusiveStart == ExclusiveEnd;
        public bool IsSameLine => InclusiveStart.Line == ExclusiveEnd.Line;

        /// <summary>True for a position inside the range; an empty range contains its own position.</summary>
        public bool Contains(SourceCoordinates position)
            => position >= InclusiveStart && (position < ExclusiveEnd || (IsEmpty && position == InclusiveStart));

        /// <summary>The same range with its ends swapped if the end came first.</summary>
        public SourceRange OrderAscending() => ExclusiveEnd < InclusiveStart ? new SourceRange(ExclusiveEnd, InclusiveStart) : this;

        public int CompareTo(SourceRange other)
        {
            int r = InclusiveStart.CompareTo(other.InclusiveStart);
            return r != 0 ? r : ExclusiveEnd.CompareTo(other.ExclusiveEnd);
        }

        public bool Equals(SourceRange other) => InclusiveStart == other.InclusiveStart && ExclusiveEnd == other.ExclusiveEnd;
        public override bool Equals(object obj) => obj is SourceRange r && Equals(r);
        public override int GetHashCode() => InclusiveStart.GetHashCode() * 31 + ExclusiveEnd.GetHashCode();
        public override string ToString() => $"{InclusiveStart}-{ExclusiveEnd}";

        public static bool operator ==(SourceRange a, SourceRange b) => a.Equals(b);
        public static bool operator !=(SourceRange a, SourceRange b) => !a.Equals(b);
    }
}
