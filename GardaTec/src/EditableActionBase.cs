/*
 * Abstract base for one editable list entry; subclasses report their edits to the owning
 * CommandActionList through ownerList.
 */
using Dravidor.Core.Tools;
using DravidorDevTools.Commands;

public abstract class EditableActionBase : NotifyPropertyChangedImpl
{
    protected CommandActionList ownerList;
    public abstract bool IsEnabled { get; set; }
    public abstract string Summary { get; }

    public EditableActionBase(CommandActionList owner) => ownerList = owner;


    public abstract CustomActionBase ToCustomAction();
}
