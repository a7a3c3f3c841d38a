/*
 * Keeps an ordered, editable list of command-line actions, wrapping each CommandLineAction of a
 * SimpleCustomActionList in an EditableCommandLineActionWrapper. Add, remove and move act on the
 * selected entry and set the unsaved flag, which wrapper edits also set through MarkUnsaved.
 * ToCustomActionList converts the wrappers back into a SimpleCustomActionList and by default
 * clears that flag.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using DravidorDevTools.Commands;
using Dravidor.Core.Tools;
using Dravidor.IDE.FolderBasedProject.GUI.Auxiliary;

public class CommandActionList : NotifyPropertyChangedImpl
{
    private EditableActionBase selectedAction;
    bool hasUnsavedChanges;

    public ObservableCollection<EditableActionBase> EditableActions { get; }
    public EditableActionBase SelectedAction { get => selectedAction; set { selectedAction = value; OnPropertyChanged(nameof(SelectedAction)); } }

    public event EventHandler ListChanged;


    public void RaiseListChanged()
    {
        ListChanged?.Invoke(this, EventArgs.Empty);
    }

    public CommandActionList(SimpleCustomActionList actions)
    {
        EditableActions = new ObservableCollection<EditableActionBase>();
        // A null source gives an empty list. Entries that TryWrap turns into null are left out, so
        // ToCustomActionList does not write them back.
        foreach (var w in actions ?? new SimpleCustomActionList())
        {
            var wg = TryWrap(w);
            if (wg != null)
                EditableActions.Add(wg);
        }
    }

    EditableCommandLineActionWrapper TryWrap(CustomActionBase action) => action is CommandLineAction cmd ? new EditableCommandLineActionWrapper(this, cmd) : null;

    public SimpleCustomActionList ToCustomActionList(bool markSaved = true)
    {
        var rt = new SimpleCustomActionList(EditableActions.ToArray().Select(w => w.ToCustomAction()).ToArray());
        if(markSaved)
           HasUnsavedChanges = false;
        return rt;
    }

    /// <summary>
    /// The notification is raised under the name "IsUnsaved", and ProjectCommandsModel matches that
    /// exact string, so both sides must change together.
    /// </summary>
    public bool HasUnsavedChanges { get => hasUnsavedChanges; private set { hasUnsavedChanges = value; OnPropertyChanged("IsUnsaved"); } }

    internal EditableCommandLineActionWrapper AddNewAction(CommandLineAction action = null)
    {
        var w = new EditableCommandLineActionWrapper(this, action ?? new CommandLineAction());
        EditableActions.Add(w);
        SelectedAction = w;
        HasUnsavedChanges = true;
        RaiseListChanged();
        return w;
    }

    internal void RemoveSelectedAction()
    {
        var w = SelectedAction;
        if (w != null)
        {
            var i = EditableActions.IndexOf(w);
            if (i < 0)
                return;
            EditableActions.RemoveAt(i);
            // Selection goes to what TryGet returns for the freed index, otherwise to the last
            // remaining entry, and becomes null once the list is empty.
            SelectedAction = EditableActions.TryGet(i) ?? EditableActions.LastOrDefault();
            HasUnsavedChanges = true;
        }
    }

    internal void MoveSelectedAction(int delta)
    {
        var w = SelectedAction;
        if (w != null)
        {
            var i = EditableActions.IndexOf(w);
            if (i < 0)
                return;
            // Example: i = 2 and delta = -1 give ni = 1. A target outside 0..Count-1 leaves the
            // list unchanged. Because ni < Count before the removal, ni is at most the reduced
            // Count, which is a valid Insert index.
            var ni = i + delta;
            if (ni >= 0 && ni < EditableActions.Count)
            {
                EditableActions.RemoveAt(i);
                EditableActions.Insert(ni, w);
                // Reassigning the selection raises SelectedAction again, so listeners see that the
                // moved item is still selected.
                SelectedAction = w;
                HasUnsavedChanges = true;

            }
        }
    }

    internal void MarkUnsaved()
    {
        HasUnsavedChanges = true;
    }
}
