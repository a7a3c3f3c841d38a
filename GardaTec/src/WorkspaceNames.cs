/// <summary>
/// Exposes one shared tag string through a public static field.
/// </summary>
public static class WorkspaceNames
{
    public static string WorkspaceTag = "<workspace>";
}
