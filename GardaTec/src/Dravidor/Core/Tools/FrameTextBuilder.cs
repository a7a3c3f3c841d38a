using System;
using System.Text;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// Builds the JSON text of a reply to the AI model: objects with named values and arrays of
	/// objects, each opened with a Begin call and closed by disposing it.
	/// </summary>
	public class FrameTextBuilder
	{
		readonly StringBuilder _Text = new StringBuilder();
		int _Depth;

		public string GetText() => _Text.ToString();

		public override string ToString() => GetText();

		/// <summary>Starts an object at the top of the reply.</summary>
		public MarkupBlock BeginObject()
		{
			StartValue(null, true);
			return new MarkupBlock(this);
		}

		/// <summary>Starts an array at the top of the reply; <paramref name="onePerLine"/> puts each element on its own line.</summary>
		public ArrayWriter BeginArray(bool onePerLine)
		{
			StartValue(null, true);
			return new ArrayWriter(this, onePerLine);
		}

		bool _NeedsComma;

		void StartValue(string key, bool newLine)
		{
			if (_NeedsComma)
				_Text.Append(newLine ? ",\n" : ", ");
			else if (_Depth > 0 && newLine)
				_Text.Append('\n');
			if (newLine && _Depth > 0)
				_Text.Append(' ', _Depth * 2);
			if (key != null)
				_Text.Append(Quote(key)).Append(": ");
			_NeedsComma = true;
		}

		void Open(char c)
		{
			_Text.Append(c);
			_Depth++;
			_NeedsComma = false;
		}

		void Close(char c)
		{
			_Depth--;
			_Text.Append(c);
			_NeedsComma = true;
		}

		static string Quote(string s) => System.Text.Json.JsonSerializer.Serialize(s);

		static string FormatValue(object value)
		{
			switch (value)
			{
				case null:
					return "null";
				case bool b:
					return b ? "true" : "false";
				case string s:
					return Quote(s);
				case Enum e:
					return Quote(e.ToString());
				case IFormattable f when value.GetType().IsPrimitive || value is decimal:
					return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
				default:
					return Quote(value.ToString());
			}
		}

		/// <summary>An object of the reply: named values, nested objects and arrays.</summary>
		public sealed class MarkupBlock : IDisposable
		{
			FrameTextBuilder _Owner;

			internal MarkupBlock(FrameTextBuilder owner)
			{
				_Owner = owner;
				owner.Open('{');
			}

			public void SetValue(string key, object value)
			{
				_Owner.StartValue(key, false);
				_Owner._Text.Append(FormatValue(value));
			}

			public ArrayWriter BeginArray(string key, bool onePerLine)
			{
				_Owner.StartValue(key, true);
				return new ArrayWriter(_Owner, onePerLine);
			}

			public void Dispose()
			{
				_Owner?.Close('}');
				_Owner = null;
			}
		}

		/// <summary>An array of objects of the reply.</summary>
		public sealed class ArrayWriter : IDisposable
		{
			FrameTextBuilder _Owner;
			readonly bool _OnePerLine;

			internal ArrayWriter(FrameTextBuilder owner, bool onePerLine)
			{
				_Owner = owner;
				_OnePerLine = onePerLine;
				owner.Open('[');
			}

			public MarkupBlock BeginObject()
			{
				_Owner.StartValue(null, _OnePerLine);
				return new MarkupBlock(_Owner);
			}

			public void Dispose()
			{
				_Owner?.Close(']');
				_Owner = null;
			}
		}
	}
}
