using System;
using Dravidor.Core.Tools;

/// <summary>
/// The model of a tool window or document view: it raises PropertyChanged for the view, and is
/// disposed when the window closes, so that it lets go of what it subscribed to.
/// </summary>
public abstract class ToolWindowModelBase : NotifyPropertyChangedImpl, IDisposable
{
	protected ToolWindowModelBase()
	{
	}

	/// <param name="scope">The node of the command system the window's commands are registered under.</param>
	protected ToolWindowModelBase(SystematicScope scope)
	{
		Scope = scope;
	}

	/// <summary>The node of the command system the window's commands are registered under, or null.</summary>
	public SystematicScope Scope { get; }

	/// <summary>The same node, under the name IFocusAware gives it (the models that declare IFocusAware).</summary>
	public SystematicScope SystematicNode => Scope;

	protected void Notify(string propertyName) => OnPropertyChanged(propertyName);

	/// <summary>The base holds nothing to release; models that subscribe to events override this.</summary>
	public virtual void Dispose()
	{
	}
}
