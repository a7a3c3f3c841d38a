using System;
using System.Globalization;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>
	/// The texts of the timeline's timestamps: a time in seconds in the unit that suits it, and a
	/// count of target ticks, each with its sign, so a time relative to another event reads "+2.5 ms".
	/// </summary>
	public static class TimestampFormatting
	{
		/// <summary>Seconds as "+1.500000 s", "-2.500 ms", "+12.000 us" or "+40 ns".</summary>
		public static string PreciseTimeSpanToString(this double seconds)
		{
			string sign = seconds < 0 ? "-" : "+";
			double abs = Math.Abs(seconds);
			if (abs >= 1 || abs == 0)
				return sign + abs.ToString("0.000000", CultureInfo.InvariantCulture) + " s";
			if (abs >= 1e-3)
				return sign + (abs * 1e3).ToString("0.000", CultureInfo.InvariantCulture) + " ms";
			if (abs >= 1e-6)
				return sign + (abs * 1e6).ToString("0.000", CultureInfo.InvariantCulture) + " us";
			return sign + (abs * 1e9).ToString("0", CultureInfo.InvariantCulture) + " ns";
		}

		/// <summary>A tick count with digit groups ("1,234,567"); with <paramref name="withSign"/>, positive counts get a "+".</summary>
		public static string ToTicksString(this long ticks, bool withSign)
		{
			string text = ticks.ToString("#,0", CultureInfo.InvariantCulture);
			return withSign && ticks > 0 ? "+" + text : text;
		}
	}
}
