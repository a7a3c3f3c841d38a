/*
 * Carries an auto-hide change: the edge now current (or null when cleared), the tab and the action
 * that caused it.
 */
using System;
using System.Windows.Controls;
using Dravidor.DockingFramework.Internal;

class AutoHideChangedEventArgs : EventArgs
{
	public readonly Dock? DockSide;
	public readonly DockableTab Tab;
	public WindowAction Source;

	public AutoHideChangedEventArgs(Dock? position, DockableTab newContents, WindowAction operation)
	{
		DockSide = position;
		Tab = newContents;
		Source = operation;
	}
}
