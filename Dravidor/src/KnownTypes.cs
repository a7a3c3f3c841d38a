/*
 * Shared GUI contracts: progress, logging and abort reporting for drop tasks, display and toggle
 * enums, control text access, and an observable item selector.
 */
using Avalonia.Controls;
using System;
using System.Collections.ObjectModel;
using System.Threading;

public interface IDropContext : IGuiDispatcher
{
	void ReportTaskProgress(string text = null);
	/// <summary>
	/// Overload with done and total counts; text defaults to null in both overloads.
	/// </summary>
	void ReportTaskProgress(long done, long total, string text = null);
	int CurrentStage { get; set; }
	void SkipCurrentTask();
	void ReportTaskCompletion(bool success);
	void FlagTaskAsSkipped(int taskIndex);
	void AppendLogLine(string line);
	bool IsAborted { get; }
	/// <summary>
	/// ThreadStart handlers take no arguments and return nothing.
	/// </summary>
	event ThreadStart Aborted;
	bool ThrowIfCanceled { get; set; }
}

public enum ProgressDisplayMode
{
	Hidden = 0,
	Visible = 1,
}

// In a namespace of its own: GardaTec has a global ToggleState2 of another shape.
namespace Dravidor.GUI.Portable.Dialogs
{
    public enum ToggleState2
    {
    	Off = 0,
    	On = 1,
    	FORWARD = 2,
    	BACKWARD = 3,
    }
}

public interface IControlTextAccessor
{
	string GetControlText(Control control);
	void SetControlText(Control control, string text);
}

public interface IItemSelector
{
	/// <summary>
	/// ObservableCollection raises change events on additions and removals; the current item is
	/// read separately through GetCurrentItem, with SelectionChanged signalling when it changes.
	/// </summary>
	ObservableCollection<ILockable> Items { get; }
	ILockable GetCurrentItem();
	event Action SelectionChanged;
}
