/*
 * Watches a control's visibility until an AppHost can be found through its window, then raises
 * Changed once with that host.
 */
using System;
using Avalonia.Platform.Storage;
using Dravidor.GUI.Portable.Dialogs;
using Avalonia.Controls;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.SimpleMessageBox;
using Dravidor;
using System.Diagnostics.CodeAnalysis;

public class VisibilityTracker
{
	private AppHost host;
	public AppHost Host
	{
		get => host;
		private set => host = value;
	}

	public event Dravidor.Core.Tools.TypedEventHandler<VisibilityTracker, AppHost> Changed;

	public VisibilityTracker(Control source)
	{
		PortableSimpleControl.MonitorVisibility(source, vis =>
		{
			if (Host == null)
			{
				Host = AppHost.FindHost(source, false);
				if (Host != null)
					Changed?.Invoke(this, Host);
			}
		});
	}

	/// <summary>
	/// The action runs now if the host is already known, or through Changed later. Either way it
	/// runs at most once, because Changed is raised only when Host first becomes non-null.
	/// </summary>
	public static void WhenHostAvailable(Control source, Action<AppHost> action)
	{
		var thing = new VisibilityTracker(source);
		if (thing.Host!= null)
		{
			action(thing.Host);
		}
		thing.Changed += (x, y) => action(y);
	}

	public void ReportException(Exception ex)
	{
		Host?.ReportException(ex);
	}

}
