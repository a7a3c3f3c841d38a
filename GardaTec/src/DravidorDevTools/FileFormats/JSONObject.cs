using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DravidorDevTools.FileFormats
{
	/// <summary>
	/// A JSON value: a string, number, boolean, null, list or dictionary. JsonParser reads it from
	/// text and Format writes it back.
	/// </summary>
	public abstract class JSONObject
	{
		[Flags]
		public enum FormatFlags
		{
			/// <summary>Indented, one member per line.</summary>
			Default = 0,
			/// <summary>On one line, with no spaces.</summary>
			Compact = 1,
		}

		public string Format(FormatFlags flags = FormatFlags.Default)
		{
			var sb = new StringBuilder();
			Write(sb, (flags & FormatFlags.Compact) != 0, 0);
			return sb.ToString();
		}

		public override string ToString() => Format(FormatFlags.Compact);

		internal abstract void Write(StringBuilder sb, bool compact, int indent);

		/// <summary>
		/// Follows a dotted path through nested dictionaries ("usage.prompt_tokens"); a numeric
		/// component indexes a list ("choices.0.message"). Returns null where the path leads nowhere.
		/// </summary>
		public JSONObject TryLookupByPath(string path)
		{
			JSONObject current = this;
			if (string.IsNullOrEmpty(path))
				return current;
			foreach (var component in path.Split('.'))
			{
				if (current is Dictionary dict)
					current = dict.TryLookupValue(component);
				else if (current is List list && int.TryParse(component, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && list.Contents != null && index < list.Contents.Length)
					current = list.Contents[index];
				else
					return null;
				if (current == null)
					return null;
			}
			return current;
		}

		/// <summary>
		/// A new node of the same kind and value; a dictionary or list gets new containers holding
		/// the same children (the children are not copied).
		/// </summary>
		public JSONObject ShallowClone()
		{
			switch (this)
			{
				case Dictionary dict:
					var clone = new Dictionary();
					foreach (var kv in dict.Contents ?? new Dictionary<string, JSONObject>())
						clone.Contents[kv.Key] = kv.Value;
					return clone;
				case List list:
					return new List(list.Contents ?? new JSONObject[0]);
				case String s:
					return new String { Value = s.Value };
				case Int i:
					return new Int { Value = i.Value };
				case Double d:
					return new Double { Value = d.Value };
				case Bool b:
					return new Bool { Value = b.Value };
				default:
					return new Null();
			}
		}

		/// <summary>
		/// The JSON node of a value: a JSONObject as it is, a string, an integer (int or long), a
		/// bool or a double as the node of that kind, null as a JSON null.
		/// </summary>
		public static JSONObject FromValue(object value)
		{
			switch (value)
			{
				case null: return new Null();
				case JSONObject node: return node;
				case string s: return new String { Value = s };
				case int i: return new Int { Value = i };
				case long l: return new Int { Value = l };
				case bool b: return new Bool { Value = b };
				case double d: return new Double { Value = d };
				case float f: return new Double { Value = f };
				default: throw new ArgumentException("A " + value.GetType().Name + " has no JSON form", nameof(value));
			}
		}

		static void NewLine(StringBuilder sb, bool compact, int indent)
		{
			if (!compact)
				sb.Append('\n').Append('\t', indent);
		}

		internal static void WriteString(StringBuilder sb, string value)
		{
			sb.Append('"');
			foreach (char c in value)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						if (c < ' ')
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						else
							sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		public class String : JSONObject
		{
			public string Value;

			internal override void Write(StringBuilder sb, bool compact, int indent) => WriteString(sb, Value ?? "");
		}

		public class Int : JSONObject
		{
			public long Value;

			internal override void Write(StringBuilder sb, bool compact, int indent) => sb.Append(Value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// A number with a fraction or an exponent, or one too large for Int.
		/// </summary>
		public class Double : JSONObject
		{
			public double Value;

			internal override void Write(StringBuilder sb, bool compact, int indent) => sb.Append(Value.ToString("R", CultureInfo.InvariantCulture));
		}

		public class Bool : JSONObject
		{
			public bool Value;

			internal override void Write(StringBuilder sb, bool compact, int indent) => sb.Append(Value ? "true" : "false");
		}

		public class Null : JSONObject
		{
			internal override void Write(StringBuilder sb, bool compact, int indent) => sb.Append("null");
		}

		public class List : JSONObject
		{
			public JSONObject[] Contents;

			public List()
			{
				Contents = new JSONObject[0];
			}

			public List(IEnumerable<JSONObject> items)
			{
				Contents = items.ToArray();
			}

			/// <summary>
			/// Appends by copying the array, so it is meant for occasional use only.
			/// </summary>
			public void AddSlow(JSONObject item)
			{
				var items = Contents ?? new JSONObject[0];
				Array.Resize(ref items, items.Length + 1);
				items[items.Length - 1] = item;
				Contents = items;
			}

			internal override void Write(StringBuilder sb, bool compact, int indent)
			{
				sb.Append('[');
				var items = Contents ?? new JSONObject[0];
				for (int i = 0; i < items.Length; i++)
				{
					if (i > 0)
						sb.Append(',');
					NewLine(sb, compact, indent + 1);
					(items[i] ?? new Null()).Write(sb, compact, indent + 1);
				}
				if (items.Length > 0)
					NewLine(sb, compact, indent);
				sb.Append(']');
			}
		}

		/// <summary>
		/// A JSON object; its members keep the order in which they were added.
		/// </summary>
		public class Dictionary : JSONObject
		{
			public Dictionary<string, JSONObject> Contents = new Dictionary<string, JSONObject>();

			public JSONObject this[string key]
			{
				get => Contents[key];
				set => Contents[key] = value;
			}

			public JSONObject TryLookupValue(string key) => key != null && Contents != null && Contents.TryGetValue(key, out var value) ? value : null;

			/// <summary>
			/// The value of a string member, or null when the member is missing or not a string.
			/// </summary>
			public string TryGetString(string key) => (TryLookupValue(key) as String)?.Value;

			/// <summary>The value of an integer member that fits an int, or null.</summary>
			public int? TryGetInt32(string key) => TryLookupValue(key) is Int i && i.Value >= int.MinValue && i.Value <= int.MaxValue ? (int)i.Value : null;

			/// <summary>
			/// Sets the member at a dotted path ("a.b.c"), making the dictionaries on the way (see
			/// FromValue for the values taken). Returns false, setting nothing, for a null or empty
			/// path or when a member on the way is not a dictionary.
			/// </summary>
			public bool TrySetByPath(string path, object value)
			{
				if (string.IsNullOrEmpty(path))
					return false;
				var node = FromValue(value);
				var components = path.Split('.');
				Dictionary current = this;
				for (int i = 0; i < components.Length - 1; i++)
				{
					var next = current.TryLookupValue(components[i]);
					if (next == null)
						current.Contents[components[i]] = next = new Dictionary();
					current = next as Dictionary;
					if (current == null)
						return false;
				}
				current.Contents[components[components.Length - 1]] = node;
				return true;
			}

			/// <summary>
			/// Applies an expression "path=value" (e.g. "stream=true"): the value is read as JSON when
			/// parseValue is set, else taken as a string. A null or empty expression sets nothing.
			/// </summary>
			public bool SetByExpressionIfNotEmpty(string expression, bool parseValue)
			{
				if (string.IsNullOrEmpty(expression))
					return false;
				int eq = expression.IndexOf('=');
				if (eq <= 0)
					throw new FormatException("Expected 'path=value': " + expression);
				string path = expression.Substring(0, eq).Trim();
				string text = expression.Substring(eq + 1).Trim();
				return TrySetByPath(path, parseValue ? JsonParser.Parse(text) : new String { Value = text });
			}

			internal override void Write(StringBuilder sb, bool compact, int indent)
			{
				sb.Append('{');
				bool first = true;
				foreach (var kv in Contents ?? new Dictionary<string, JSONObject>())
				{
					if (!first)
						sb.Append(',');
					first = false;
					NewLine(sb, compact, indent + 1);
					WriteString(sb, kv.Key);
					sb.Append(compact ? ":" : ": ");
					(kv.Value ?? new Null()).Write(sb, compact, indent + 1);
				}
				if (!first)
					NewLine(sb, compact, indent);
				sb.Append('}');
			}
		}
	}
}
