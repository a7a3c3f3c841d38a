using DravidorDevTools.Editor.Coordinates;

public class DocumentPositionProvider : ITextSource, ITextSelection, ITextCaret, ITextEditing, ITextNavigation
{
	protected readonly EditorDocument4 host;

	private PositionMapper positionMapper;


	public DocumentPositionProvider(EditorDocument4 document)
	{
		this.host = document;
		// The mapper is built once from the document's text object at construction time.
		this.positionMapper = new PositionMapper(document.nd6());
	}

	public SourceCoordinates GetCaretCoordinates()
	{
		return host.wt().zb6();
	}

	public int LineCount => host.nd6().y1();

	public DravidorDevTools.Editor.Interfaces.EditingParameters EditingParameters => host.GetEditingParameters();

	public SourceCoordinates GetCoordinates(int offset)
	{
		return positionMapper.m3y(offset);
	}



	public int GetOffset(SourceCoordinates coordinates)
	{
		return positionMapper.vk7(coordinates);
	}

	public int GetLineOffset(int line)
	{
		return host.nd6().zn5(line).uyo2();
	}

	public string GetText(SourceRange range, bool throwOnError = true)
	{
		try
		{
			return TextExtractor.qn7(host.nd6(), range);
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
