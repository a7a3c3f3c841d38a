/*
 * Event arguments that carry an integer value and a flag that handlers set to cancel.
 */
using System;

public class CancelableEventArgs : EventArgs
{
    public int Value { get; set; }
    public bool IsCanceled { get; set; }

    public CancelableEventArgs()
    {
    }
}
