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
	public static string[] dxw2(string commandLine)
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
}
