/*
 * Gives dialog code an IMessageBox that forwards questions to an AppHost's MessageDisplay. The
 * host is either given directly or found from a control and then cached. NativeHandlesEventArgs
 * carries native handles with a settable cookie.
 */
using System;
using Dravidor.GUI.Portable.Dialogs;
using Avalonia.Controls;
using Dravidor.GUI.Portable.Abstractions;
using Avalonia.Interactivity;
using Dravidor.Core.Settings;


public class NativeHandlesEventArgs : EventArgs
{
	public readonly nint[] Handles;
	public nint Cookie;

	public NativeHandlesEventArgs(nint[] messages, nint result)
	{
		Handles = messages;
		Cookie = result;
	}
}

public class MessageBoxService : IMessageBox
{
	private AppHost host;
	private Control control;
	public ActionScheduler Scheduler
	{
		get => host?.Scheduler ?? AppHost.FindHost(control)?.Scheduler;
	}

	public MessageBoxService(Control source) => control = source;

	public MessageBoxService(AppHost source) => host = source;

	/// <summary>
	/// Returns null when no host can be found for the control.
	/// </summary>
	public bool? Ask(string message)
		=> (host ??= AppHost.FindHost(control))?.Messages?.Ask(message, CommonMessageBoxImageType.Question);

	/// <summary>
	/// Throws OperationCanceledException when no host or message display is available.
	/// </summary>
	public bool AskYesNo(ref YesNoAsk val, string s)
		=> (host ??= AppHost.FindHost(control))?.Messages?.AskYesNo(ref val, s) ?? throw new OperationCanceledException();
}
