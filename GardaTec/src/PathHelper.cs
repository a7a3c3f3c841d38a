using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

/// <summary>
/// Tracepoint paths and gigatracepoint data.
///
/// Paths: a coded tracepoint's combined ID puts it into folders ("group/sub/name"); the
/// tracepoint list splits and joins such paths. Both slashes separate parts; empty parts are
/// dropped.
///
/// Data: a gigatracepoint is a call on a source line whose arguments the target records
/// (<c>TRACE("x=%d", x, y)</c> records x and y). Parse reads the argument expressions from the
/// line; Decode reads the recorded data as one 32-bit little-endian number per argument. The
/// exact binary layout is the target-side tracing library's, which GardaTec does not have: this
/// layout is the plain reading of it.
/// </summary>
public class PathHelper : DravidorDevTools.FileFormats.TraceFiles.StoredTracepointSchema
{
	const char Separator = '/';
	static readonly char[] Separators = { '/', '\\' };

	readonly string[] _Arguments;
	readonly string _Condition;

	PathHelper(string[] arguments, string condition)
	{
		_Arguments = arguments;
		_Condition = condition;
	}

	/// <summary>The expressions the tracepoint records.</summary>
	public string[] Arguments => _Arguments;
	public string Condition => _Condition;

	#region Paths
	/// <summary>
	/// The parts of a path. With <paramref name="nullIfEmpty"/>, a path without parts gives null
	/// (so callers can fall back to another name); otherwise an empty array.
	/// </summary>
	public static string[] SplitPath(string path, bool nullIfEmpty)
	{
		var parts = (path ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
		if (parts.Length == 0 && nullIfEmpty)
			return null;
		return parts;
	}

	/// <summary>The parts of a combined ID ("group/sub/name"); see <see cref="SplitPath"/>.</summary>
	public static string[] SplitCombinedID(string combinedID, bool nullIfEmpty) => SplitPath(combinedID, nullIfEmpty);

	public static string CombinePath(string[] parts) => string.Join(Separator.ToString(), (parts ?? Array.Empty<string>()).Where(p => p != null));

	public static string AssembleCombinedIDFromParts(string[] parts) => CombinePath(parts?.Where(p => !string.IsNullOrEmpty(p)).ToArray());

	/// <summary>
	/// The path as a tracepoint name: characters that cannot be in a name become '_', and the
	/// parts are joined with '/'. A trailing empty part is kept, so the name ends with '/'
	/// (names typed after it go into the folder). Null gives null.
	/// </summary>
	public static string SanitizeTracepointName(string[] path)
	{
		if (path == null)
			return null;
		return string.Join(Separator.ToString(), path.Select(SanitizePart));
	}

	static string SanitizePart(string part)
	{
		if (string.IsNullOrEmpty(part))
			return "";
		var result = new StringBuilder(part.Length);
		foreach (char c in part)
			result.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == ' ' ? c : '_');
		return result.ToString().Trim();
	}
	#endregion

	#region Gigatracepoint data
	/// <summary>
	/// Reads the recorded expressions from the call on the source line: the arguments inside the
	/// first parentheses, without string literals (the format text). A line without a call
	/// records nothing.
	/// </summary>
	public static PathHelper Parse(string lineText, string condition, ChartTheme logger)
	{
		var arguments = new List<string>();
		if (lineText != null)
		{
			int open = lineText.IndexOf('(');
			if (open >= 0)
			{
				foreach (var argument in SplitArguments(lineText, open + 1))
				{
					string text = argument.Trim();
					if (text.Length == 0 || text[0] == '"' || text[0] == '\'')
						continue;
					arguments.Add(text);
				}
			}
		}
		return new PathHelper(arguments.ToArray(), condition);
	}

	/// <summary>
	/// Reads a schema stored with a trace (after its format byte): the condition text, then the
	/// number of recorded expressions and each expression.
	/// </summary>
	public static PathHelper ReadSchema(ref MemoryChunk chunk, DravidorDevTools.FileFormats.TraceFiles.TraceSchemaReading.ReaderContext context)
	{
		string condition = chunk.ReadString();
		var arguments = new string[Math.Max(0, chunk.ReadVarInt())];
		for (int i = 0; i < arguments.Length; i++)
			arguments[i] = chunk.ReadString();
		return new PathHelper(arguments, condition.Length == 0 ? null : condition);
	}

	/// <summary>The top-level comma-separated parts from <paramref name="start"/> to the closing parenthesis.</summary>
	static IEnumerable<string> SplitArguments(string text, int start)
	{
		int depth = 0;
		int partStart = start;
		char quote = '\0';
		for (int i = start; i < text.Length; i++)
		{
			char c = text[i];
			if (quote != '\0')
			{
				if (c == '\\')
					i++;
				else if (c == quote)
					quote = '\0';
				continue;
			}
			switch (c)
			{
				case '"':
				case '\'':
					quote = c;
					break;
				case '(':
				case '[':
				case '{':
					depth++;
					break;
				case ')':
				case ']':
				case '}':
					if (depth == 0)
					{
						yield return text.Substring(partStart, i - partStart);
						yield break;
					}
					depth--;
					break;
				case ',':
					if (depth == 0)
					{
						yield return text.Substring(partStart, i - partStart);
						partStart = i + 1;
					}
					break;
			}
		}
		yield return text.Substring(partStart);
	}

	/// <summary>
	/// The values of one recorded hit: one 32-bit number per argument. Data that ends early
	/// gives the values that were read, and the error says how many are missing.
	/// </summary>
	public DecodedValues Decode(ref TraceStream stream, bool signed)
	{
		var values = new List<DebugValue>();
		Exception error = null;
		foreach (var argument in _Arguments)
		{
			if (stream.Remaining < 4)
			{
				error = new Exception(string.Format("The recorded data holds {0} of {1} values", values.Count, _Arguments.Length));
				break;
			}
			uint raw = unchecked((uint)stream.ReadInt32());
			values.Add(new RecordedNumberValue(argument, signed ? "int" : "unsigned int", ExpressionValue.Create(raw, 32, signed, false)));
		}
		return new DecodedValues(values.ToArray(), error);
	}

	/// <summary>
	/// Values decoded from recorded data.
	/// </summary>
	public class DecodedValues : Evaluator
	{
		readonly DebugValue[] _Values;

		public DecodedValues(DebugValue[] values, Exception error)
		{
			_Values = values;
			Error = error;
		}

		public Exception Error { get; }

		/// <summary>The decoded values as recorded expressions (of no particular thread or frame).</summary>
		public ExpressionEntry[] GetExpressions() => _Values.Select(v => new ExpressionEntry(new DebugInfo.ExpressionNode { Root = v, Name = v.Name, Value = v.Value?.Format(default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions)) }, -1, -1)).ToArray();

		/// <summary>All values, or those named by the options.</summary>
		public EvaluatedValues Evaluate(ExpressionOptions options)
		{
			string[] names = null;
			if (options is ExpressionOptions.ExpressionList list)
				names = list.Expressions;
			else if (options is ExpressionOptions.Expressions expressions)
				names = expressions.Requests?.Select(r => r.EvaluatableExpression).ToArray();
			else if (options is ExpressionOptions.NamedExpressions named)
				names = named.Requests?.Select(r => r.EvaluatableExpression).ToArray();
			if (names == null)
				return new EvaluatedValues(_Values);
			return new EvaluatedValues(names.Select(n => _Values.FirstOrDefault(v => v.Name == n)).Where(v => v != null).ToArray());
		}
	}
	#endregion
}
