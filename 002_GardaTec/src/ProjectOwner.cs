/// <summary>The workspace as the services that work on it see it: its documents, its commands and its debugger.</summary>
public interface ProjectOwner
{
	IDocumentHost2 DocumentHost { get; }
	CommandCollection Commands { get; }
	DebuggerSession DebugSession { get; }
}
