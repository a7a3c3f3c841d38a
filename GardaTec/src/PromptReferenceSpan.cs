/*
 * Wraps one tokenized span of prompt text that names a reference. The constructor keeps the
 * reference and its tag data, then asks the line to create start and end anchors at the given
 * offsets, owned by this span.
 */
using ObroVex.Session;

public class PromptReferenceSpan : AnchorOwnerBase, IHighlightMarker, ReferenceArgs
{
	private readonly PromptBasedReference _Reference;
	private readonly LineSegment3 _Start;
	private readonly LineSegment3 _End;
	private readonly ChunkSource _Tag;

	public PromptBasedReference Reference => _Reference;
	public LineSegment3 Start => _Start;
	public LineSegment3 End => _End;
	public ChunkSource Tag => _Tag;

	public PromptReferenceSpan(PromptBasedReference reference, LineTokenizedEventArgs line, int startOffset, int endOffset, ChunkSource tag)
	{
		_Reference = reference;
		_Tag = tag;
		_Start = line.CreateAnchor(startOffset, AnchorKind.Start, this);
		_End = line.CreateAnchor(endOffset, AnchorKind.End, this);
	}
}
