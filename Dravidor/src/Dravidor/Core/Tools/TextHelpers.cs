using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dravidor.Core.Tools
{
    /// <summary>Splits "key=value" text at the first separator.</summary>
    public static class StringPairSplitter
    {
        /// <summary>The parts before and after the first <paramref name="separator"/>, or the given pair when there is none.</summary>
        public static KeyValuePair<string, string> Split(string text, string separator, string keyIfNotFound, string valueIfNotFound)
        {
            int idx = text?.IndexOf(separator, StringComparison.Ordinal) ?? -1;
            if (idx < 0)
                return new KeyValuePair<string, string>(keyIfNotFound, valueIfNotFound);
            return new KeyValuePair<string, string>(text.Substring(0, idx), text.Substring(idx + separator.Length));
        }

        /// <summary>As Split with a one-character separator, with both parts trimmed.</summary>
        public static KeyValuePair<string, string> TrySplitIntoKeyValue(string text, char separator, string keyIfNotFound, string valueIfNotFound)
        {
            var kv = Split(text, separator.ToString(), null, null);
            if (kv.Key == null)
                return new KeyValuePair<string, string>(keyIfNotFound, valueIfNotFound);
            return new KeyValuePair<string, string>(kv.Key.Trim(), kv.Value.Trim());
        }
    }

    /// <summary>Replaces ${name} variables in text.</summary>
    public static class VariableSubstitutor
    {
        /// <summary>The ${name} syntax.</summary>
        public static readonly Regex VariableSyntax = new Regex(@"\$\{([^}]+)\}");

        /// <summary>Replaces every variable that <paramref name="syntax"/> finds by its value; unknown variables become empty.</summary>
        public static string Substitute(string text, Regex syntax, Func<string, string> lookup)
            => syntax.Replace(text ?? "", m => lookup(m.Groups[1].Value) ?? "");
    }

    /// <summary>Parses enum names, ignoring case.</summary>
    public static class EnumParser<T> where T : struct, Enum
    {
        /// <summary>The member of T that <paramref name="text"/> names (surrounding spaces ignored), or null when it names none.</summary>
        public static T? TryParse(string text) => Enum.TryParse<T>(text?.Trim(), true, out var value) && Enum.IsDefined(value) ? value : null;

        public static T? Parse(string text) => TryParse(text);
    }
}
