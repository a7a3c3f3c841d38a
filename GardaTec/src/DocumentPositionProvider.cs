/*
 * Answers position and text queries for an editor document by passing them to the host document's
 * view and text buffer. Conversions between offsets and coordinates go through one PositionMapper,
 * while line starts, text ranges and line info are read from the buffer or host on each call.
 */
using DravidorDevTools.Editor.Coordinates;

public class DocumentPositionProvider : ITextSource, ITextSelection, ITextCaret, ITextEditing, ITextNavigation
{
	protected readonly EditorDocument4 host;

	private PositionMapper positionMapper;


	public DocumentPositionProvider(EditorDocument4 document)
	{
		this.host = document;
		// The mapper is built once from the document's text object at construction time.
		this.positionMapper = new PositionMapper(document.GetTextBuffer());
	}

	public SourceCoordinates GetCaretCoordinates()
	{
		return host.GetView().GetCaret();
	}

	public int LineCount => host.GetTextBuffer().GetLineCount();

	public DravidorDevTools.Editor.Interfaces.EditingParameters EditingParameters => host.GetEditingParameters();

	public SourceCoordinates GetCoordinates(int offset)
	{
		return positionMapper.GetCoordinates(offset);
	}



	public int GetOffset(SourceCoordinates coordinates)
	{
		return positionMapper.GetOffset(coordinates);
	}

	public int GetLineOffset(int line)
	{
		return host.GetTextBuffer().GetLine(line).StartOffset;
	}

	public string GetText(SourceRange range, bool throwOnError = true)
	{
		// When throwOnError is false, any exception from the extraction is caught and null is
		// returned instead, so callers must check for null.
		try
		{
			return TextExtractor.GetText(host.GetTextBuffer(), range);
		}
		catch when (!throwOnError)
		{
			return null;
		}
	}

	public LineInfo GetLineInfo(SourceCoordinates coordinates)
	{
		return host.GetTextLocation(coordinates, default(TextLocationFlags)).GetLineInfo();
	}
}
