using System;
using Dravidor.Core.Tools;

public interface IStateNode
{
    ISettingsNode Context { get; }
    object Payload { get; }
    bool IsDirty { get; }
    /// <summary>
    /// This returns a node for the given flag rather than changing this one.
    /// </summary>
    IStateNode WithFlag(bool flag);
    ISubscope OpenChild(OpenMode mode, string name);
    /// <summary>
    /// The transaction is IDisposable; Rollback undoes changes made through it.
    /// </summary>
    ITransaction CreateTransaction();
}

public interface ISubscope : IDisposable
{
    IStateNode OpenScope();
}

public interface ITransaction : IDisposable
{
    /// <summary>
    /// This returns false if the node cannot be entered.
    /// </summary>
    bool TryEnter(IStateNode node, bool flag);
    void ApplyFilter(IStateNode node, Predicate<object> filter, bool flag);
    bool Exists(IStateNode node);
    void Rollback();
    object[] Items { get; }
}

public interface ISettingsNode
{
    int Count { get; }
    event TypedEventHandler<ISettingsNode, ListChangeEventArgs> ValueChanged;
    IStateNode Resolve(NavigationTarget target);
    /// <summary>
    /// This returns the items visible for the requested viewport.
    /// </summary>
    VisibleItemRange Lookup(ViewportRequest request);
}

public enum OpenMode
{
    Read,
    Write,
}

// In a namespace of its own: GardaTec has a global ItemState of another shape.
namespace Dravidor.GUI.Portable
{
    public enum ItemState
    {
        Idle,
        Pending,
        Loading,
        Loaded,
        Failed,
        Cancelled,
        Expired,
        Stale,
    }
}

public enum SelectionMode
{
    None,
    Single,
}

// In a namespace of its own: GardaTec has a global ToggleState of another shape.
namespace Dravidor.GUI.Portable
{
    public enum ToggleState
    {
        Off,
        On,
    }
}

public enum ExpandState
{
    Collapsed,
    Expanded,
}
