/// <summary>
/// A search for the places where one symbol is used, named by its full indexable name: the
/// symbol window starts it for the selected symbol (SymbolIndexService.BeginSearch), and the
/// search session lists the files that the index knows for that name.
/// </summary>
public class FileNode : SearchTarget
{
	public readonly IndexableName Name;

	public FileNode(IndexableName name)
	{
		Name = name;
	}

	public override string GetDisplayName() => Name.GetShortName();
}
