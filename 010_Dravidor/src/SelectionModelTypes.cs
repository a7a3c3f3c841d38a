using System;

// The types that the selection-state interfaces (IStateNode, ISettingsNode) are declared with.

/// <summary>Tells that items were added to or removed from a list, from the index given.</summary>
public class ListChangeEventArgs : EventArgs
{
    public ListChangeEventArgs(int index) => Index = index;

    public int Index { get; }
}

/// <summary>The item that a navigation goes to, by its index.</summary>
public struct NavigationTarget
{
    public int Index;
}

/// <summary>A request for the items shown in a viewport: the first item and how many fit.</summary>
public struct ViewportRequest
{
    public int First;
    public int Count;
}

/// <summary>The items shown in a viewport, from First, Count of them.</summary>
public struct VisibleItemRange
{
    public int First;
    public int Count;
}
