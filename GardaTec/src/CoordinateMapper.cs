global using CoordinateMapper2 = CoordinateMapper;

using System;
using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// Maps positions of a text between the time the mapper was made and now: it is given every change
/// of the text made since (by the CoordinateTracker that made it) and maps a position through
/// them, forwards to where it is now or backwards to where it was.
/// </summary>
public class CoordinateMapper : ICoordinateTranslator, IDisposable
{
	readonly List<CoordinateChange> _Changes = new List<CoordinateChange>();
	readonly Action<CoordinateMapper> _OnDispose;

	public CoordinateMapper(Action<CoordinateMapper> onDispose = null)
	{
		_OnDispose = onDispose;
	}

	public enum CoordinateMode
	{
		/// <summary>A position inside changed text maps to where that text ends (forwards) or starts (backwards).</summary>
		Nearest,
		/// <summary>A position inside changed text has no counterpart and maps to an invalid position.</summary>
		Exact,
		Default = Nearest,
	}

	/// <summary>Records a change made after the mapper was created.</summary>
	public void AddChange(CoordinateChange change)
	{
		lock (_Changes)
			_Changes.Add(change);
	}

	/// <summary>
	/// Maps the position to now (toCurrent) or back to when the mapper was made; false when it
	/// has no counterpart.
	/// </summary>
	public bool Translate(ref SourceCoordinates position, bool toCurrent, CoordinateMode mode)
	{
		position = ((ICoordinateTranslator)this).Map(position, mode, toCurrent, false);
		return position.Valid;
	}

	SourceCoordinates ICoordinateTranslator.Map(SourceCoordinates position, CoordinateMode mode, bool toCurrent, bool insideAsStart)
	{
		CoordinateChange[] changes;
		lock (_Changes)
			changes = _Changes.ToArray();
		if (toCurrent)
		{
			foreach (var change in changes)
			{
				if (!position.Valid)
					break;
				var bounds = change.Bounds;
				if (position > bounds.InclusiveStart && position < bounds.ExclusiveEnd)
				{
					if (mode == CoordinateMode.Exact)
						return SourceCoordinates.Invalid;
					position = insideAsStart ? bounds.InclusiveStart : change.NewEnd;
				}
				else
					position = change.Map(position);
			}
		}
		else
		{
			for (int i = changes.Length - 1; i >= 0 && position.Valid; i--)
			{
				var change = changes[i];
				var start = change.Bounds.InclusiveStart;
				var newEnd = change.NewEnd;
				if (position > start && position < newEnd)
				{
					if (mode == CoordinateMode.Exact)
						return SourceCoordinates.Invalid;
					position = insideAsStart ? start : change.Bounds.ExclusiveEnd;
				}
				else if (position >= newEnd && position > start)
				{
					var oldEnd = change.Bounds.ExclusiveEnd;
					position = position.Line == newEnd.Line
						? new SourceCoordinates(oldEnd.Line, oldEnd.CharOffset + position.CharOffset - newEnd.CharOffset)
						: new SourceCoordinates(position.Line - newEnd.Line + oldEnd.Line, position.CharOffset);
				}
			}
		}
		return position;
	}

	public void Dispose() => _OnDispose?.Invoke(this);
}

/// <summary>
/// Maps positions of a text between two of its versions.
/// </summary>
public interface ICoordinateTranslator
{
	SourceCoordinates Map(SourceCoordinates position, CoordinateMapper.CoordinateMode mode, bool toCurrent, bool insideAsStart);
}

public static class CoordinateTranslation
{
	/// <summary>
	/// Maps both ends of the range; the range is invalid when an end has no counterpart.
	/// </summary>
	public static SourceRange TranslateRange(ICoordinateTranslator translator, SourceRange range, CoordinateMapper.CoordinateMode mode, bool toCreationTime, bool insideAsStart)
	{
		var start = translator.Map(range.InclusiveStart, mode, !toCreationTime, insideAsStart);
		var end = translator.Map(range.ExclusiveEnd, mode, !toCreationTime, insideAsStart);
		return start.Valid && end.Valid ? new SourceRange(start, end) : SourceRange.Invalid;
	}
}

/// <summary>
/// Where a range stands against another one.
/// </summary>
public enum RangeComparison
{
	Before,
	OverlapsStart,
	Inside,
	Contains,
	OverlapsEnd,
	After,
}

public static class RangeComparisons
{
	public static RangeComparison Compare(SourceRange range, SourceRange other)
	{
		if (range.ExclusiveEnd < other.InclusiveStart || range.ExclusiveEnd == other.InclusiveStart && !range.IsEmpty && !other.IsEmpty)
			return RangeComparison.Before;
		if (range.InclusiveStart > other.ExclusiveEnd || range.InclusiveStart == other.ExclusiveEnd && !range.IsEmpty && !other.IsEmpty)
			return RangeComparison.After;
		if (range.InclusiveStart >= other.InclusiveStart && range.ExclusiveEnd <= other.ExclusiveEnd)
			return RangeComparison.Inside;
		if (range.InclusiveStart <= other.InclusiveStart && range.ExclusiveEnd >= other.ExclusiveEnd)
			return RangeComparison.Contains;
		return range.InclusiveStart < other.InclusiveStart ? RangeComparison.OverlapsStart : RangeComparison.OverlapsEnd;
	}

	public static bool IsOverlapping(RangeComparison comparison) => comparison != RangeComparison.Before && comparison != RangeComparison.After;
}
