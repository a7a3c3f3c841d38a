/// <summary>The kind of a message that a build step reported.</summary>
public enum BuildMessageKind
{
	Comments,
	Info,
	Warning,
	Error,
	FatalError,
}
