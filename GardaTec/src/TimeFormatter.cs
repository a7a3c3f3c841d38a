using System;
using System.Globalization;

/// <summary>
/// Times and counts as the IDE shows them.
/// </summary>
public static class TimeFormatter
{
	/// <summary>The day and time of a moment: "Mon 14:05" within the last week, else "2024-03-01 14:05".</summary>
	public static string FormatDayOfTime(DateTime time)
	{
		if (time == default(DateTime))
			return "";
		var local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
		if ((DateTime.Now - local).TotalDays < 7)
			return local.ToString("ddd HH:mm", CultureInfo.CurrentCulture);
		return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
	}

	/// <summary>How long ago a moment was: "just now", "5 minutes ago", "3 hours ago", "yesterday", "12 days ago", or its date after 60 days.</summary>
	public static string GetAgoText(DateTime time)
	{
		if (time == default(DateTime))
			return "";
		var now = time.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now;
		var span = now - time;
		if (span.TotalMinutes < 1)
			return "just now";
		if (span.TotalHours < 1)
			return Count((int)span.TotalMinutes, "minute") + " ago";
		if (span.TotalDays < 1)
			return Count((int)span.TotalHours, "hour") + " ago";
		if (span.TotalDays < 2)
			return "yesterday";
		if (span.TotalDays < 60)
			return Count((int)span.TotalDays, "day") + " ago";
		return time.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
	}

	/// <summary>The same as <see cref="GetAgoText"/>.</summary>
	public static string FormatRelative(DateTime time) => GetAgoText(time);

	/// <summary>A UTC moment in local time, "yyyy-MM-dd HH:mm:ss"; an unset moment gives an empty text.</summary>
	public static string HumanReadableUTCTime(DateTime utcTime)
	{
		if (utcTime == default(DateTime))
			return "";
		var utc = utcTime.Kind == DateTimeKind.Local ? utcTime.ToUniversalTime() : DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
		return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// A number as typed, with an optional k/M/G suffix (1000s), an optional Hz unit and digit group separators
	/// ("16M" = 16000000, "1,000" = 1000). Text that is not a number gives 0.
	/// </summary>
	public static long ParseLongValue(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return 0;
		text = text.Trim().Replace(",", "").Replace("_", "").Replace(" ", "");
		// A frequency ("24 MHz", "500 Hz") is read without its unit.
		if (text.EndsWith("Hz", StringComparison.OrdinalIgnoreCase) && text.Length > 2)
			text = text.Substring(0, text.Length - 2);
		long multiplier = 1;
		char last = char.ToUpperInvariant(text[text.Length - 1]);
		if (last == 'K' || last == 'M' || last == 'G')
		{
			multiplier = last == 'K' ? 1000L : last == 'M' ? 1000000L : 1000000000L;
			text = text.Substring(0, text.Length - 1);
		}
		if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
			return value * multiplier;
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
			return (long)(d * multiplier);
		return 0;
	}

	static string Count(int n, string unit) => n + " " + unit + (n == 1 ? "" : "s");
}
