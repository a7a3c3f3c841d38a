/*
 * Editable text item that raises property-change notifications and carries a settable selection
 * flag.
 */
using Dravidor.GUI.Portable.Lists;
public interface ISelectableItem : IEditableText, IEditableItem, System.ComponentModel.INotifyPropertyChanged
{
	bool IsSelected { get; set; }
}
