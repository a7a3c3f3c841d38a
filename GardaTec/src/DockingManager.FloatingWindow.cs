/*
 * Describes a dock host shown as its own window: it takes its position and size from a rectangle,
 * saves its settings and main contents into a layout element, and swaps its main contents on
 * replacement. State changes reach listeners through StateChanged2. After a drag changes its dock
 * state, that event is raised while lockCount is held one higher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.DockingFramework;
using Dravidor.DockingFramework.Internal;

internal class AuxiliaryWindow2 : DockHost
{
	public AuxiliaryWindow2(DockManager manager, Rect rect, bool isToolWindow) : base(manager, isToolWindow)
	{
		Top = rect.Top;
		Left = rect.Left;
		Width = rect.Width;
		Height = rect.Height;
	}

	public bool IsToolWindow => IsDocumentHost;

	/// <summary>
	/// The window that showed this host has closed: its tabs are told (unless a drag holds the
	/// host) and the manager lets go of it.
	/// </summary>
	internal void OnWindowClosed() => RaiseStateChanged();

	public override DockLayout.Element BuildLayout(LayoutNameRegistry registry)
	{
		// Null Settings or MainContents leave State or Contents null in the saved element.
		return new DockLayout.AuxiliaryWindow()
		{
			State = Settings?.SaveState(),
			Contents = MainContents?.BuildLayout(registry),
			IsToolWindow = IsDocumentHost
		};
	}

	internal override bool ReplaceChild(DockElement source, DockElement replacement)
	{
		// Only the main contents are matched here; any other child goes to the base host.
		if (MainContents == source)
		{
			MainContents = replacement;
			return true;
		}
		return base.ReplaceChild(source, replacement);
	}

	#region State and State-related events

	PanelState _State;
	public PanelState State
	{
		get => _State;
		set
		{
			_State = value;
			OnPropertyChanged(nameof(State));
		}
	}

	public event EventHandler<WindowEventArgs> StateChanged2;

	internal override void ApplyDockState(DockContext context, DockElement producerElement, DockableTab tab, bool isDragOperation)
	{
		base.ApplyDockState(context, producerElement, tab, isDragOperation);

		// A drag raises the state event through the counted path; other dock changes raise nothing
		// here.
		if (isDragOperation)
			NotifyStateChanged(false);
	}

	internal void NotifyStateChanged(bool raiseDirectly = true)
	{
		if (raiseDirectly)
		{
			RaiseStateChanged(new WindowEventArgs.StateUpdateEventArgs());
			return;
		}
		// The finally block restores lockCount even if a handler throws.
		try
		{
			lockCount++;
			RaiseStateChanged(new WindowEventArgs.StateUpdateEventArgs());
		}
		finally
		{
			lockCount--;
		}
	}

	internal void RaiseStateChanged(WindowEventArgs args) => StateChanged2?.Invoke(this, args);

	#endregion

	public enum PanelState
	{
		Normal = 0,
		Minimized = 1,
	}
}

public abstract class WindowEventArgs : EventArgs
{
	protected WindowEventArgs() { }

	public class StateUpdateEventArgs : WindowEventArgs
	{
		public StateUpdateEventArgs() { }
	}

	public class StateResetEventArgs : WindowEventArgs
	{
		public StateResetEventArgs() { }
	}
}
