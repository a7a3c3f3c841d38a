/*
 * Carries whether a layout change inserts tabs, the affected tabs, and handler-settable
 * IsCancelled and IsEnabled flags.
 */
using System;

public class LayoutChangedEventArgs : EventArgs
{
	public readonly bool IsInsertion;
	public readonly IDockableTab[] Elements;
	public bool IsCancelled;
	public bool IsEnabled = true;

	public LayoutChangedEventArgs(bool isInsertion, IDockableTab[] elements)
	{
		IsInsertion = isInsertion;
		Elements = elements;
	}
}
