/*
 * Tracks breakpoints by document line and, for disassembly lines, by instruction address, and
 * turns a found breakpoint into an editable view model. The outer class creates one
 * DocumentBreakpointLocation per tracked document and owns a single BreakpointRegistry for address
 * lines. Both answer Find with a BreakpointStateSummary and Resolve with an item for that summary.
 * An address entry stays registered until the handle returned on adding it is disposed, and every
 * add and effective removal raises Changed. The view model copies a breakpoint's state, condition
 * and recording when built and writes edits back only in Apply.
 */
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;
using static DravidorDevTools.Debugging.BasicBreakpointConfiguration;
using DravidorDevTools.Documents;

public class BreakpointLocations : DocumentLineTracker
{
	private PreferenceStore<BreakpointPreferences> _preferences;
	public readonly BreakpointRegistry Registry;

	public BreakpointLocations(MainWorkspace workspace) : base(workspace)
	{
		// The preference store is fetched once and shared with every view model; a PreferencesFile
		// that is not a PreferenceProvider makes this cast throw InvalidCastException.
		_preferences = ((PreferenceProvider)workspace.PreferencesFile).GetPreferences<BreakpointPreferences>();
		// The registry gets this instance so that its view models read the same preference store
		// through _owner.
		Registry = new BreakpointRegistry(this);
	}

	internal void SetEnabledFromState(DisplayMode mode)
	{
		// Normal turns tracking on and Popup turns it off; any other mode leaves the current
		// setting as it is.
		if (mode == DisplayMode.Normal)
		{
			SetTrackingEnabled(true);
			return;
		}
		if (mode == DisplayMode.Popup)
			SetTrackingEnabled(false);
	}

	/// <summary>
	/// The cast depends on CreateDocument below, which builds every tracked document as a
	/// DocumentBreakpointLocation.
	/// </summary>
	public new DocumentBreakpointLocation GetDocument(DocumentPath path, bool createIfNeeded, bool reload)
	{
		return (DocumentBreakpointLocation)base.GetDocument(path, createIfNeeded, reload);
	}

	protected override TrackedDocument CreateDocument(DocumentPath path, bool isTransient)
	{
		return new DocumentBreakpointLocation(this, path, isTransient);
	}

	/// <summary>
	/// Returns the owner of the first entry that is a source-binding owner; a null sequence, or one
	/// without such an entry, gives null.
	/// </summary>
	internal static BreakpointManager3.Breakpoint2 FindBreakpointOwner(IEnumerable<ILineBreakpoint> breakpoints)
	{
		foreach (var bp in breakpoints ?? Array.Empty<ILineBreakpoint>())
		{
			if (bp is BreakpointManager3.Breakpoint2.ISourceBindingOwner owner)
				return owner.Owner;
		}
		return null;
	}

	internal IBreakpointRecord CreateViewModel(BreakpointManager3.Breakpoint2 breakpoint)
	{
		return new BreakpointViewModel(breakpoint, _preferences);
	}

	/// <summary>
	/// A marker that a breakpoint puts on a line or an address of a document.
	/// </summary>
	public interface IBreakpointMarker
	{
	}

	/// <summary>
	/// Keeps line breakpoints by instruction address, for debug lines that carry an address rather
	/// than a document line number.
	/// </summary>
	public class BreakpointRegistry : IDocumentResolver3
	{
		private readonly BreakpointLocations _owner;
		public event EventHandler Changed;
		/// <summary>
		/// Each key maps to a non-empty list, because the removal handle deletes the key when its
		/// last entry goes.
		/// </summary>
		private readonly Dictionary<ulong, List<ILineBreakpoint>> _breakpointsByAddress = new Dictionary<ulong, List<ILineBreakpoint>>();

		public BreakpointRegistry(BreakpointLocations owner)
		{
			_owner = owner;
		}

		/// <summary>
		/// Returns a view model only when the summary shows a breakpoint and the address holds a
		/// source-binding owner; otherwise null.
		/// </summary>
		public IDebugItem Resolve(IDebugLine line, BreakpointStateSummary state)
		{
			if (state.Breakpoint == ObservableBreakpointState.None)
				return null;

			if (line is AddressDebugLine addressLine && addressLine.GetAddress().HasValue)
			{
				var breakpoint = FindBreakpointOwner(_breakpointsByAddress.GetOrDefault(addressLine.GetAddress().Value));
				if (breakpoint != null)
					return new BreakpointViewModel(breakpoint, _owner._preferences);
			}
			return null;
		}

		/// <summary>
		/// A line with no address gets the default summary.
		/// </summary>
		public BreakpointStateSummary Find(IDebugLine line)
		{
			if (line is AddressDebugLine addressLine && addressLine.GetAddress().HasValue)
				return DocumentBreakpointLocation.CombineBreakpoints(_breakpointsByAddress.GetOrDefault(addressLine.GetAddress().Value));
			return default(BreakpointStateSummary);
		}

