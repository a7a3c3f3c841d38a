using System;
using Dravidor.Core.Tools;

/// <summary>
/// The model of a tool window or document view: it raises PropertyChanged for the view, and is
/// disposed when the window closes, so that it lets go of what it subscribed to.
/// </summary>
public abstract class ToolWindowModelBase : NotifyPropertyChangedImpl, IDisposable
{
	/// <summary>The base holds nothing to release; models that subscribe to events override this.</summary>
	public virtual void Dispose()
	{
	}
}
