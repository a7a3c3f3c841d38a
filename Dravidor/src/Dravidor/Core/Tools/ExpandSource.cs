namespace Dravidor.Core.Tools
{
    /// <summary>
    /// What expanded or collapsed a tree node, so that a node can tell a click from its own update.
    /// </summary>
    public enum ExpandSource
    {
        Default,
        None = Default,
        NoChange,
        UserInteraction,
        User = UserInteraction,
        ByUser = UserInteraction,
        Programmatic,
        Code = Programmatic,
        SetProperty,
        GUIThunk,
        DocumentGUI,
    }
}
