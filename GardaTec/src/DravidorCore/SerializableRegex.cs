using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace DravidorCore
{
	/// <summary>
	/// A regular expression that XmlSerializer stores as its pattern text, in settings and profile
	/// files.
	/// </summary>
	public class SerializableRegex
	{
		Regex _Regex;

		public SerializableRegex()
		{
		}

		public SerializableRegex(string pattern)
		{
			Pattern = pattern;
		}

		[XmlText]
		public string Pattern
		{
			get => _Regex?.ToString();
			set => _Regex = value == null ? null : new Regex(value);
		}

		public bool IsMatch(string text) => _Regex.IsMatch(text);

		public Match Match(string text) => _Regex.Match(text);

		public override string ToString() => Pattern;
	}
}
