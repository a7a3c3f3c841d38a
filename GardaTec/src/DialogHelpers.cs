/*
 * Forwards a titled list selection request to ListBasedSelectionDialog.Run and returns the item it
 * yields.
 */
using Dravidor.Core.Tools;
using GardaTec;
using GardaTec.Dialogs;

public static class DialogHelpers
{
    public static T SelectFromList<T>(ErrorReporter2 owner, string title, string message, T[] items) where T : class, IIconTextItem
    {
        return ListBasedSelectionDialog.Run<T>(owner, title, message, items);
    }
}
