/*
 * Rounds numbers to nice values. Decompose splits a value into sign, power-of-ten magnitude and a
 * mantissa in [1, 10), and RoundToNice moves the mantissa up or down to an entry of picks.
 * NiceRange rounds a min/max pair using the scale of whichever has the larger absolute value, so
 * both ends share one power of ten.
 */
using System;

public class NiceScale
{
	public static ScaleValue Decompose(double value)
	{
		int sign = Math.Sign(value);
		value = Math.Abs(value);
		if (sign == 0)
			return new ScaleValue { Sign = 0 };
		double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
		double mantissa = value / magnitude;
		return new ScaleValue { Sign = sign, Magnitude = magnitude, Mantissa = mantissa };
	}

	public static double RoundToNice(ScaleValue value, bool up, int[] picks)
	{
		if (value.Sign == 0)
			return 0;
		if (value.Sign < 0)
			up = !up;
		// For example, 0.37 rounded up with picks {1, 2, 5} gives magnitude 0.1 and mantissa 3.7;
		// the first pick ≥ 3.7 is 5, giving 0.5. A negative sign flips the direction, and picks
		// must be ascending for both scans.
		double result = up ? 10 : 1;
		// A mantissa below 1 can only come from WithSameScale; rounding it down yields 0 unless
		// some pick is no larger than it.
		if (value.Mantissa < 1 && !up)
			result = 0;
		foreach (int pick in picks)
		{
			if (up)
			{
				if (!(pick >= value.Mantissa))
					continue;
				result = pick;
				break;
			}
			if (pick <= value.Mantissa)
				result = pick;
		}
		return value.Magnitude * result * value.Sign;
	}

	public static double RoundToNice(double value, bool up, int[] picks) => RoundToNice(Decompose(value), up, picks);

	public static void NiceRange(ref double min, ref double max, int[] picks)
	{
		if (Math.Abs(max) > Math.Abs(min))
		{
			var maxScale = Decompose(max);
			max = RoundToNice(maxScale, true, picks);
			min = RoundToNice(maxScale.WithSameScale(min), false, picks);
			return;
		}
		var minScale = Decompose(min);
		min = RoundToNice(minScale, false, picks);
		max = RoundToNice(minScale.WithSameScale(max), true, picks);
	}

	public struct ScaleValue
	{
		public double Magnitude;
		public double Mantissa;
		public int Sign;

		public override string ToString()
		{
			string prefix = "";
			if (Sign < 0)
				prefix = "-";
			return prefix + string.Format("{0} * {1}", Mantissa, Magnitude);
		}

		public ScaleValue WithSameScale(double value) => new ScaleValue { Magnitude = Magnitude, Mantissa = Math.Abs(value) / Magnitude, Sign = Math.Sign(value) };
	}
}
