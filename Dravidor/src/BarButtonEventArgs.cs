/*
 * Carries a bar button, an integer index and an IDialogButton state as read-only fields for event
 * handlers.
 */
using System;
using Dravidor.GUI.Portable.Controls.Basic;

public class BarButtonEventArgs : EventArgs
{
    public readonly CommonBarButton Button;
    public readonly int Index;
    public readonly IDialogButton State;

    public BarButtonEventArgs(CommonBarButton button, int index, IDialogButton state)
    {
        Button = button;
        Index = index;
        State = state;
    }
}
