using System;
using System.Collections.Generic;
using System.Text;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The contents of a file as its bytes (UTF-8), turning byte offsets (as tools outside the IDE
/// report them) into the editor's line/column coordinates.
/// </summary>
public class FileContents
{
	static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };

	readonly byte[] _Bytes;
	int[] _LineStarts;

	public FileContents(byte[] bytes)
	{
		_Bytes = bytes ?? Array.Empty<byte>();
	}

	/// <summary>The contents of a text (kept as its UTF-8 bytes, so offsets in bytes work as for a file).</summary>
	public FileContents(string text)
		: this(Encoding.UTF8.GetBytes(text ?? ""))
	{
		_Text = text ?? "";
	}

	string _Text;

	public int Length => _Bytes.Length;

	/// <summary>A line of the text: its characters (without the line break) and where it starts in the text, in characters.</summary>
	public readonly struct LineSegment2
	{
		public readonly string FirstTokenCode;
		public readonly int ExtraIndexesSum;

		public LineSegment2(string text, int start)
		{
			FirstTokenCode = text;
			ExtraIndexesSum = start;
		}

		public override string ToString() => FirstTokenCode;
	}

	/// <summary>The lines of the text, first to last ("\r\n" and "\n" both end a line).</summary>
	public IEnumerable<LineSegment2> Lines()
	{
		string text = _Text ??= Encoding.UTF8.GetString(_Bytes).TrimStart('\uFEFF');
		int start = 0;
		while (true)
		{
			int end = text.IndexOf('\n', start);
			if (end < 0)
			{
				yield return new LineSegment2(text.Substring(start), start);
				yield break;
			}
			int lineEnd = end > start && text[end - 1] == '\r' ? end - 1 : end;
			yield return new LineSegment2(text.Substring(start, lineEnd - start), start);
			start = end + 1;
		}
	}

	/// <summary>A position with a length: a byte offset and byte count, or the coordinates and character count it was turned into.</summary>
	public readonly struct TextPair<TPosition, TLength>
	{
		public readonly TPosition Span;
		public readonly TLength Length;

		public TextPair(TPosition span, TLength length)
		{
			Span = span;
			Length = length;
		}

		public override string ToString() => $"{Span} (+{Length})";
	}

	/// <summary>
	/// Turns byte ranges into coordinates: for each range its start as (zero-based) line and column
	/// (in characters), with the range's length in characters, paired with the tag at the same
	/// index of <paramref name="tags"/> (the default when there are no tags). Offsets outside the
	/// file are clamped to it.
	/// </summary>
	public List<(TextPair<SourceCoordinates, int>, T)> ConvertOffsetRangesToCoordinates<T>(IReadOnlyList<TextPair<int, int>> ranges, MatchMode mode, IReadOnlyList<T> tags)
	{
		var result = new List<(TextPair<SourceCoordinates, int>, T)>(ranges?.Count ?? 0);
		if (ranges == null)
			return result;
		for (int i = 0; i < ranges.Count; i++)
		{
			int start = Clamp(ranges[i].Span);
			int end = Clamp(ranges[i].Span + Math.Max(0, ranges[i].Length));
			T tag = tags != null && i < tags.Count ? tags[i] : default(T);
			result.Add((new TextPair<SourceCoordinates, int>(ToCoordinates(start), Encoding.UTF8.GetCharCount(_Bytes, start, end - start)), tag));
		}
		return result;
	}

	/// <summary>The line and column of a byte offset (the byte-order mark, if any, takes no column).</summary>
	public SourceCoordinates ToCoordinates(int offset)
	{
		offset = Clamp(offset);
		int[] lineStarts = GetLineStarts();
		int line = Array.BinarySearch(lineStarts, offset);
		if (line < 0)
			line = ~line - 1;
		int lineStart = lineStarts[line];
		if (line == 0 && HasBom)
			lineStart = Math.Min(offset, Utf8Bom.Length);
		return new SourceCoordinates(line, Encoding.UTF8.GetCharCount(_Bytes, lineStart, offset - lineStart));
	}

	bool HasBom => _Bytes.Length >= 3 && _Bytes[0] == Utf8Bom[0] && _Bytes[1] == Utf8Bom[1] && _Bytes[2] == Utf8Bom[2];

	int Clamp(int offset) => Math.Max(0, Math.Min(offset, _Bytes.Length));

	int[] GetLineStarts()
	{
		if (_LineStarts == null)
		{
			var starts = new List<int> { 0 };
			for (int i = 0; i < _Bytes.Length; i++)
				if (_Bytes[i] == (byte)'\n')
					starts.Add(i + 1);
			_LineStarts = starts.ToArray();
		}
		return _LineStarts;
	}
}
