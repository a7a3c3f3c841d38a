/*
 * Contract for an editable text list item that also carries a settable relative-paths flag, with
 * change notification.
 */
using System.ComponentModel;
using Dravidor.GUI.Portable.Lists;

namespace Dravidor.GUI.Portable.FilesAndLists;

public interface IExpandableListEditorFolderWithRelFlagItem : IEditableText, IEditableItem, INotifyPropertyChanged
{
    bool RequestRelativePaths { get; set; }
}
