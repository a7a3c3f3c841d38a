/// <summary>A document view that the dock manager hosts; the manager tells it the tool window it is shown in.</summary>
public interface DockableDocument
{
	IToolWindow Spot { get; set; }
}
