using System;
using System.Collections.Generic;

/// <summary>
/// A range of values on a graph axis. NaN at both ends is the empty range, which also stands for
/// "no range requested"; a finite min with a NaN max is a width measured back from the end of the
/// content (see GridView.ResolveRequestedRange).
/// </summary>
public struct ValueRange : IEquatable<ValueRange>
{
	private readonly double _Min, _Max;

	public ValueRange(double min, double max)
	{
		_Min = min;
		_Max = max;
	}

	public double GetMin() => _Min;
	public double GetMax() => _Max;
	public double GetStart() => _Min;
	public double GetEnd() => _Max;

	public double Length => _Max - _Min;
	public double Span => Length;

	public bool IsEmpty() => double.IsNaN(_Min);

	public bool Contains(double value) => !IsEmpty() && value >= _Min && value <= _Max;

	/// <summary>
	/// The smallest range that holds every non-empty range given; empty if there is none.
	/// </summary>
	public static ValueRange Union(IEnumerable<ValueRange> ranges)
	{
		double min = double.NaN, max = double.NaN;
		foreach (var range in ranges)
		{
			if (range.IsEmpty())
				continue;
			min = double.IsNaN(min) ? range._Min : Math.Min(min, range._Min);
			max = double.IsNaN(max) ? range._Max : Math.Max(max, range._Max);
		}
		return new ValueRange(min, max);
	}

	/// <summary>Ranges are equal when both ends are (NaN ends count as equal, so two empty ranges are equal).</summary>
	public bool Equals(ValueRange other) => _Min.Equals(other._Min) && _Max.Equals(other._Max);
	public override bool Equals(object obj) => obj is ValueRange other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(_Min, _Max);
	public static bool operator ==(ValueRange a, ValueRange b) => a.Equals(b);
	public static bool operator !=(ValueRange a, ValueRange b) => !a.Equals(b);

	public override string ToString() => $"{_Min}..{_Max}";
}
