using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Text helpers: counts with the noun in the right number ("1 file", "3 files"), sizes, and
/// splitting strings at a separator.
/// </summary>
public static class Pluralizer
{
	public enum CountFormat
	{
		/// <summary>The count with thousands grouped: "1,024 files".</summary>
		Default,
		/// <summary>The count without grouping: "1024 files".</summary>
		Compact,
		/// <summary>Like Default, but a zero count gives null, so the caller can drop it.</summary>
		OmitZero,
	}

	/// <summary>
	/// The count followed by the noun, made plural unless the count is one. A noun of several words
	/// has its last word made plural ("stack frame" gives "stack frames").
	/// </summary>
	public static string Pluralize(long count, string noun, CountFormat format)
	{
		if (count == 0 && format == CountFormat.OmitZero)
			return null;
		string number = count.ToString(format == CountFormat.Compact ? "D" : "N0", CultureInfo.InvariantCulture);
		return number + " " + (count == 1 || count == -1 ? noun : PluralOf(noun));
	}

	static string PluralOf(string noun)
	{
		if (string.IsNullOrEmpty(noun))
			return noun;
		char last = char.ToLowerInvariant(noun[noun.Length - 1]);
		if (last == 'y' && noun.Length > 1 && "aeiou".IndexOf(char.ToLowerInvariant(noun[noun.Length - 2])) < 0)
			return noun.Substring(0, noun.Length - 1) + "ies";
		if (last == 's' || last == 'x' || noun.EndsWith("ch", StringComparison.OrdinalIgnoreCase) || noun.EndsWith("sh", StringComparison.OrdinalIgnoreCase))
			return noun + "es";
		return noun + "s";
	}

	/// <summary>
	/// A byte count in the largest unit that keeps it at or above one: "512 bytes", "1.5 KB",
	/// "12 MB". With oneDecimal, values under ten keep one decimal digit.
	/// </summary>
	public static string FormatSize(long bytes, bool oneDecimal)
	{
		string[] units = { "KB", "MB", "GB", "TB" };
		if (Math.Abs(bytes) < 1024)
			return Pluralize(bytes, "byte", CountFormat.Compact);
		double value = bytes;
		int unit = -1;
		while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
		{
			value /= 1024;
			unit++;
		}
		string format = oneDecimal && Math.Abs(value) < 10 ? "0.#" : "0";
		return value.ToString(format, CultureInfo.InvariantCulture) + " " + units[unit];
	}

	/// <summary>
	/// Joins the parts that are not null or empty with the separator, so missing parts leave no
	/// doubled separators.
	/// </summary>
	public static string Join(string separator, IEnumerable<string> parts) => string.Join(separator, parts.Where(p => !string.IsNullOrEmpty(p)));

	/// <summary>
	/// The arguments of a command line: words separated by spaces, where double quotes group a
	/// word that holds spaces (the quotes are not part of it).
	/// </summary>
	public static string[] SplitArguments(string commandLine)
	{
		var result = new List<string>();
		var current = new System.Text.StringBuilder();
		bool quoted = false, any = false;
		foreach (char c in commandLine ?? "")
		{
			if (c == '"')
			{
				quoted = !quoted;
				any = true;
			}
			else if (char.IsWhiteSpace(c) && !quoted)
			{
				if (any)
					result.Add(current.ToString());
				current.Clear();
				any = false;
			}
			else
			{
				current.Append(c);
				any = true;
			}
		}
		if (any)
			result.Add(current.ToString());
		return result.ToArray();
	}

	/// <summary>
	/// The text after the last separator, or valueIfNotFound when the text has none.
	/// </summary>
	public static string SubstringAfterLast(string text, char separator, string valueIfNotFound)
	{
		int i = text?.LastIndexOf(separator) ?? -1;
		return i < 0 ? valueIfNotFound : text.Substring(i + 1);
	}

	/// <summary>
	/// Splits at the first separator into the text before it and the text after it. Without a
	/// separator, the pair is (keyIfNotFound, valueIfNotFound).
	/// </summary>
	public static KeyValuePair<string, string> SplitAtFirst(string text, char separator, string keyIfNotFound, string valueIfNotFound)
		=> SplitAt(text, text?.IndexOf(separator) ?? -1, keyIfNotFound, valueIfNotFound);

	/// <summary>
	/// Splits at the last separator, like SplitAtFirst: "a.b.txt" at '.' gives ("a.b", "txt").
	/// </summary>
	public static KeyValuePair<string, string> SplitAtLast(string text, char separator, string keyIfNotFound, string valueIfNotFound)
		=> SplitAt(text, text?.LastIndexOf(separator) ?? -1, keyIfNotFound, valueIfNotFound);

	/// <summary>
	/// Reads "key = value": splits at the first separator and trims both parts. Without a
	/// separator, the pair is (keyIfNotFound, valueIfNotFound).
	/// </summary>
	public static KeyValuePair<string, string> TryParseKeyValuePair(string text, char separator, string keyIfNotFound, string valueIfNotFound)
	{
		var kv = SplitAtFirst(text, separator, null, null);
		if (kv.Key == null)
			return new KeyValuePair<string, string>(keyIfNotFound, valueIfNotFound);
		return new KeyValuePair<string, string>(kv.Key.Trim(), kv.Value.Trim());
	}

