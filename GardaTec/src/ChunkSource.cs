/// <summary>
/// The kind of a run of text or bytes in a view: the flags the editor acts on, the value its
/// colour is looked up by, and a slot where the presenter keeps what it made for the kind.
/// </summary>
public interface ChunkSource
{
	TokenFlags Flags { get; }
	object RawValueForColorMapping { get; }
	object PresenterCache { get; set; }
}
