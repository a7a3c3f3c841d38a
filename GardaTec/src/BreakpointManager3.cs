/*
 * Keeps the debug session's list of user breakpoints and links three views of each one: the editor
 * lines where it is shown, the breakpoint object in the debugged process, and the markers for the
 * addresses it bound to. Breakpoints come from gutter or caret toggles, disassembly lines,
 * portable requests and saved records. Each Breakpoint2 adds itself to the manager in its
 * constructor and removes itself in Dispose, so the list and the BreakpointsChanged events follow
 * the objects' lifetime. Apply pushes a breakpoint to the process and returns an action that, when
 * run, commits the new bound state into markers. Coded tracepoints are kept per file apart from
 * user breakpoints and handed to the DocumentBreakpoints of each open editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Debugging;
using Dravidor.ObjectSystem;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using PersistentBreakpointRecord = Dravidor.IDE.Framework.ProjectSystem.WorkspaceStateCache.PersistentBreakpointRecord;
using PortableKeyModifiers = Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers;

public class BreakpointManager3 : DocumentHostBase
{
	/// <summary>
	/// Supplies the node this host hangs under, the IsActive check in Restore, the per-change
	/// UpdateSourceNode call and the preset names behind ModuleNames.
	/// </summary>
	readonly DebugSessionManager mySession;
	readonly BreakpointLocations myLocations;
	/// <summary>
	/// While above zero, Added and Removed events are held back; Restore raises it around its work
	/// and ends with a single RestoreCompleted event.
	/// </summary>
	int myBatchLevel;

	/// <summary>
	/// Template recording job for the next Record toggle; SyncRecording fills it from a breakpoint
	/// whose recording is enabled, and ToggleAt clones it into the new breakpoint.
	/// </summary>
	private BasicBreakpointConfiguration.RecordingJob myQueuedRecordingJob;

	/// <summary>
	/// Changed only through OnBreakpointChange, so it holds every Breakpoint2 built with this
	/// manager until that breakpoint is disposed.
	/// </summary>
	private List<Breakpoint2> myBreakpoints = new List<Breakpoint2>();

	/// <summary>
	/// Adds a child node named "BreakpointManager" under the session's systematic node and hosts
	/// its documents there.
	/// </summary>
	public BreakpointManager3(DebugSessionManager session, BreakpointLocations locations)
		: base(session.SystematicNode.AddChild("BreakpointManager"))
	{
		mySession = session;
		myLocations = locations;
	}

	public event EventHandler<BreakpointListChangedArgs> BreakpointsChanged;

	/// <summary>
	/// Maps plain states to their recording forms: with recording on, Enabled becomes Trace and
	/// Disabled becomes Untrace. Any other state, such as Pending or Error, and every state with
	/// recording off come back unchanged.
	/// </summary>
	public static ObservableBreakpointState AdjustForRecording(ObservableBreakpointState state, bool recording)
	{
		if (recording)
		{
			if (state == ObservableBreakpointState.Enabled)
				return ObservableBreakpointState.Trace;
			if (state == ObservableBreakpointState.Disabled)
				return ObservableBreakpointState.Untrace;
		}
		return state;
	}

	/// <summary>
	/// Every change kind reaches UpdateSourceNode, batched or not; only Added and Removed also
	/// change the list and raise events outside a batch, while Modified just updates the source
	/// node.
	/// </summary>
	void OnBreakpointChange(Breakpoint2 bp, BreakpointChange change)
	{
		if (change == BreakpointChange.Added)
		{
			myBreakpoints.Add(bp);
			if (myBatchLevel == 0)
				BreakpointsChanged?.Invoke(this, new BreakpointListChangedArgs.BreakpointAddedArgs(bp));
		}
		else if (change == BreakpointChange.Removed)
		{
			myBreakpoints.Remove(bp);
			if (myBatchLevel == 0)
				BreakpointsChanged?.Invoke(this, new BreakpointListChangedArgs.BreakpointRemovedArgs(bp));
		}
		mySession.UpdateSourceNode(bp);
	}

	/// <summary>
	/// A source-location request gets a breakpoint whose stored and displayed lines are both the
	/// request's zero-based line, and it throws when no document is found for the file. Other
	/// requests go through AddBreakpoint with a default configuration. The sink is attached after
	/// the breakpoint has already joined the list.
	/// </summary>
	public BreakpointBinding CreateBreakpoint(PortableBreakpointRequest bp, IBreakpointSink sink)
	{
		DebugLog.PushNestedStage("Lookup existing");
		Breakpoint2 result;
		if (bp is PortableBreakpointRequest.BySourceLocation locBP)
		{
			var doc = myLocations.GetDocument(locBP.Location.File, true, false) ?? throw new Exception("Invalid source file");
			result = new Breakpoint2(this, doc, locBP.Location.ZeroBasedLine, default, locBP.Location.ZeroBasedLine);
		}
		else
			result = AddBreakpoint(bp, default);
		result.SetScope(sink);
		return result;
	}

	/// <summary>
	/// coordinates.Line is the line as shown now; rec maps it back through ToOriginalLine, and a
	/// new breakpoint stores rec as its line and the shown line as its displayed line.
	/// </summary>
	public bool ToggleAt(DocumentPath path, SourceCoordinates coordinates, ToggleAction interaction)
	{
		var file = myLocations.GetDocument(path, true, false);
		int rec = file.ToOriginalLine(coordinates.Line);
		var ex = file.FindBreakpointAt(coordinates.Line);

		// On an existing breakpoint, Toggle deletes it, ToggleEnabled and ToggleAuto flip
		// IsEnabled, and Record leaves it unchanged.
		if (ex != null)
		{
			if (interaction == ToggleAction.Toggle)
				ex.Delete();
			else if (interaction == ToggleAction.ToggleEnabled || interaction == ToggleAction.ToggleAuto)
				ex.IsEnabled = !ex.IsEnabled;
		}
		else if (interaction == ToggleAction.ToggleAuto)
		{
			// With no breakpoint on the line, ToggleAuto only removes whatever the document
			// binding holds at that line and creates nothing.
			file.Binding.RemoveAt(coordinates.Line);
		}
		else if (interaction != ToggleAction.ToggleEnabled)
		{
			// Reached for Toggle and Record; ToggleEnabled on an empty line does nothing.
			ex = new Breakpoint2(this, file, rec, default, coordinates.Line);
			if (interaction == ToggleAction.Record)
			{
				// Record gives the new breakpoint a clone of the queued template, or else a fresh
				// enabled job that resumes after recording.
				if (QueuedRecordingJob != null)
					ex.Recording = QueuedRecordingJob.Clone(true);
				else
					ex.Recording = new BasicBreakpointConfiguration.RecordingJob()
					{
						IsEnabled = true,
						ResumeAfterRecording = true,
					};
			}
		}
		// The result tells the caller whether a recording toggle was asked for, whatever happened
		// to the breakpoint.
		return interaction == ToggleAction.Record;
	}

	/// <summary>
	/// Toggles by code address in a disassembly view; without a range or an address it returns
	/// false and changes nothing.
	/// </summary>
	public bool ToggleLocation(DebugExpressionHelper.DocumentPosition line, ToggleAction interaction)
	{
		var range = line.GetRange();
		if (range == null || !range.GetAddress().HasValue)
			return false;
		// The registry returns the breakpoint bound at that address and, through filter, the
		// single bound location that matched.
		var bp = myLocations.Registry.FindTracepoint(line.GetRange().GetAddress().Value, out IExpressionFilter filter);
		// ToggleAuto is resolved here: Toggle when no breakpoint is at the address, ToggleEnabled
		// when one is.
		if (interaction == ToggleAction.ToggleAuto)
			interaction = bp == null ? ToggleAction.Toggle : ToggleAction.ToggleEnabled;
		if (interaction == ToggleAction.Toggle)
		{
			if (bp == null)
				AddBreakpoint(ToBreakpointRequest(line), default);
			else
				bp.Delete();
		}
		else if (interaction == ToggleAction.ToggleEnabled || interaction == ToggleAction.ToggleAuto)
		{
			if (bp != null)
			{
				// When a breakpoint is bound to more than one address, only the matched location
				// is flipped, queued until the next Apply sends it to the process; otherwise the
				// whole breakpoint is enabled or disabled.
				if (bp.BoundLocations?.Length > 1 && filter != null)
					bp.AddQueuedChange(filter, !filter.IsEnabled());
				else
					bp.IsEnabled = !bp.IsEnabled;
			}
		}
		// Record has no case above, so it changes nothing here and only sets the result.
		return interaction == ToggleAction.Record;
	}

	/// <summary>
	/// Prefers a source-line request when the address starts a valid source line (offset 0), then
	/// symbol plus offset, and falls back to the raw address with no symbol. ToggleLocation has
	/// already checked that the address has a value.
	/// </summary>
	PortableBreakpointRequest ToBreakpointRequest(DebugExpressionHelper.DocumentPosition line)
	{
		if (line.GetBreakpointInfo() is { } info)
		{
			if (info.SourceLocation.IsValid && info.OffsetWithinLine == 0)
				return new PortableBreakpointRequest.BySourceLocation
				{
					Location = info.SourceLocation
				};
			if (info.SymbolName != null)
				return new PortableBreakpointRequest.ByAssemblyLocation
				{
					SymbolName = info.SymbolName,
					Offset = info.SymbolOffset,
				};
		}
		return new PortableBreakpointRequest.ByAssemblyLocation
		{
			SymbolName = null,
			Offset = line.GetRange().GetAddress().Value,
		};
	}

	/// <summary>
	/// Each command target is bound to this manager and to one editor or disassembly document.
	/// </summary>
	public ISystematicCommandTarget CreateCommands(IProjectDocument a, EditorDocument5 doc) => new BreakpointCommands(this, a, doc);
	public ISystematicCommandTarget CreateDisassemblyCommands(DisassemblyDocument doc)
		=> new DisassemblyBreakpointCommands(this, doc);

	/// <summary>
	/// Exposes the live list itself; BreakpointArray below hands out a copy.
	/// </summary>
	internal IEnumerable<Breakpoint2> Breakpoints
	{
		get
		{
			return myBreakpoints;
		}
	}

	public BreakpointBinding[] BreakpointArray
	{
		get
		{
			BreakpointBinding[] result = myBreakpoints.ToArray();
			return result;
		}
	}

	BasicBreakpointConfiguration.RecordingJob QueuedRecordingJob
	{
		get => myQueuedRecordingJob;
		set => myQueuedRecordingJob = value;
	}

	/// <summary>
	/// One name per preset in the session's expression cache.
	/// </summary>
	public string[] ModuleNames => mySession.expressionCache.GetPresets().ArraySelect(p => p.GetName());

	/// <summary>
	/// Saved records use each breakpoint's displayed line and document path, through
	/// MakeRequest(false).
	/// </summary>
	public PersistentBreakpointRecord[] GetRecords() => myBreakpoints.ArraySelect(b => b.ToRecord());

	/// <summary>
	/// Open editors' DocumentBreakpoints per path. Its lock guards this map and the changes to
	/// myCodedTracepoints.
	/// </summary>
	readonly Dictionary<DocumentPath, List<DocumentBreakpoints>> myDocumentTracepoints = new Dictionary<DocumentPath, List<DocumentBreakpoints>>();

	/// <summary>
	/// The coded tracepoints of a document open in an editor; they are kept (for SetCodedTracepoints)
	/// until the editor closes.
	/// </summary>
	public DocumentBreakpoints CreateDocumentBreakpoints(DocumentPath path, DocumentModel model)
	{
		// The map entry for the path is created on first use, and several editors of one file each
		// get their own object.
		var result = new DocumentBreakpoints(path);
		lock (myDocumentTracepoints)
			DataExtensions.GetOrInsertNew(myDocumentTracepoints, path).Add(result);
		// When an editor's object is disposed it leaves the list, and the path's entry goes once
		// the list is empty, so only paths with open editors stay in the map.
		result.Disposed += (s, e) =>
		{
			lock (myDocumentTracepoints)
				if (myDocumentTracepoints.TryGetValue(path, out var list) && list.Remove(result) && list.Count == 0)
					myDocumentTracepoints.Remove(path);
		};
		// A newly opened editor starts with the tracepoints already reported for its file.
		if (myCodedTracepoints.TryGetValue(path, out var known))
			result.SetTracepoints(known);
		return result;
	}

	/// <summary>
	/// Last reported tracepoints per path; entries stay after editors close so reopening shows them
	/// again.
	/// </summary>
	readonly Dictionary<DocumentPath, CodedTracepoint[]> myCodedTracepoints = new Dictionary<DocumentPath, CodedTracepoint[]>();

	/// <summary>Replaces the coded tracepoints of a file (as a scan of its source found them); its open editors show them.</summary>
	public void SetCodedTracepoints(DocumentPath path, CodedTracepoint[] tracepoints)
	{
		DocumentBreakpoints[] open;
		lock (myDocumentTracepoints)
		{
			// A null array is stored as empty, so readers of this map never see null.
			myCodedTracepoints[path] = tracepoints ?? Array.Empty<CodedTracepoint>();
			// The editors are copied out under the lock and updated after it is released.
			open = myDocumentTracepoints.TryGetValue(path, out var list) ? list.ToArray() : Array.Empty<DocumentBreakpoints>();
		}
		foreach (var document in open)
			document.SetTracepoints(tracepoints);
	}

	/// <summary>The coded tracepoints of every file, by the line they are on (a session looks up the tracepoint of a stop there).</summary>
	public Dictionary<SourceLineKey, CodedTracepoint> GetCodedTracepoints()
	{
		var result = new Dictionary<SourceLineKey, CodedTracepoint>();
		lock (myDocumentTracepoints)
			foreach (var tracepoint in myCodedTracepoints.Values.SelectMany(t => t))
				result[new SourceLineKey(CanonicalDocumentPath.Make(tracepoint.GetLocation().File), tracepoint.GetLocation().OneBasedLine)] = tracepoint;
		return result;
	}

	/// <summary>
	/// When the executable changed while the session is active, the call returns and keeps the
	/// current breakpoints. Otherwise the old breakpoints are disposed if the executable changed,
	/// and each record is added in order; null records count as none.
	/// </summary>
	public void Restore(PersistentBreakpointRecord[] records, bool executableChanged = true)
	{
		if (executableChanged && mySession.IsActive)
			return;
		myBatchLevel++;
		try
		{
			if (executableChanged)
			{
				// The list is copied and cleared before disposing, so each Dispose's Removed
				// notification finds nothing to remove and cannot disturb the loop.
				var oldBPs = myBreakpoints.ToArray();
				myBreakpoints.Clear();
				foreach (var bp in oldBPs)
					bp.Dispose();
			}
			foreach (var record in records ?? Array.Empty<PersistentBreakpointRecord>())
			{
				AddBreakpoint(record.Request, record.Configuration);
			}
		}
		finally
		{
			// Runs even when adding a record throws, so the batch level comes back down and
			// listeners always get RestoreCompleted.
			myBatchLevel--;
			BreakpointsChanged?.Invoke(this, new BreakpointListChangedArgs.RestoreCompletedArgs());
		}
	}

	/// <summary>
	/// Source requests are built without a displayed line, so the shown line starts equal to the
	/// stored one. A null request creates nothing and returns null.
	/// </summary>
	private Breakpoint2 AddBreakpoint(PortableBreakpointRequest req, BasicBreakpointConfiguration config)
	{
		if (req is PortableBreakpointRequest.BySourceLocation sourceLoc)
		{
			var doc = myLocations.GetDocument(sourceLoc.Location.File, true, false);
			return new Breakpoint2(this, doc, sourceLoc.Location.ZeroBasedLine, config);
		}
		if (req != null)
			return new Breakpoint2(this, req, config);
		return null;
	}

	/// <summary>
	/// Walks a snapshot of the list, so changes to it during the callbacks cannot break the loop.
	/// </summary>
	internal void NotifyBindingEvent(DisplayMode mode)
	{
		foreach (Breakpoint2 bp in myBreakpoints.ToArray())
			bp.OnBindingChanged(mode);
	}

	/// <summary>
	/// Alt is checked first, so Alt+Control gives ToggleAuto; Control alone gives Record and
	/// anything else Toggle.
	/// </summary>
	static ToggleAction GetToggleAction(PortableKeyModifiers mods)
	{
		if (mods.HasFlag(PortableKeyModifiers.Alt))
			return ToggleAction.ToggleAuto;
		if (mods.HasFlag(PortableKeyModifiers.Control))
			return ToggleAction.Record;
		return ToggleAction.Toggle;
	}

	/// <summary>
	/// The gutter gives only a line, so column 0 is used.
	/// </summary>
	public bool ToggleAtWithModifiers(DocumentPath path, int line, PortableKeyModifiers mods) => ToggleAt(path, new SourceCoordinates(line, 0), GetToggleAction(mods));
	public bool ToggleLocationWithModifiers(DebugExpressionHelper.DocumentPosition line, PortableKeyModifiers mods) => ToggleLocation(line, GetToggleAction(mods));

	/// <summary>
	/// The constructor registers the breakpoint with this manager, so no reference is kept here.
	/// </summary>
	public void AddRequest(PortableBreakpointRequest location)
	{
		new Breakpoint2(this, location, default);
	}

	/// <summary>
	/// BreakpointsChanged carries one of the nested kinds: Added or Removed for a single breakpoint
	/// outside a batch, or RestoreCompleted after Restore.
	/// </summary>
	public abstract class BreakpointListChangedArgs : EventArgs
	{
		protected BreakpointListChangedArgs()
		{
		}

		public class BreakpointAddedArgs : BreakpointListChangedArgs
		{
			public readonly BreakpointBinding Breakpoint;

			public BreakpointAddedArgs(BreakpointBinding breakpoint)
			{
				Breakpoint = breakpoint;
			}
		}

		public class BreakpointRemovedArgs : BreakpointListChangedArgs
		{
			public readonly BreakpointBinding Breakpoint;

			public BreakpointRemovedArgs(BreakpointBinding breakpoint)
			{
				Breakpoint = breakpoint;
			}
		}

		public class RestoreCompletedArgs : BreakpointListChangedArgs
		{
		}
	}

	//Contains the data about the configured breakpoints
	internal class Breakpoint2 : IDisposable, IBreakpointOwner, IBreakpointInfo, BreakpointBinding
	{
		/// <summary>
		/// Told to refresh by InvalidateState and NotifyHit.
		/// </summary>
		private IBreakpointListener myListener;
		private IBreakpointSink myScope;
		private BasicBreakpointConfiguration myConfiguration;
		/// <summary>
		/// Set only for breakpoints created at a source line; those have no myRequest, and
		/// request-based ones have no source binding.
		/// </summary>
		private readonly SourceBinding mySourceBinding;
		private readonly BreakpointManager3 myOwner;
		/// <summary>
		/// Dispose only marks the breakpoint; the next Apply sees the flag and removes the handle
		/// from the process.
		/// </summary>
		private bool myIsDisposed;
		/// <summary>
		/// Null before the first binding and after a Popup reset; otherwise a PendingState,
		/// BoundState or ErrorState.
		/// </summary>
		private BreakpointState myState;
		private readonly PortableBreakpointRequest myRequest;
		private bool myIsResolved;
		private IExpressionFilter myResolvedAddress;
		/// <summary>
		/// The process-side breakpoint; null until Apply creates it, and set back to null by
		/// OnBindingChanged so the next Apply creates a new one.
		/// </summary>
		private IBreakpointObject myHandle;
		/// <summary>
		/// Source locations and addresses from the last commit; PrepareUpdate and CommitUpdate
		/// compare new results against these to skip unchanged rebuilds.
		/// </summary>
		private PendingLocation[] myPendingLocations;
		private AssemblyAddress[] myAssemblyAddresses;

		public IBreakpointListener Listener { get => myListener; set => myListener = value; }

		public IBreakpointSink Scope => myScope;

		public DocumentPath FilePath => mySourceBinding?.Document.Path ?? default;

		/// <summary>
		/// Markers on the other lines where the process bound this breakpoint; each
		/// SourceLineBinding adds itself in its constructor.
		/// </summary>
		private List<SourceLineBinding> mySourceLineBindings = new List<SourceLineBinding>();
		/// <summary>
		/// One registry marker per bound address; each AddressBinding adds itself in its
		/// constructor.
		/// </summary>
		private List<AddressBinding> myAddressBindings = new List<AddressBinding>();
		/// <summary>
		/// Per-location enable changes; Apply takes and clears them under the lock, so a change
		/// queued during Apply waits for the next call.
		/// </summary>
		private readonly List<QueuedChange> myQueuedChanges = new List<QueuedChange>();

		private Breakpoint2(BreakpointManager3 owner, BasicBreakpointConfiguration configuration)
		{
			myOwner = owner;
			myConfiguration = configuration;
		}

		/// <summary>
		/// The source binding is set up before the Added notification, so listeners see a
		/// breakpoint that already has its line.
		/// </summary>
		public Breakpoint2(BreakpointManager3 owner, DocumentBreakpointLocation document, int line, BasicBreakpointConfiguration configuration, int? displayedLine = null)
			: this(owner, configuration)
		{
			mySourceBinding = new SourceBinding(this, document, line, displayedLine);
			owner.OnBreakpointChange(this, BreakpointChange.Added);
		}

		public Breakpoint2(BreakpointManager3 owner, PortableBreakpointRequest request, BasicBreakpointConfiguration configuration)
			: this(owner, configuration)
		{
			myRequest = request;
			owner.OnBreakpointChange(this, BreakpointChange.Added);
		}

		/// <summary>
		/// The list is copied and cleared before disposing; each binding's Dispose then finds
		/// nothing to remove from it.
		/// </summary>
		private void ReleaseBindings()
		{
			var bindings = mySourceLineBindings.ToArray();
			mySourceLineBindings.Clear();
			DisposeHelper.DisposeAll(ref bindings);
		}

		private void ReleaseUnboundBindings()
		{
			var bindings = myAddressBindings.ToArray();
			myAddressBindings.Clear();
			DisposeHelper.DisposeAll(ref bindings);
		}

		/// <summary>
		/// Bindings and markers are released first, then the breakpoint is marked disposed and
		/// leaves the manager's list.
		/// </summary>
		public void Dispose()
		{
			ReleaseBindings();
			ReleaseUnboundBindings();
			mySourceBinding?.Dispose();
			myIsDisposed = true;
			myOwner.OnBreakpointChange(this, BreakpointChange.Removed);
		}

		public BreakpointState State
		{
			get => myState;
			private set
			{
				myState = value;
			}
		}

		/// <summary>
		/// Request-based breakpoints have no source binding, so this reads false and writes are
		/// ignored.
		/// </summary>
		private bool IsBindingEnabled
		{
			get => mySourceBinding?.IsBindingEnabled ?? false;
			set
			{
				if (mySourceBinding != null)
					mySourceBinding.IsBindingEnabled = value;
			}
		}

		/// <summary>
		/// Stored inverted as IsDisabled in the configuration; setting the current value does
		/// nothing. A real change refreshes each address marker so the registry reports it.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				return !myConfiguration.IsDisabled;
			}
			set
			{
				if (value == IsEnabled)
					return;
				myConfiguration.IsDisabled = !value;
				InvalidateState(RefreshFlags.State);
				myOwner.OnBreakpointChange(this, BreakpointChange.Modified);
				foreach (var bound in myAddressBindings)
					bound.Refresh();
			}
		}

		/// <summary>
		/// Only queued here; Apply sends it to the process and then prepares an update.
		/// </summary>
		public void AddQueuedChange(IExpressionFilter location, bool isEnabled)
		{
			lock (myQueuedChanges)
				myQueuedChanges.Add(new QueuedChange(location, isEnabled));
			myOwner.OnBreakpointChange(this, BreakpointChange.Modified);
		}

		public BasicBreakpointConfiguration.BreakpointCondition Condition
		{
			get
			{
				return myConfiguration.Condition;
			}
			set
			{
				if (value == myConfiguration.Condition)
					return;
				myConfiguration.Condition = value;
				myOwner.OnBreakpointChange(this, BreakpointChange.Modified);
				InvalidateState(RefreshFlags.State);
			}
		}

		/// <summary>
		/// Unlike Condition and IsEnabled, every assignment notifies and refreshes, even with the
		/// same job.
		/// </summary>
		public BasicBreakpointConfiguration.RecordingJob Recording
		{
			get => myConfiguration.Recording;
			set
			{
				myConfiguration.Recording = value;
				myOwner.OnBreakpointChange(this, BreakpointChange.Modified);
				InvalidateState(RefreshFlags.State);
			}
		}

		/// <summary>
		/// Makes this breakpoint's enabled recording job the template for the next Record toggle; a
		/// missing or disabled job leaves the template as it was.
		/// </summary>
		public void SyncRecording()
		{
			var qrj = myConfiguration.Recording;
			if (qrj?.IsEnabled == true)
				myOwner.QueuedRecordingJob = qrj?.Clone(false);
		}

		public DebuggerSourceLocation SourceLocation => mySourceBinding?.SourceLocation ?? default;
		public string ConditionText => Condition.Condition;

		/// <summary>
		/// A data breakpoint still pending shows as Enabled or Disabled instead of Pending, and so
		/// does a null state. Recording then maps it: a disabled breakpoint with recording on shows
		/// Untrace.
		/// </summary>
		public ObservableBreakpointState ObservableState
		{
			get
			{
				if (myRequest is PortableBreakpointRequest.Data && State is BreakpointState.PendingState)
					return AdjustForRecording(IsEnabled ? ObservableBreakpointState.Enabled : ObservableBreakpointState.Disabled, IsRecordingEnabled);
				return AdjustForRecording(State?.GetObservableState(IsEnabled) ?? (IsEnabled ? ObservableBreakpointState.Enabled : ObservableBreakpointState.Disabled), IsRecordingEnabled);
			}
		}

		public string HandleText => myHandle?.GetHandle().ToString();

		public bool IsResolved
		{
			get
			{
				return myIsResolved;
			}
			private set
			{
				myIsResolved = value;
			}
		}

		public IExpressionFilter ResolvedAddress
		{
			get
			{
				return myResolvedAddress;
			}
			private set
			{
				myResolvedAddress = value;
			}
		}

		/// <summary>
		/// Null unless the state is BoundState.
		/// </summary>
		public BoundLocation[] BoundLocations => (State as BreakpointState.BoundState)?.Locations;

		int myHitCount;

		public BasicBreakpointConfiguration EffectiveConfiguration => myConfiguration;

		public void SetCondition(BasicBreakpointConfiguration.BreakpointCondition condition) => Condition = condition;

		/// <summary>The bound locations as the breakpoints window lists them: the address and the source line (or the address) of each.</summary>
		public DebuggerBreakpointLocation[] KnownLocations => BoundLocations?.Select(b =>
		{
			var location = b.Location?.GetLocation() as DisassemblyBlock;
			// Shows the source file name and one-based line when the block has a valid source
			// location, else the address with at least eight hex digits (4096 gives "0x00001000"),
			// else the binding error.
			string text = location?.Location is DebuggerSourceLocation source && source.IsValid ? source.File.FileName + ":" + source.OneBasedLine : (b.Address.HasValue ? string.Format("0x{0:x8}", b.Address.Value) : b.Error);
			return new DebuggerBreakpointLocation(b.Address, new DebuggerBreakpointLocation.BindingStatus(text, b.IsEnabled));
		}).ToArray();

		public string CustomLocation => mySourceBinding == null ? Description : null;

		/// <summary>
		/// Zero gives null, one gives "1 hit", three give "3 hits"; NotifyHit is what raises the
		/// count.
		/// </summary>
		public string HitCountDescription => myHitCount == 0 ? null : (myHitCount == 1 ? "1 hit" : myHitCount + " hits");

		public bool IsInCurrentProcess => IsResolved;

		/// <summary>The program stopped at the breakpoint.</summary>
		internal void NotifyHit()
		{
			myHitCount++;
			myListener?.InvalidateState(RefreshFlags.State);
		}

		/// <summary>
		/// A symbol with offset 26 reads "Main + 0x1a" when the symbol is Main, and a bare offset
		/// 26 reads "0x0000001a". Source-line breakpoints get null, and CustomLocation asks only
		/// when there is no source binding.
		/// </summary>
		public string Description
		{
			get
			{
				if (myRequest is PortableBreakpointRequest.BySymbol bySymbol)
					return bySymbol.SymbolName;
				if (myRequest is PortableBreakpointRequest.Data data)
					return data.GetDisplayName();
				if (myRequest is PortableBreakpointRequest.ByAssemblyLocation byAddress)
				{
					if (byAddress.SymbolName != null)
						return string.Format("{0} + 0x{1:x}", byAddress.SymbolName, byAddress.Offset);
					return string.Format("0x{0:x8}", byAddress.Offset);
				}
				return null;
			}
		}

		public bool IsRecordingEnabled
		{
			get => myConfiguration.Recording?.IsEnabled ?? false;
		}

		public string[] AllModuleNames => myOwner.ModuleNames;

		/// <summary>
		/// The record holds the breakpoint's own configuration object, together with the location
		/// from MakeRequest(false).
		/// </summary>
		public PersistentBreakpointRecord ToRecord() => new PersistentBreakpointRecord
		{
			Request = MakeRequest(false),
			Configuration = myConfiguration
		};

		PortableBreakpointRequest MakeRequest(bool refreshedLocation)
		{
			if (mySourceBinding is { } anchor)
			{
				if (refreshedLocation)
					return new PortableBreakpointRequest.BySourceLocation
					{
						Location = new DebuggerSourceLocation(anchor.Document.LoadedPath, anchor.Line2 + 1),
					};
				else
					return new PortableBreakpointRequest.BySourceLocation
					{
						Location = new DebuggerSourceLocation(anchor.Document.Path, anchor.Line + 1),
					};
			}
			return myRequest ?? throw new Exception("Missing breakpoint request");
		}

		/// <summary>
		/// Drains queued changes, creates the process handle if none exists, removes it if the
		/// breakpoint is disposed, and otherwise sends the configuration and each queued enable
		/// change. It returns the commit action from PrepareUpdate, or null when nothing needs
		/// committing.
		/// </summary>
		public Action Apply(IFrameCache process)
		{
			try
			{
				var oldCfg = myConfiguration;
				Action result = null;
				bool needsFirstUpdate = false;

				QueuedChange[] newChanges;
				lock (myQueuedChanges)
				{
					newChanges = myQueuedChanges.ToArray();
					myQueuedChanges.Clear();
				}

				if (myHandle == null)
				{
					// A null handle from the process throws, and the catch below turns that into
					// an error state.
					myHandle = process.CreateBreakpoint(MakeRequest(true), myConfiguration, this) ?? throw new Exception("Could not create a breakpoint");
					if (myHandle != null)
						needsFirstUpdate = true;
				}

				var svc = myHandle;
				// A handle created a moment ago on a disposed breakpoint is removed at once, but
				// PrepareUpdate still runs, and with no handle it produces a null state.
				if (myIsDisposed && svc != null)
				{
					process.RemoveBreakpoint(svc);
					svc = null;
					myHandle = null;
				}
				if (svc != null)
				{
					process.SetBreakpointConfiguration(svc, oldCfg);
					foreach (var ch in newChanges)
					{
						process.SetBindingEnabled(svc, ch.Location, ch.IsEnabled);
						needsFirstUpdate = true;
					}
				}
				if (needsFirstUpdate)
					result = PrepareUpdate();

				return result;
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(myOwner, ex, "failed to update breakpoint");
				// The returned action, not this call, sets ErrorState, so the state changes only
				// when the caller runs the action, as it does for successful updates.
				return () =>
				{
					State = new BreakpointState.ErrorState(ex.Message);
					InvalidateState(RefreshFlags.State);
				};
			}
		}

		/// <summary>
		/// Default commits the shown line into Line2 and marks the breakpoint pending. Popup clears
		/// the state and all markers. Both drop the handle so the next Apply rebuilds it; other
		/// modes change nothing.
		/// </summary>
		internal void OnBindingChanged(DisplayMode mode)
		{
			if (mode == DisplayMode.Default)
			{
				mySourceBinding?.CommitLine(mode);
				State = new BreakpointState.PendingState();
			}
			else if (mode == DisplayMode.Popup)
			{
				State = null;
				IsBindingEnabled = false;
				myPendingLocations = null;
				ReleaseBindings();
				ReleaseUnboundBindings();
			}
			if (mode == DisplayMode.Default || mode == DisplayMode.Popup)
			{
				myHandle = null;
				InvalidateState(RefreshFlags.State | RefreshFlags.Bindings);
			}
		}

		/// <summary>
		/// The document refresh comes first, then the listener with the given flags.
		/// </summary>
		private void InvalidateState(RefreshFlags flags)
		{
			mySourceBinding?.Document.RequestRefresh();
			Listener?.InvalidateState(flags);
		}

		/// <summary>
		/// Works out the new state from the handle's bindings without changing anything, and
		/// returns a CommitUpdate closure only when the result differs from what is committed now.
		/// </summary>
		public Action PrepareUpdate()
		{
			var binding = mySourceBinding;
			DocumentPath currentPath = binding == null ? default : binding.Document.LoadedPath;
			IExpressionFilter[] locations = myHandle?.GetBindings();
			bool willBeEnabled = false;
			BreakpointState newState = null;
			List<PendingLocation> sourceBindings = null;
			List<AssemblyAddress> addressBindings = null;

			if (locations != null)
			{
				sourceBindings = new List<PendingLocation>();
				addressBindings = new List<AssemblyAddress>();
				willBeEnabled = true;

				// Locations are grouped by file and then by zero-based line; groups whose file
				// path is not valid are skipped.
				foreach (var group in locations.GroupBy(b => (b.GetLocation() as DisassemblyBlock)?.Location.File ?? default(DocumentPath)))
				{
					if (!group.Key.IsValid)
						continue;
					bool isCurrent = group.Key == currentPath && currentPath.IsValid;
					foreach (var byLine in group.GroupBy(b => b.GetLocation() is DisassemblyBlock block ? block.Location.ZeroBasedLine : -1))
					{
						// A location on the breakpoint's own committed line in its loaded file
						// gets no extra marker, and willBeEnabled is cleared instead.
						if (isCurrent && byLine.Key == mySourceBinding?.Line2)
						{
							willBeEnabled = false;
							continue;
						}
						// Errors of all locations on one line are joined with newlines; when none
						// have errors the result is null.
						sourceBindings.Add(new PendingLocation(new DebuggerSourceLocation(group.Key, byLine.Key + 1), string.Join("\n", byLine.Select(b => b.GetError()).Where(e => e != null)).NullIfEmpty()));
					}
				}

				// Every location with an address gets an address entry, whatever file or line it
				// maps to.
				foreach (var location in locations)
				{
					if (location.GetLocation()?.GetAddress() is ulong address)
						addressBindings.Add(new AssemblyAddress(address, location.IsEnabled(), location.GetError()));
				}

				// A handle with zero bindings means pending and disabled; with no handle at all,
				// newState stays null.
				if (locations.Length == 0)
				{
					newState = new BreakpointState.PendingState();
					willBeEnabled = false;
				}
				else
					newState = new BreakpointState.BoundState(locations.Select(p => new BoundLocation(p)).ToArray());
			}

			// Bound arrays are compared apart from the other checks, because a change in them also
			// asks listeners to refresh bindings.
			bool locationsChanged = !CollectionOps.SequenceEqual((newState as BreakpointState.BoundState)?.Locations, (State as BreakpointState.BoundState)?.Locations, null);

			bool somethingChanged;
			// Binding enablement, shown state and source locations are checked first; the address
			// list is compared only when all three match.
			if (IsBindingEnabled == willBeEnabled && State?.GetObservableState(IsEnabled) == newState?.GetObservableState(IsEnabled) && CollectionOps.SequenceEqual(sourceBindings, myPendingLocations, null))
				somethingChanged = !CollectionOps.SequenceEqual(addressBindings, myAssemblyAddresses, null);
			else
				somethingChanged = true;

			if (somethingChanged || locationsChanged)
				return () => CommitUpdate(willBeEnabled, newState, sourceBindings, addressBindings, locations, locationsChanged);
			return null;
		}

		/// <summary>
		/// Applies what PrepareUpdate computed; markers are rebuilt only for the lists that differ
		/// from the last commit.
		/// </summary>
		private void CommitUpdate(bool willBeEnabled, BreakpointState newState, List<PendingLocation> sourceBindings, List<AssemblyAddress> addressBindings, IExpressionFilter[] locations, bool locationsChanged)
		{
			IsBindingEnabled = willBeEnabled;
			State = newState;
			foreach (var bound in myAddressBindings)
				bound.Refresh();

			if (!CollectionOps.SequenceEqual(sourceBindings, myPendingLocations, null))
			{
				ReleaseBindings();
				foreach (var loc in sourceBindings ?? new List<PendingLocation>())
				{
					// The third argument differs from the other GetDocument calls in this class,
					// so a file that only receives bound markers is also handled.
					var file = myOwner.myLocations.GetDocument(loc.Location.File, true, true);
					file.AddBreakpoint(new SourceLineBinding(this, file, loc));
				}
				myPendingLocations = sourceBindings?.ToArray();
			}

			if (!CollectionOps.SequenceEqual(addressBindings, myAssemblyAddresses, null))
			{
				ReleaseUnboundBindings();
				foreach (var location in locations ?? Array.Empty<IExpressionFilter>())
				{
					if (location.GetLocation()?.GetAddress() is ulong address)
						new AddressBinding(this, myOwner.myLocations.Registry, location, address);
				}
				myAssemblyAddresses = addressBindings?.ToArray();
			}

			// Bindings is added only when the bound locations changed.
			RefreshFlags refreshFlags = RefreshFlags.State;
			if (locationsChanged)
				refreshFlags |= RefreshFlags.Bindings;
			InvalidateState(refreshFlags);
		}

		public void Delete()
		{
			Dispose();
		}

		internal void SetResolved(bool isResolved, IExpressionFilter address = null)
		{
			IsResolved = isResolved;
			ResolvedAddress = address;
			InvalidateState(RefreshFlags.State);
		}

		internal void SetScope(IBreakpointSink scope)
		{
			myScope = scope;
		}

		/// <summary>
		/// The marker for the breakpoint's own line. Line is the line shown now and moves through
		/// SetLine as the text is edited, while Line2 is the line last committed and sent to the
		/// process.
		/// </summary>
		private class SourceBinding : IBreakpointBinding, IDisposable, ISourceBindingOwner, BreakpointLocations.IBreakpointMarker, DocumentLineTracker.ILineBreakpoint
		{
			public readonly DocumentBreakpointLocation Document;
			private readonly Breakpoint2 myOwner;

			public Breakpoint2 Owner => myOwner;

			public int Line2 { get; set; }

			public SourceBinding(Breakpoint2 owner, DocumentBreakpointLocation document, int line, int? displayedLine)
			{
				myOwner = owner;
				Document = document;
				Line2 = line;
				Line = displayedLine.GetValueOrDefault(line);
				document.AddBreakpoint(this);
			}

			public bool IsBindingEnabled { get; set; }

			public int Line { get; private set; }

			public DebuggerSourceLocation SourceLocation => new DebuggerSourceLocation(Document.Path, Line + 1);

			public BreakpointState State => myOwner.State;

			public bool IsEnabled => myOwner.IsEnabled;

			public bool IsRecording => myOwner.IsRecordingEnabled;

			public void SetLine(int line)
			{
				Line = line;
			}

			/// <summary>
			/// Only Default copies the shown line into Line2; other modes leave it.
			/// </summary>
			internal void CommitLine(DisplayMode mode)
			{
				if (mode == DisplayMode.Default)
					Line2 = Line;
			}

			public void Dispose()
			{
				Document.RemoveBreakpoint(this);
			}
		}

		/// <summary>
		/// A marker on another line where the process bound the breakpoint. Its line is mapped from
		/// the bound line through ToCurrentLine, and it shows the owner's ErrorState if there is
		/// one, else its own binding error, which may be null.
		/// </summary>
		private class SourceLineBinding : IDisposable, IBreakpointBinding, ISourceBindingOwner, BreakpointLocations.IBreakpointMarker, DocumentLineTracker.ILineBreakpoint
		{
			private readonly Breakpoint2 myOwner;
			private DocumentBreakpointLocation myDocument;
			private readonly BreakpointState.ErrorState myError;

			public Breakpoint2 Owner => myOwner;

			public bool IsBindingEnabled => false;

			public SourceLineBinding(Breakpoint2 owner, DocumentBreakpointLocation document, PendingLocation location)
			{
				Line = document.ToCurrentLine(location.Location.ZeroBasedLine);
				myOwner = owner;
				myDocument = document;
				owner.mySourceLineBindings.Add(this);
				if (location.BindingError != null)
					myError = new BreakpointState.ErrorState(location.BindingError);
			}

			public int Line { get; private set; }

			public void SetLine(int line)
			{
				Line = line;
			}

			public void Dispose()
			{
				myDocument.RemoveBreakpoint(this);
				Owner.mySourceLineBindings.Remove(this);
			}

			public BreakpointState State => (BreakpointState)(Owner.State as BreakpointState.ErrorState) ?? myError;

			public bool IsEnabled => Owner.IsEnabled;

			public bool IsRecording => Owner.IsRecordingEnabled;
		}

		/// <summary>
		/// A registry marker for one bound address, registered in the constructor and unregistered
		/// in Dispose. It counts as enabled only while both the location, as read at creation, and
		/// the owner are enabled.
		/// </summary>
		private class AddressBinding : IDisposable, IBreakpointBinding, IAddressBindingOwner, BreakpointLocations.IBreakpointMarker, DocumentLineTracker.ILineBreakpoint
		{
			private readonly Breakpoint2 myOwner;
			private readonly IExpressionFilter myLocation;
			private readonly BreakpointState.ErrorState myError;
			private readonly BreakpointLocations.BreakpointRegistry myRegistry;
			private bool myIsEnabled;
			private IDisposable myRegistration;

			public Breakpoint2 Owner => myOwner;

			public IExpressionFilter Location => myLocation;

			public bool IsDeferred => false;

			public AddressBinding(Breakpoint2 owner, BreakpointLocations.BreakpointRegistry registry, IExpressionFilter location, ulong address)
			{
				myOwner = owner;
				myRegistry = registry;
				myLocation = location;
				owner.myAddressBindings.Add(this);
				myIsEnabled = location.IsEnabled();
				myRegistration = registry.AddBreakpoint(address, this);
				if (location.GetError() != null)
					myError = new BreakpointState.ErrorState(location.GetError());
			}

			public int Line { get; private set; }

			public void SetLine(int line)
			{
				Line = line;
			}

			public void Dispose()
			{
				DisposeHelper.Dispose(ref myRegistration);
				Owner.myAddressBindings.Remove(this);
			}

			public BreakpointState State => (BreakpointState)(Owner.State as BreakpointState.ErrorState) ?? myError;

			public bool IsEnabled => myIsEnabled && Owner.IsEnabled;

			public bool IsRecording => Owner.IsRecordingEnabled;

			/// <summary>
			/// Lets the registry report a change, such as after the owner's enablement changes.
			/// </summary>
			internal void Refresh()
			{
				myRegistry.RaiseChanged();
			}
		}

		/// <summary>
		/// Record structs compare by value, so the lists built from them can be compared entry by
		/// entry.
		/// </summary>
		private record struct QueuedChange(IExpressionFilter Location, bool IsEnabled);

		private record struct PendingLocation(DebuggerSourceLocation Location, string BindingError);

		private record struct AssemblyAddress(ulong Address, bool IsEnabled, string BindingError);

		/// <summary>
		/// Gives markers access to the breakpoint that owns them.
		/// </summary>
		public interface ISourceBindingOwner : BreakpointLocations.IBreakpointMarker, DocumentLineTracker.ILineBreakpoint
		{
			Breakpoint2 Owner { get; }
			bool IsBindingEnabled { get; }
		}

		public interface IAddressBindingOwner : BreakpointLocations.IBreakpointMarker, DocumentLineTracker.ILineBreakpoint
		{
			Breakpoint2 Owner { get; }
			IExpressionFilter Location { get; }
		}
	}

	/// <summary>
	/// Caret-based commands; an invalid caret does nothing, and ToggleEnabled on a line without a
	/// breakpoint creates nothing.
	/// </summary>
	private class BreakpointCommands : IBreakpointCommands, ISystematicCommandTarget
	{
		private readonly BreakpointManager3 _Manager;
		private readonly IProjectDocument _DocumentObject;
		private readonly EditorDocument5 _Document;

		public BreakpointCommands(BreakpointManager3 manager, IProjectDocument documentObject, EditorDocument5 document)
		{
			_Manager = manager;
			_DocumentObject = documentObject;
			_Document = document;
		}

		public void ToggleBreakpoint(CommandContext2 context)
		{
			var coordinates = _Document.GetView().GetCaretCoordinates();
			if (!coordinates.Valid)
				return;
			_Manager.ToggleAt(_DocumentObject.FullPath, coordinates, ToggleAction.Toggle);
		}

		public void ToggleBreakpointEnabled(CommandContext2 context)
		{
			var coordinates = _Document.GetView().GetCaretCoordinates();
			if (!coordinates.Valid)
				return;
			_Manager.ToggleAt(_DocumentObject.FullPath, coordinates, ToggleAction.ToggleEnabled);
		}
	}

	/// <summary>
	/// Commands for the current disassembly line; a line without a range is ignored.
	/// </summary>
	private class DisassemblyBreakpointCommands : IBreakpointCommands, ISystematicCommandTarget
	{
		private readonly BreakpointManager3 _Manager;
		private readonly DisassemblyDocument _Document;

		public DisassemblyBreakpointCommands(BreakpointManager3 manager, DisassemblyDocument document)
		{
			_Manager = manager;
			_Document = document;
		}

		public void ToggleBreakpoint(CommandContext2 context)
		{
			var position = DebugExpressionHelper.GetPosition(_Document.GetView().CurrentLine);
			if (position.GetRange() != null)
				_Manager.ToggleLocation(position, ToggleAction.Toggle);
		}

		public void ToggleBreakpointEnabled(CommandContext2 context)
		{
			var position = DebugExpressionHelper.GetPosition(_Document.GetView().CurrentLine);
			if (position.GetRange() != null)
				_Manager.ToggleLocation(position, ToggleAction.ToggleEnabled);
		}
	}

	/// <summary>
	/// Pending and Error show the same whatever the enablement; only BoundState shows Enabled or
	/// Disabled.
	/// </summary>
	public abstract class BreakpointState
	{
		public abstract ObservableBreakpointState GetObservableState(bool isEnabled);

		protected BreakpointState()
		{
		}

		internal class PendingState : BreakpointState
		{
			public override ObservableBreakpointState GetObservableState(bool isEnabled) => ObservableBreakpointState.Pending;
		}

		internal class ErrorState : BreakpointState
		{
			public string ErrorMessage;

			public ErrorState(string errorMessage)
			{
				ErrorMessage = errorMessage;
			}

			public override ObservableBreakpointState GetObservableState(bool isEnabled) => ObservableBreakpointState.Error;
		}

		internal class BoundState : BreakpointState
		{
			private readonly BoundLocation[] myLocations;

			public BoundLocation[] Locations => myLocations;

			public BoundState(BoundLocation[] locations)
			{
				myLocations = locations;
			}

			public override ObservableBreakpointState GetObservableState(bool isEnabled)
			{
				if (!isEnabled)
					return ObservableBreakpointState.Disabled;
				return ObservableBreakpointState.Enabled;
			}
		}
	}

	/// <summary>
	/// What each marker exposes for drawing: the owner's state, its enablement and whether it
	/// records.
	/// </summary>
	internal interface IBreakpointBinding
	{
		BreakpointState State { get; }
		bool IsEnabled { get; }
		bool IsRecording { get; }
	}

	/// <summary>
	/// Modified changes no list, so it raises no event and only updates the source node.
	/// </summary>
	public enum BreakpointChange
	{
		Added = 0,
		Removed = 1,
		Modified = 2,
	}

	/// <summary>
	/// GetToggleAction picks ToggleAuto for Alt and Record for Control; ToggleLocation resolves
	/// ToggleAuto before acting.
	/// </summary>
	public enum ToggleAction
	{
		Toggle = 0,
		ToggleEnabled = 1,
		ToggleAuto = 2,
		Record = 3,
	}
}
