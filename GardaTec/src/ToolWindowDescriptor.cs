/// <summary>
/// Groups the controller, dock location, window key and title used to create a tool window. It
/// resolves named child scopes under the controller's tool-window node, through AddChild in GetNode
/// and ErrorReporter.CreateChild in ResolveNode.
/// </summary>
public struct ToolWindowDescriptor
{
    public readonly MainController Ide;
    public readonly Dravidor.DockingFramework.DockableObjectLocation Location;
    public Dravidor.IDE.GUI.Root.ToolWindowKey WindowKey;
    public readonly string Title;
    public ToolWindowDescriptor(MainController ide, Dravidor.DockingFramework.DockableObjectLocation location, Dravidor.IDE.GUI.Root.ToolWindowKey toolWindowType, string title)
    {
        Ide = ide;
        Location = location;
        WindowKey = toolWindowType;
        Title = title;
    }

    public SystematicScope GetNode(string path)
        => Ide.toolWindows.SystematicNode.AddChild(path, null);

    public SystematicScope ResolveNode(string path)
            => ErrorReporter.CreateChild(Ide.toolWindows.SystematicNode, path);
}