		/// <summary>
		/// For example, two bindings added at address 0x1000 share one list: disposing the first
		/// leaves one entry, and disposing the second removes the key. A second dispose of the same
		/// handle finds nothing to remove and does not raise Changed.
		/// </summary>
		internal IDisposable AddBreakpoint(ulong address, ILineBreakpoint breakpoint)
		{
			_breakpointsByAddress.GetOrInsertNew(address).Add(breakpoint);
			Changed?.Invoke(this, EventArgs.Empty);
			return new DisposeHelper(() =>
			{
				if (_breakpointsByAddress.TryGetValue(address, out var list) && list.Remove(breakpoint))
				{
					if (list.Count == 0)
						_breakpointsByAddress.Remove(address);
					Changed?.Invoke(this, EventArgs.Empty);
				}
			});
		}

		public void RaiseChanged()
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Looks for an address-binding owner instead and returns its Location through filter; when
		/// there is none, both the result and filter are null.
		/// </summary>
		internal BreakpointManager3.Breakpoint2 FindTracepoint(ulong address, out IExpressionFilter filter)
		{
			foreach (var bp in _breakpointsByAddress.GetOrDefault(address) ?? new List<ILineBreakpoint>())
			{
				if (bp is BreakpointManager3.Breakpoint2.IAddressBindingOwner owner)
				{
					filter = owner.Location;
					return owner.Owner;
				}
			}
			filter = null;
			return null;
		}
	}

	private class BreakpointViewModel : NotifyPropertyChangedImpl, IBreakpointRecord, IDebugItem
	{
		private BreakpointManager3.Breakpoint2 _breakpoint;
		private PreferenceStore<BreakpointPreferences> _preferences;
		private readonly string _primaryLine;
		private string _condition;
		private bool _hasCondition;
		private bool _isRecording;
		private RecordingJob _recordingJob;

		/// <summary>
		/// The status text is fixed here; the condition and recording are copied so they can be
		/// edited before Apply.
		/// </summary>
		public BreakpointViewModel(BreakpointManager3.Breakpoint2 breakpoint, PreferenceStore<BreakpointPreferences> preferences)
		{
			_breakpoint = breakpoint;
			_preferences = preferences;

			var state = breakpoint.State;
			if (state is BreakpointManager3.BreakpointState.BoundState bound)
			{
				// When Locations is null, its length is null rather than 1, so the text reads with
				// an empty count.
				if (bound.Locations?.Length == 1)
					_primaryLine = "The breakpoint was successfully set";
				else
					_primaryLine = string.Format("The breakpoint got set at {0} different addresses", bound.Locations?.Length);
			}
			else if (state is BreakpointManager3.BreakpointState.PendingState)
				_primaryLine = "The breakpoint location could not be found in the debugging symbols. It was not set and will not be hit.";
			else if (state is BreakpointManager3.BreakpointState.ErrorState error)
				_primaryLine = error.ErrorMessage;
			else
				_primaryLine = _breakpoint.IsEnabled ? "The breakpoint is enabled and will be set during the next debug session" : "The breakpoint is disabled";

			var condition = breakpoint.Condition;
			// An empty or null condition leaves HasCondition false and Condition null.
			if (!string.IsNullOrEmpty(condition.Condition))
			{
				Condition = condition.Condition;
				HasCondition = true;
			}

			// A null Recording means not recording; a disabled job is still kept so that Apply can
			// reuse it.
			IsRecording = _breakpoint.Recording?.IsEnabled ?? false;
			RecordingJob = _breakpoint.Recording;
		}

		public string PrimaryLine => _primaryLine;

		public string Condition
		{
			get { return _condition; }
			set
			{
				_condition = value;
				OnPropertyChanged("Condition");
			}
		}

		public bool HasCondition
		{
			get { return _hasCondition; }
			set
			{
				_hasCondition = value;
				OnPropertyChanged("HasCondition");
			}
		}

		public void Apply()
		{
			// A condition is written only when HasCondition is set and its text is non-empty;
			// otherwise it is reset to the default.
			if (HasCondition && !string.IsNullOrEmpty(Condition))
				_breakpoint.Condition = new BreakpointCondition(Condition, false);
			else
				_breakpoint.Condition = default(BreakpointCondition);

			if (IsRecording)
			{
				// Recording reuses the copied job or makes a new one, enables it and syncs it on
				// the breakpoint.
				var job = RecordingJob ?? new RecordingJob();
				job.IsEnabled = true;
				_breakpoint.Recording = job;
				_breakpoint.SyncRecording();
				return;
			}

			// When recording is off, an existing job is disabled but stays attached; without a
			// job, Recording is set to null.
			var existing = RecordingJob;
			if (existing != null)
				existing.IsEnabled = false;
			_breakpoint.Recording = existing;
		}

		public bool IsRecording
		{
			get { return _isRecording; }
			set
			{
				_isRecording = value;
				OnPropertyChanged("IsRecording");
			}
		}

		public string[] ExpressionSheetNames => _breakpoint.AllModuleNames;

		public RecordingJob RecordingJob
		{
			get { return _recordingJob; }
			set
			{
				_recordingJob = value;
				OnPropertyChanged("RecordingJob");
			}
		}
	}
}

/// <summary>A line of a disassembly listing: the debug line of one instruction, at its address (null for a line without one).</summary>
public interface AddressDebugLine : IDebugLine
{
	ulong? GetAddress();
}
