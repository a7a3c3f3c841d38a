/// <summary>
/// The theme colours of the debugger's expression views: a value as it is, one that changed
/// since the last stop, and one that could not be evaluated.
/// </summary>
public enum DebugExpressionColor
{
	Normal,
	Changed,
	Error,
}

/// <summary>
/// The highlight colours of the references of the symbol under the caret: where it is defined,
/// where it is read and where it is written.
/// </summary>
public enum CodeReferenceHighlightKind
{
	Definition,
	Read,
	Write,
}
