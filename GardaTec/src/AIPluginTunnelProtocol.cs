/*
 * Two IInfoProvider implementations yield a DocumentContextItem snapshot. One builds a new item
 * from its stored document path, with null as the second argument, on every call. The other
 * returns the one item it was given, every time.
 */
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Commands;

public class DocumentOutlineProvider : IInfoProvider
{
	private readonly DocumentPath File;

	public DocumentOutlineProvider(DocumentPath file)
	{
		File = file;
	}
	public DocumentPath Document
	{
		get { return File; }
	}

	public DocumentContextItem CreateSnapshot()
	{
		return new DocumentContextItem(Document, null);
	}
}

public class CachedOutlineProvider : IInfoProvider
{
	private readonly DocumentContextItem _Outline;

	public CachedOutlineProvider(DocumentContextItem outline)
	{
		_Outline = outline;
	}

	public DocumentContextItem Outline
	{ get => _Outline; }

	public DocumentContextItem CreateSnapshot()
	{
		return Outline;
	}
}
