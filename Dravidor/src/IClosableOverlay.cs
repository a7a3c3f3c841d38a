using System;

/// <summary>Raised by <paramref name="sender"/> when a state of it changed.</summary>
public delegate void ChangeEventHandler<TSender>(TSender sender, EventArgs e);

/// <summary>
/// Content that a host (the editor, for an overlay tied to a line) shows over its own: the host
/// shows PresentableControl, tells the content when it is shown and hidden, and closes it when it
/// asks through RequestingClose.
/// </summary>
public interface IClosableOverlay
{
	object PresentableControl { get; }
	void OnIsDisplayedChanged(bool isDisplayed);
	event ChangeEventHandler<IClosableOverlay> RequestingClose;
}
