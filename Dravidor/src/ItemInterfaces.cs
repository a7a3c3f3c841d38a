using System.ComponentModel;
using Dravidor.GUI.Portable.Lists;

public interface ICheckableItem
{
    object Value { get; }
    bool IsChecked { get; set; }
}

// In a namespace of its own: GardaTec has a global IEditableItem of another shape.
namespace Dravidor.GUI.Portable.Lists
{
    public interface IEditableItem : INotifyPropertyChanged
    {
        bool IsEditing { get; }
    }
}

public interface IEditableText : IEditableItem, INotifyPropertyChanged
{
    string Text { get; set; }
}

/// <summary>
/// Flag is stored next to the editable text, as in the flag list types.
/// </summary>
public interface IEditableFlagItem : IEditableText, IEditableItem, INotifyPropertyChanged
{
    bool Flag { get; set; }
}

public interface ICollectionItemFactory : INotifyPropertyChanged
{
    /// <summary>
    /// This creates a new item to add to an editable collection.
    /// </summary>
    object CreateItem();
}

public interface IValueFactory
{
    object CreateValue();
}
