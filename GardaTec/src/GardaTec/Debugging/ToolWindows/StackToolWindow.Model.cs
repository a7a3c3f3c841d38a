using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	// The fields of the call stack window's model (its constructor is in StackToolWindow.cs, as
	// the workbench calls it: `new StackToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null),
	// _Controller.core.Debugger.StackProvider, _Controller.core.Workspace)`).
	public partial class StackToolWindow
	{
		public partial class ModelImpl
		{
			readonly IWorkspaceContext _Host;
			readonly SourceTargetResolver _Locator;
			readonly StackToolWindow _Control;
			readonly PreferenceStore<CallStackPreferences> _Preferences;
			DebugThread2 _CurrentThread;
			SourceFrameViewModel[] _AllWrappers;
			SourceFrameViewModel[] _FilteredFrames;
			SourceFrameViewModel _SelectedFrame;
			string _FrameFilter;
			bool _IsVisible, _IsStale;
			StatusReport _ReportedStatus;
			StackStatusKind _LastReportedKind;
			DateTime _LastStatusChangeTime;
			PollingTimer _UpdateTimer;

			/// <summary>What the debugger's views (locals, autos, threads) are opened through.</summary>
			public DebuggerUI GUI { get; }

			/// <summary>What the status line last showed: the stack as it is, stale while running, or loading.</summary>
			enum StackStatusKind
			{
				Normal,
				Stale,
				Progress,
			}

			public partial class PreferencesModel
			{
				readonly ModelImpl _Model;
				readonly PreferenceStore<CallStackPreferences> _Preferences;
				readonly IPageCollectionSource<WorkspaceLevelDebugPreferences> _WorkspacePreferences;
				bool _UnwindPastMain;

				/// <summary>Loads the details of the frames on screen, and drops them for the others.</summary>
				public FrameTracker<SourceFrameViewModel> Tracker { get; }
			}
		}
	}
}

/// <summary>
/// Keeps track of the items a list shows on screen and tells, through its callback, which are shown
/// (true) and which stopped being (false), so that their details are loaded only while seen. While
/// inactive (the window hidden), every item counts as not shown.
/// </summary>
public class FrameTracker<T> where T : class
{
	readonly Action<T, bool> _ApplyVisibility;
	readonly HashSet<T> _Presented = new HashSet<T>();
	bool _IsActive;

	public FrameTracker(Action<T, bool> applyVisibility)
	{
		_ApplyVisibility = applyVisibility;
	}

	/// <summary>Starts (true) or stops following the shown items; stopping tells that none is shown.</summary>
	public void SetActive(bool active)
	{
		if (_IsActive == active)
			return;
		_IsActive = active;
		foreach (var item in _Presented)
			_ApplyVisibility(item, active);
	}

	/// <summary>The items now on screen: those that left are told so, the new ones too.</summary>
	public void SetPresentedItems(T[] items)
	{
		var now = new HashSet<T>(items ?? Array.Empty<T>());
		foreach (var old in _Presented)
			if (!now.Contains(old) && _IsActive)
				_ApplyVisibility(old, false);
		foreach (var item in now)
			if (!_Presented.Contains(item) && _IsActive)
				_ApplyVisibility(item, true);
		_Presented.Clear();
		_Presented.UnionWith(now);
	}

	/// <summary>Tells every shown item again (the details to load for them changed).</summary>
	public void Refresh()
	{
		foreach (var item in _Presented)
			_ApplyVisibility(item, _IsActive);
	}
}
