/*
 * Holds a selectable file entry value and adds Dispatcher.Post shortcuts for Avalonia UI code.
 */
using System;

using Avalonia.Controls;
using Avalonia.Threading;

public struct ControlFileEntry
{
    public string Name;
    public readonly string Folder;
    public bool IsSelected;

    public ControlFileEntry(Control owner, string folder)
    {
        // Resetting the whole struct first assigns every field, leaving Name null and IsSelected
        // false; owner is ignored.
        this = default(ControlFileEntry);
        Folder = folder;
    }
}

public static class DispatcherExtensions
{
    public static void PostAction(this Dispatcher dispatcher, Action action)
    {
        dispatcher.Post(action, default(DispatcherPriority));
    }

    public static void PostAction(this Dispatcher dispatcher, Action action, DispatcherPriority priority)
    {
        dispatcher.Post(action, priority);
    }
}
