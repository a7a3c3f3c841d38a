using System;
using System.Text;

/// <summary>Turns the bytes of a file into text, telling the encoding it found, so a save writes the same encoding back.</summary>
public interface ITextSource2
{
	string Decode(byte[] data, out Encoding encoding);

	/// <summary>The encoding of new files and of files whose encoding was not detected.</summary>
	Encoding GetDefaultEncoding();
}

/// <summary>
/// Decodes the files the IDE opens: a byte order mark names the encoding (UTF-8, UTF-16 LE/BE,
/// UTF-32 LE); without one the text is read as UTF-8 when it is valid UTF-8, else in the Latin-1
/// code page (every byte is a character, so nothing is lost). New files are UTF-8 without a mark.
/// </summary>
public class DefaultParser : ITextSource2
{
	static readonly Encoding Utf8NoMark = new UTF8Encoding(false);
	static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);

	public Encoding GetDefaultEncoding() => Utf8NoMark;

	public string Decode(byte[] data, out Encoding encoding)
	{
		data = data ?? Array.Empty<byte>();
		int mark = DetectMark(data, out encoding);
		if (encoding != null)
			return encoding.GetString(data, mark, data.Length - mark);
		try
		{
			var text = Utf8Strict.GetString(data);
			encoding = Utf8NoMark;
			return text;
		}
		catch (DecoderFallbackException)
		{
			encoding = Encoding.Latin1;
			return encoding.GetString(data);
		}
	}

	static int DetectMark(byte[] data, out Encoding encoding)
	{
		if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
		{
			encoding = new UTF8Encoding(true);
			return 3;
		}
		if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0 && data[3] == 0)
		{
			encoding = new UTF32Encoding(false, true);
			return 4;
		}
		if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
		{
			encoding = new UnicodeEncoding(false, true);
			return 2;
		}
		if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
		{
			encoding = new UnicodeEncoding(true, true);
			return 2;
		}
		encoding = null;
		return 0;
	}
}

/// <summary>
/// A link on a line of an editor (a reference in a prompt, a link of a trace comment): where it
/// starts and ends (anchors that follow edits) and its token kind, whose colour it is drawn in.
/// LinkHighlighter underlines the links of the lines it lays out and passes clicks on.
/// </summary>
public interface ReferenceArgs
{
	LineSegment3 Start { get; }
	LineSegment3 End { get; }
	ChunkSource Tag { get; }
}
