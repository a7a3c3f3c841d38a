using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DravidorDevTools.FileFormats
{
	/// <summary>
	/// Reads JSON text (RFC 8259) into JSONObject values. Malformed text throws a FormatException
	/// that gives the offset where reading stopped.
	/// </summary>
	public class JsonParser
	{
		readonly string _Text;
		int _Pos;

		JsonParser(string text)
		{
			_Text = text;
		}

		public static JSONObject Parse(string text)
		{
			if (text == null)
				throw new ArgumentNullException(nameof(text));
			var parser = new JsonParser(text);
			var result = parser.ParseValue();
			parser.SkipWhitespace();
			if (parser._Pos != text.Length)
				throw parser.Error("unexpected text after the value");
			return result;
		}

		/// <summary>The JSON string literal of the text, with its quotes ("a\"b" for a"b).</summary>
		public static string QuoteString(string text)
		{
			var sb = new StringBuilder();
			JSONObject.WriteString(sb, text ?? "");
			return sb.ToString();
		}

		FormatException Error(string message) => new FormatException($"Invalid JSON at offset {_Pos}: {message}");

		void SkipWhitespace()
		{
			while (_Pos < _Text.Length && (_Text[_Pos] == ' ' || _Text[_Pos] == '\t' || _Text[_Pos] == '\r' || _Text[_Pos] == '\n'))
				_Pos++;
		}

		char Peek()
		{
			SkipWhitespace();
			if (_Pos >= _Text.Length)
				throw Error("unexpected end of text");
			return _Text[_Pos];
		}

		void Expect(char c)
		{
			if (Peek() != c)
				throw Error($"expected '{c}'");
			_Pos++;
		}

		JSONObject ParseValue()
		{
			char c = Peek();
			switch (c)
			{
				case '{':
					return ParseDictionary();
				case '[':
					return ParseList();
				case '"':
					return new JSONObject.String { Value = ParseString() };
				case 't':
					ExpectWord("true");
					return new JSONObject.Bool { Value = true };
				case 'f':
					ExpectWord("false");
					return new JSONObject.Bool { Value = false };
				case 'n':
					ExpectWord("null");
					return new JSONObject.Null();
				default:
					if (c == '-' || (c >= '0' && c <= '9'))
						return ParseNumber();
					throw Error($"unexpected character '{c}'");
			}
		}

		void ExpectWord(string word)
		{
			if (string.CompareOrdinal(_Text, _Pos, word, 0, word.Length) != 0)
				throw Error($"expected '{word}'");
			_Pos += word.Length;
		}

		JSONObject.Dictionary ParseDictionary()
		{
			Expect('{');
			var result = new JSONObject.Dictionary();
			if (Peek() == '}')
			{
				_Pos++;
				return result;
			}
			for (;;)
			{
				if (Peek() != '"')
					throw Error("expected a member name");
				string key = ParseString();
				Expect(':');
				result.Contents[key] = ParseValue();
				char c = Peek();
				_Pos++;
				if (c == '}')
					return result;
				if (c != ',')
					throw Error("expected ',' or '}'");
			}
		}

		JSONObject.List ParseList()
		{
			Expect('[');
			var items = new List<JSONObject>();
			if (Peek() == ']')
			{
				_Pos++;
				return new JSONObject.List(items);
			}
			for (;;)
			{
				items.Add(ParseValue());
				char c = Peek();
				_Pos++;
				if (c == ']')
					return new JSONObject.List(items);
				if (c != ',')
					throw Error("expected ',' or ']'");
			}
		}

		string ParseString()
		{
			Expect('"');
			var sb = new StringBuilder();
			while (_Pos < _Text.Length)
			{
				char c = _Text[_Pos++];
				if (c == '"')
					return sb.ToString();
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}
				if (_Pos >= _Text.Length)
					break;
				char e = _Text[_Pos++];
				switch (e)
				{
					case '"': sb.Append('"'); break;
					case '\\': sb.Append('\\'); break;
					case '/': sb.Append('/'); break;
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						if (_Pos + 4 > _Text.Length || !int.TryParse(_Text.AsSpan(_Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
							throw Error("bad \\u escape");
						sb.Append((char)code);
						_Pos += 4;
						break;
					default:
						throw Error($"bad escape '\\{e}'");
				}
			}
			throw Error("unterminated string");
		}

		JSONObject ParseNumber()
		{
			int start = _Pos;
			if (_Text[_Pos] == '-')
				_Pos++;
			bool isInteger = true;
			while (_Pos < _Text.Length)
			{
				char c = _Text[_Pos];
				if (c >= '0' && c <= '9')
					_Pos++;
				else if (c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-')
				{
					isInteger = false;
					_Pos++;
				}
				else
					break;
			}
			var token = _Text.Substring(start, _Pos - start);
			if (isInteger && long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
				return new JSONObject.Int { Value = l };
			if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
				return new JSONObject.Double { Value = d };
			throw Error($"bad number '{token}'");
		}
	}
}