	static KeyValuePair<string, string> SplitAt(string text, int index, string keyIfNotFound, string valueIfNotFound)
	{
		if (index < 0)
			return new KeyValuePair<string, string>(keyIfNotFound, valueIfNotFound);
		return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + 1));
	}

	/// <summary>
	/// Puts a space before each word of a camel-case name: "ShowOutputWindow" gives "Show Output
	/// Window". A run of capitals stays one word ("ParseXMLFile" gives "Parse XML File").
	/// </summary>
	public static string SplitCamelCase(string name)
	{
		if (string.IsNullOrEmpty(name))
			return name;
		var sb = new StringBuilder(name.Length + 8);
		for (int i = 0; i < name.Length; i++)
		{
			char c = name[i];
			if (i > 0 && char.IsUpper(c))
			{
				bool afterLower = char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]);
				bool endsAcronym = char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]);
				if (afterLower || endsAcronym)
					sb.Append(' ');
			}
			sb.Append(c);
		}
		return sb.ToString();
	}

	/// <summary>
	/// A number shortened with a unit suffix for large values: "950", "12.3K", "4.5M". With
	/// <paramref name="exact"/>, the whole number with thousands grouped.
	/// </summary>
	public static string FormatNumber(double value, bool exact)
	{
		if (exact || Math.Abs(value) < 1000)
			return value.ToString(exact ? "N0" : "0.#", CultureInfo.InvariantCulture);
		string[] units = { "K", "M", "G", "T" };
		int unit = -1;
		while (Math.Abs(value) >= 1000 && unit < units.Length - 1)
		{
			value /= 1000;
			unit++;
		}
		return value.ToString(Math.Abs(value) < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + units[unit];
	}

	/// <summary>A frequency in the largest unit that keeps it at or above one: "72 MHz"; with <paramref name="withUnit"/> false, the number only.</summary>
	public static string FormatFrequency(double hertz, bool withUnit)
	{
		string[] units = { "Hz", "kHz", "MHz", "GHz" };
		int unit = 0;
		while (Math.Abs(hertz) >= 1000 && unit < units.Length - 1)
		{
			hertz /= 1000;
			unit++;
		}
		string number = hertz.ToString("0.###", CultureInfo.InvariantCulture);
		return withUnit ? number + " " + units[unit] : number;
	}

	/// <summary>The value of a hexadecimal digit, or -1 for any other character.</summary>
	public static int TryGetHexNybbleValue(char ch)
	{
		if (ch >= '0' && ch <= '9')
			return ch - '0';
		if (ch >= 'a' && ch <= 'f')
			return ch - 'a' + 10;
		if (ch >= 'A' && ch <= 'F')
			return ch - 'A' + 10;
		return -1;
	}

	/// <summary>
	/// The bytes written as hex digits ("01 ab FF" or "01abff"): spaces separate nothing, and a
	/// character that is not a hex digit, or an odd number of digits, throws.
	/// </summary>
	public static byte[] ParseHexString(string text)
	{
		var digits = (text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray();
		if (digits.Length % 2 != 0)
			throw new FormatException("A hex string needs two digits for each byte");
		var result = new byte[digits.Length / 2];
		for (int i = 0; i < result.Length; i++)
		{
			int hi = TryGetHexNybbleValue(digits[2 * i]), lo = TryGetHexNybbleValue(digits[2 * i + 1]);
			if (hi < 0 || lo < 0)
				throw new FormatException("'" + digits[2 * i] + digits[2 * i + 1] + "' is not a hex byte");
			result[i] = (byte)(hi * 16 + lo);
		}
		return result;
	}

	/// <summary>An unsigned number written in decimal or as hex with 0x; null for anything else.</summary>
	public static ulong? ParseUInt64(string text)
	{
		text = text?.Trim();
		if (string.IsNullOrEmpty(text))
			return null;
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			return ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var h) ? h : null;
		return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? d : null;
	}

	/// <summary>The text up to the first separator, or valueIfNotFound when the text has none.</summary>
	public static string GetFirstLine(string text, char separator, string valueIfNotFound)
	{
		int i = text?.IndexOf(separator) ?? -1;
		return i < 0 ? valueIfNotFound : text.Substring(0, i);
	}

	public static bool IsNullOrWhiteSpace(string text) => string.IsNullOrWhiteSpace(text);

	/// <summary>The part of the text that lies within it, for a start and length that may reach outside.</summary>
	public static string SafeSubstring(string text, int start, int length)
	{
		if (text == null)
			return null;
		start = Math.Max(0, Math.Min(start, text.Length));
		length = Math.Max(0, Math.Min(length, text.Length - start));
		return text.Substring(start, length);
	}

	/// <summary>A word of a command line: where it starts (Start) and ends (End), and its text without quotes (Text).</summary>
	public struct CompletionContext
	{
		public readonly int Start;
		public readonly int End;
		public readonly string Text;

		public CompletionContext(int start, int end, string text)
		{
			Start = start;
			End = end;
			Text = text;
		}

		public override string ToString() => Text;
	}

	/// <summary>
	/// The words of a command line with their places. Double quotes group a word that holds
	/// spaces; with <paramref name="posix"/>, a backslash takes the next character as it is.
	/// </summary>
	public static CompletionContext[] SplitWords(string line, bool posix)
	{
		var result = new List<CompletionContext>();
		var text = new StringBuilder();
		line ??= "";
		int start = -1;
		bool quoted = false;
		for (int i = 0; i < line.Length; i++)
		{
			char c = line[i];
			if (!quoted && char.IsWhiteSpace(c))
			{
				if (start >= 0)
					result.Add(new CompletionContext(start, i, text.ToString()));
				start = -1;
				text.Clear();
				continue;
			}
			if (start < 0)
				start = i;
			if (c == '"')
				quoted = !quoted;
			else if (c == '\\' && posix && i + 1 < line.Length)
				text.Append(line[++i]);
			else
				text.Append(c);
		}
		if (start >= 0)
			result.Add(new CompletionContext(start, line.Length, text.ToString()));
		return result.ToArray();
	}
}
