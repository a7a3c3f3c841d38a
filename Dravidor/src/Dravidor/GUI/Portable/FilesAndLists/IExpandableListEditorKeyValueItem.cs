/*
 * Contract for an editable list item holding a settable key and value, with change notification.
 */
using System.ComponentModel;
using Dravidor.GUI.Portable.Lists;

namespace Dravidor.GUI.Portable.FilesAndLists;

public interface IExpandableListEditorKeyValueItem : IEditableItem, INotifyPropertyChanged
{
    string Key { get; set; }
    string Value { get; set; }
}
