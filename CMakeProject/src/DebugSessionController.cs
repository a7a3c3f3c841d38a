/*
 * Connects a CMake project to a GDB debug session and exposes that session as a SessionBase with
 * breakpoints, call stacks, threads, expressions, memory and disassembly. The constructor creates
 * the launch session, subscribes to its stop, resume and breakpoint events and opens the GDB
 * session and combined output tool windows. StartSession must run next, because it starts GDB and
 * obtains the controller that most later queries go through. Stop and exit events update shared
 * state under a lock and raise StateChanged. GetCallStack reads that state and builds a new
 * StackFrameSet only when the stop counter differs from the cached set's index. The nested classes
 * wrap breakpoints, bound locations, threads, frames and variable children into the handle types
 * the caller's interfaces expect.
 */
using BSPEngine;
using Dravidor.Core.Tools;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.ProjectSystem.VisualGDB;
using GardaTec;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDBExpressions;
using VisualGDBExtensibility;

/// <summary>
/// The expected order of use is: construct, StartSession, then queries such as GetCallStack and
/// CreateBreakpointManager, and finally Dispose, which releases the breakpoint sync helper and then
/// the session.
/// </summary>
public class DebugSessionController : SessionBase, IDisposable
{
    /// <summary>
    /// Source of the service objects and the launch session; BreakpointStopItem also reaches
    /// through it to open a tool window.
    /// </summary>
    CMakeProject _project;
    GdbSession _session;
    VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl _sessionToolWindow;
    /// <summary>
    /// Taken from the project services and handed to the BreakpointSyncHelper; this class does not
    /// use it directly.
    /// </summary>
    readonly Dispatcher _dispatcher;
    readonly BreakpointSyncHelper _breakpointSync;
    /// <summary>
    /// Set by the first stop and never cleared; CreateExceptionInfo uses it together with
    /// _executionModeSet to tell whether the session ever got going.
    /// </summary>
    bool _hasStopped;
    /// <summary>
    /// Once SetExecutionMode has run, UpdateState stops forcing the mode back to the value used for
    /// any mode other than NonStop.
    /// </summary>
    bool _executionModeSet;
    bool _runRequested;
    /// <summary>
    /// Cached snapshot for the current stop; GetCallStack replaces it when its FrameIndex no longer
    /// equals _stopCounter, and clears it when the process cannot be inspected.
    /// </summary>
    StackFrameSet _stackFrames;
    GdbController _controller;
    StopEvent _lastStopEvent;
    /// <summary>
    /// Increases on every stop, on RecordThreadStop and on NotifyStateChanged(true). Its value
    /// becomes the FrameIndex of each new StackFrameSet, so any increment invalidates the cached
    /// frames.
    /// </summary>
    int _stopCounter;
    /// <summary>
    /// Written by RecordThreadStop. A new StackFrameSet shows it as the top frame only when its
    /// frameLevel equals that set's stop counter, so it is ignored after any later stop.
    /// </summary>
    StopLocation _pendingStopLocation;
    VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl _outputWindow;
    /// <summary>
    /// Read once from the debug settings in the constructor and applied to the controller in
    /// StartSession.
    /// </summary>
    bool _delayedThreadLoading;
    /// <summary>
    /// Refreshed only by UpdateState; CreateExceptionInfo reports it and uses it to decide whether
    /// to query a stop reason.
    /// </summary>
    bool _sessionFinished;
    /// <summary>
    /// Guards the writes in OnStopped and OnProcessExited and the read in GetCallStack, so the
    /// stopped flag, counter and last stop event are seen as one consistent set.
    /// </summary>
    readonly object _lock = new object();
    /// <summary>
    /// Starts true and is cleared only when the process exits; OnResumed does not change it.
    /// </summary>
    bool _isStopped = true;

    /// <summary>
    /// Only prepares the session and the tool windows; GDB is not started until StartSession.
    /// </summary>
    public DebugSessionController(CMakeProject project, DebugSessionStartMode startMode)
    {
        _project = project;
        _dispatcher = _project.services.o62;
        _breakpointSync = new BreakpointSyncHelper(_dispatcher, project.services.dqa2.ozh1(), project.services.dqa2.vm9(), project.services.dqa2.ki5.dj5.vg02.rlv2);
        // The launch session receives the sync helper so that breakpoints can be synchronized with
        // it once StartSession attaches the helper to the running session.
        _session = _project.CreateLaunchSession(startMode, _breakpointSync);
        // Handlers are attached here, before StartSession starts the session, so events from the
        // very first stop reach this controller.
        _session.m33(OnStopped);
        _session.ry5(OnResumed);
        _session.u5(OnBreakpointsChanged);
        _session.cu2(OnSessionEvent);

        // Obtains the GDB session tool window model and shows it, then binds it to the session
        // wrapper and announces that the session is starting.
        _sessionToolWindow = _project.services.dqa2.zuw.awl1<
            PortableVisualGDBDebugToolWindowType,
            VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl>(
            PortableVisualGDBDebugToolWindowType.GDBSession, lki.Show, null);

        _sessionToolWindow.SetSessionWrapperFromGUIThread(_session.bpk);
        _sessionToolWindow.OnSessionStarting(_session);

        // Also shows the combined output tool window; the reference is kept, but no member shown
        // here uses it afterwards.
        _outputWindow = _project.services.dqa2.zuw.awl1<
            PortableVisualGDBToolWindowType,
            VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>(
            PortableVisualGDBToolWindowType.CombinedOutput, lki.Show, null);

        _delayedThreadLoading = _project.services.va.Common.Debug.EnableDelayedVirtualThreadLoading;
    }

    void OnSessionEvent(object sender, fh42 e)
    {
    }

    /// <summary>
    /// Refreshes bound locations for every changed breakpoint that resolves to one of this
    /// controller's BreakpointHandle objects and raises one StateChanged event listing them all.
    /// Items resolving to anything else are skipped, a null list counts as empty, and no event is
    /// raised when nothing matched.
    /// </summary>
    void OnBreakpointsChanged(object sender, hxj e)
    {
        List<bx51> changed = new List<bx51>();

        foreach (hxj.yzv2 item in e.hi01 ?? Array.Empty<hxj.yzv2>())
            if (item.jjv1?.wv() is BreakpointManager.BreakpointHandle handle)
            {
                handle.RefreshLocations();
                changed.Add(handle);
            }

        if (changed.Count > 0)
            StateChanged?.Invoke(this, new ebr1.bxq(changed.ToArray()));
    }

    /// <summary>
    /// Forwards a resume from GDB as a StateChanged notification without touching the stop state.
    /// </summary>
    void OnResumed(object sender, o7s e)
    {
        StateChanged?.Invoke(this, new ebr1.t8o1());
    }

    /// <summary>
    /// Records the stop before raising any event, so a handler that calls GetCallStack sees the
    /// incremented counter and builds a fresh frame set.
    /// </summary>
    void OnStopped(object sender, StopEvent e)
    {
        lock (_lock)
        {
            _isStopped = true;
            _hasStopped = true;
            _lastStopEvent = e;
            Interlocked.Increment(ref _stopCounter);
        }
        // Stop reasons of kind dwe1.dgn2 raise their own notification type and return early; every
        // other reason raises the general stop notification.
        if (e.jj92 is dwe1.dgn2)
        {
            StateChanged?.Invoke(this, new ebr1.aos2());
            return;
        }
        StateChanged?.Invoke(this, new ebr1.zh9());
    }

    public event TypedEventHandler<SessionBase, ebr1> StateChanged;

    public void Dispose()
    {
        _breakpointSync?.Dispose();
        xwe1.Dispose(ref _session);
    }

    /// <summary>
    /// Starts GDB, subscribes to process exit and reads the initial thread id. A null controller
    /// means the start failed and is turned into an exception, so nothing else in this class can
    /// run without it.
    /// </summary>
    public drb2 StartSession()
    {
        _session.t11();
        _controller = _session.bpk.say1() ?? throw new Exception("Failed to start the GDB session");
        ((pck2)_controller).ur11(OnProcessExited);

        // The delayed virtual thread loading setting read in the constructor can only be applied
        // here, once the controller exists.
        if (_delayedThreadLoading)
            ((pck2)_controller).wnw2(true);

        CurrentThreadId = _controller.xpn1().bc72;
        // The breakpoint sync helper is attached to the session wrapper only after the controller
        // is available.
        _breakpointSync.omh1(_session.bpk);
        return _session.byg1;
    }

    /// <summary>
    /// Clearing the stopped flag makes every later GetCallStack return null, because the process
    /// can no longer be inspected.
    /// </summary>
    void OnProcessExited(pck2 stream, xik1 args)
    {
        lock (_lock)
        {
            _isStopped = false;
        }
        StateChanged?.Invoke(this, new ebr1.t5m2());
    }

    /// <summary>
    /// Records that a mode was chosen explicitly, so UpdateState no longer resets it and
    /// CreateExceptionInfo stops treating a not-yet-stopped session as suspicious. Only NonStop
    /// passes true.
    /// </summary>
    public void SetExecutionMode(r7u2 mode)
    {
        _executionModeSet = true;
        _session.lk1(mode == r7u2.NonStop);
    }

    public void Pause()
    {
        _session.a02();
    }

    public int? CurrentThreadId { get; private set; }

    /// <summary>
    /// A null session leaves the finished flag false because the null-conditional comparison yields
    /// false. Without an explicit mode, the session is switched to the mode used for anything but
    /// NonStop.
    /// </summary>
    public void UpdateState()
    {
        _sessionFinished = _session?.ez() == mbk2.Exited;
        if (!_executionModeSet)
            _session.lk1(false);
    }

    /// <summary>
    /// Passing true advances the stop counter, which forces GetCallStack to build a new
    /// StackFrameSet. RelocateTo passes true, while RecordThreadStop passes false because it has
    /// already incremented the counter itself.
    /// </summary>
    void NotifyStateChanged(bool incrementCounter)
    {
        if (incrementCounter)
            Interlocked.Increment(ref _stopCounter);
        StateChanged?.Invoke(this, new ebr1.tm41());
    }

    /// <summary>
    /// Turns any location kind into a target address. Absolute locations are used as given. Code
    /// locations use their own address or else a line lookup. Expressions are evaluated as written
    /// and then as an address-of. Source lines are looked up by file and line. An exception is
    /// thrown when nothing resolves.
    /// </summary>
    private ulong ResolveAddress(dvs2 location)
    {
        if (location is dvs2.a4w absolute)
            return absolute.zhi2;

        if (location is dvs2.z4x1 codeLocation)
        {
            // A code location that already knows its address skips the line table entirely.
            ulong? address = codeLocation.ww72?.um1();
            if (address.HasValue)
                return address.Value;

            if (codeLocation.ww72 is iql2 sourceLocation)
            {
                DebuggerSourceLocation source = sourceLocation.a01();
                if (source.IsValid && ((ky32)_controller).uw3(source.File.FullPath, source.OneBasedLine, out ulong start, out _))
                    return start;
            }
        }
        else
        {
            if (location is dvs2.k1u expression)
            {
                // Example: for the expression buf, GDB first evaluates buf itself. If that fails,
                // it evaluates &(buf), so non-scalar objects still yield an address. If both fail,
                // the expression text is put into the exception.
                if (_controller.x5r(expression.lm32, out ulong value, -1, -1))
                    return value;
                if (_controller.x5r("&(" + expression.lm32 + ")", out value, -1, -1))
                    return value;
                throw new Exception("Could not determine address of '" + expression.lm32 + "'");
            }

            if (location is dvs2.i7v1 sourceLine && ((ky32)_controller).uw3(sourceLine.tw11.FullPath, sourceLine.you2 + 1, out ulong lineAddress, out _))
                return lineAddress;
        }

        throw new Exception("Could not determine address for the requested location");
    }

    /// <summary>
    /// Keeps both the mapped document path, for the editor, and the raw GDB path, so the location
    /// can later be relocated through the session's path mapping.
    /// </summary>
    private SourceFrameLocation CreateSourceLocation(RawSourceFilePath path, int oneBasedLine, ulong? address)
    {
        return new SourceFrameLocation(this, MapToDocumentPath(path), oneBasedLine, address, path);
    }

    RawSourceFilePath MapToRawPath(DocumentPath path)
    {
        return _session.wl5(path.FullPath);
    }

    RawSourceLocation MapToRawLocation(DocumentPath path, int oneBasedLine)
    {
        return new RawSourceLocation(MapToRawPath(path), oneBasedLine);
    }

    /// <summary>
    /// An invalid raw path yields a default DocumentPath without consulting the session, which is
    /// how frames with no file information end up without a document.
    /// </summary>
    DocumentPath MapToDocumentPath(RawSourceFilePath path)
    {
        if (!path.IsValid)
            return default;
        return new DocumentPath(_session.l05(path));
    }

    /// <summary>
    /// Requests a session break object first and fails with an exception if none is returned. The
    /// returned manager owns that object and disposes it in its own Dispose.
    /// </summary>
    public txc1 CreateBreakpointManager(d0m1 flags)
    {
        nbs breakRequest = ((pck2)_session.bpk.say1()).ip61(false) ?? throw new Exception("Failed to request session break");
        return new BreakpointManager(this, breakRequest);
    }

    public void Run(bool value)
    {
        _runRequested = true;
        _session.rl2(value);
    }

    /// <summary>
    /// Copies the stopped flag, counter and last stop event under the lock, then decides whether
    /// frames can be shown. Example: the cache holds index 3 and a new stop makes the counter 4, so
    /// a new set is built; a second call at 4 returns the same set.
    /// </summary>
    public xen2 GetCallStack(odi2 request)
    {
        int stopCounter;
        StopEvent stopEvent;
        bool isStopped;
        lock (_lock)
        {
            isStopped = _isStopped;
            stopCounter = _stopCounter;
            stopEvent = _lastStopEvent;
        }

        // No frames are available after process exit or when the controller's checks report that
        // it cannot be inspected right now; the cache is dropped so a stale set is never returned
        // later.
        if (!isStopped || ((pck2)_controller).jr51() || !((pck2)_controller).gkd())
        {
            _stackFrames = null;
            return null;
        }

        if (_stackFrames?.FrameIndex != stopCounter)
            _stackFrames = new StackFrameSet(this, stopCounter, stopEvent, _pendingStopLocation);
        return _stackFrames;
    }

    /// <summary>
    /// Asks GDB for a stop reason only when the session never stopped and no mode was set, when it
    /// has finished, or when an exception was passed in. Returns null when there is neither an
    /// exception nor a reason to report.
    /// </summary>
    public hqd1 CreateExceptionInfo(Exception exception)
    {
        h031 stopReason = null;
        if ((!_hasStopped && !_executionModeSet) || _sessionFinished || exception != null)
            stopReason = _session?.bpk?.jwx2()?.wtw2(null);

        if (exception == null && stopReason == null)
            return null;

        return new bvb(exception, stopReason, _sessionFinished);
    }

    /// <summary>
    /// Translates portable breakpoint requests into GDB breakpoint locations and wraps each created
    /// breakpoint in a BreakpointHandle. The controller is captured at creation, so the manager
    /// must be created after StartSession.
    /// </summary>
    private class BreakpointManager : txc1, IDisposable
    {
        readonly GdbController _controller;
        readonly DebugSessionController _owner;
        nbs _breakRequest;

        public BreakpointManager(DebugSessionController owner, nbs breakRequest)
        {
            _controller = owner._session.bpk.say1();
            _owner = owner;
            _breakRequest = breakRequest;
        }

        /// <summary>
        /// Source requests must map to a valid raw path or an exception is thrown. Symbols use
        /// offset 0, data breakpoints use the expression or a raw address, and assembly locations
        /// use symbol plus offset or a bare offset. An unrecognized request kind returns null
        /// without creating anything.
        /// </summary>
        public bx51 CreateBreakpoint(PortableBreakpointRequest request, BasicBreakpointConfiguration configuration, o2k context)
        {
            q5j2 location = null;
            if (request is PortableBreakpointRequest.BySourceLocation bySource)
            {
                if (!_owner.MapToRawPath(bySource.Location.File).IsValid)
                    throw new Exception("Invalid breakpoint file: " + bySource.Location.File.ToString());
                location = new q5j2.j2f(_owner.MapToRawLocation(bySource.Location.File, bySource.Location.OneBasedLine), bySource.Location.File.FullPath);
            }
            else if (request is PortableBreakpointRequest.BySymbol bySymbol)
                location = new q5j2.tss2(bySymbol.SymbolName, 0, false);
            else if (request is PortableBreakpointRequest.Data data)
            {
                if (data.Expression != null)
                    location = new q5j2.bta2(data.Expression);
                else
                    location = new q5j2.bta2($"*0x{data.KnownAddress.Value:x8}");
            }
            else if (request is PortableBreakpointRequest.ByAssemblyLocation byAssembly)
            {
                if (byAssembly.SymbolName != null)
                    location = new q5j2.tss2(byAssembly.SymbolName, (int)byAssembly.Offset, false);
                else
                    location = new q5j2.pzb(byAssembly.Offset, false);
            }

            if (location != null)
            {
                // The configuration is applied right after creation, so a new breakpoint
                // immediately gets its enabled state, condition and pass count.
                pdh2 breakpoint = _owner._session.i42(location);
                BreakpointHandle handle = new BreakpointHandle(_owner, breakpoint, request, context);
                handle.ApplyConfiguration(configuration);
                return handle;
            }
            return null;
        }

        /// <summary>
        /// Only handles created by this manager are accepted; anything else, including null, raises
        /// an ArgumentException naming the received type.
        /// </summary>
        public void RemoveBreakpoint(bx51 breakpoint)
        {
            if (!(breakpoint is BreakpointHandle handle))
                throw new ArgumentException("Invalid breakpoint type: " + breakpoint?.GetType()?.Name);
            handle.boundBreakpoint.uw2();
        }

        public void UpdateBreakpoint(bx51 breakpoint, BasicBreakpointConfiguration configuration)
        {
            if (!(breakpoint is BreakpointHandle handle))
                throw new ArgumentException("Invalid breakpoint type: " + breakpoint?.GetType()?.Name);
            handle.ApplyConfiguration(configuration);
        }

        /// <summary>
        /// The location must be a BoundLocation; the enabled state is sent to GDB and then mirrored
        /// in the location's own flag.
        /// </summary>
        public void SetLocationEnabled(bx51 breakpoint, wmu1 location, bool enabled)
        {
            if (!(location is BoundLocation bound))
                throw new ArgumentException("Invalid bound breakpoint type: " + location?.GetType()?.Name);
            bound.SetEnabled(enabled);
        }

        /// <summary>
        /// Releases the session break object obtained in CreateBreakpointManager.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)_breakRequest).Dispose();
        }

        /// <summary>
        /// Snapshot of one resolved breakpoint location. When GDB supplies a valid source position,
        /// it is shown as a source location with the address attached; otherwise only the address
        /// is kept.
        /// </summary>
        private class BoundLocation : wmu1
        {
            BreakpointHandle _handle;
            readonly evu _location;
            readonly IByteBlock _sourceLocation;
            readonly string _description;
            readonly string _symbol;
            readonly ulong _address;

            public BoundLocation(BreakpointHandle handle, evu location)
            {
                _handle = handle;
                _location = location;
                IsEnabled = location.re4();
                if (location.j43().IsValid)
                    _sourceLocation = handle.Owner.CreateSourceLocation(location.j43().File, location.j43().OneBasedLine, location.l56());
                else
                    _sourceLocation = new ByteBlock(location.l56());
                _description = location.ps1();
                _address = location.l56();
            }

            public IByteBlock SourceLocation => _sourceLocation;

            public string Description => _description;

            public string Symbol => _symbol;

            public bool IsEnabled { get; set; }

            public ulong Address => _address;

            /// <summary>
            /// GDB is updated first and the cached flag afterwards, so the flag reflects the last
            /// value that was actually sent.
            /// </summary>
            public void SetEnabled(bool enabled)
            {
                _location.yt4(enabled);
                IsEnabled = enabled;
            }
        }

        /// <summary>
        /// Wraps one GDB breakpoint together with the request and context it came from. Locations,
        /// hit counts, conditions and pass counts are supported only when the breakpoint is of the
        /// extended lbm kind.
        /// </summary>
        internal class BreakpointHandle : bx51
        {
            DebugSessionController _owner;
            BasicBreakpointConfiguration _configuration;
            lbm _extendedBreakpoint;
            public readonly pdh2 boundBreakpoint;
            readonly PortableBreakpointRequest _request;
            readonly o2k _context;
            BoundLocation[] _locations;

            public DebugSessionController Owner => _owner;

            public BreakpointHandle(DebugSessionController owner, pdh2 breakpoint, PortableBreakpointRequest request, o2k context)
            {
                _owner = owner;
                boundBreakpoint = breakpoint;
                _request = request;
                _context = context;
                // Attaches the handle to the GDB breakpoint through uo4, and loads the locations
                // right away for extended breakpoints.
                breakpoint.uo4(this);
                _extendedBreakpoint = breakpoint as lbm;
                if (_extendedBreakpoint != null)
                    RefreshLocations();
            }

            public PortableBreakpointRequest Request => _request;

            public o2k Context => _context;

            /// <summary>
            /// Non-extended breakpoints always report 0 hits, and setting the count on them does
            /// nothing.
            /// </summary>
            public int HitCount
            {
                get => _extendedBreakpoint?.m34() ?? 0;
                set
                {
                    if (_extendedBreakpoint != null)
                        _extendedBreakpoint.d13(value);
                }
            }

            public wmu1[] Locations => _locations;

            /// <summary>
            /// Only fields that differ from the previously applied configuration are sent to GDB.
            /// Condition and pass count changes go only to extended breakpoints. The new
            /// configuration is stored last, so the next call compares against it.
            /// </summary>
            internal void ApplyConfiguration(BasicBreakpointConfiguration configuration)
            {
                if (configuration.IsDisabled != _configuration.IsDisabled)
                    boundBreakpoint.aw4(!configuration.IsDisabled);

                if (boundBreakpoint is lbm extended)
                {
                    if (configuration.Condition != _configuration.Condition)
                        extended.ge5(configuration.Condition.Condition, configuration.Condition.OnlyWhenChanged);
                    if (configuration.PassCount != _configuration.PassCount)
                        extended.s64(configuration.PassCount.Mode, configuration.PassCount.Count);
                }
                _configuration = configuration;
            }

            /// <summary>
            /// Rebuilds every BoundLocation from GDB's current list, with a null list becoming an
            /// empty array. Non-extended breakpoints keep a null location array.
            /// </summary>
            internal void RefreshLocations()
            {
                if (_extendedBreakpoint != null)
                    _locations = DataExtensions.ArraySelect<evu, BoundLocation>(_extendedBreakpoint.d14() ?? Array.Empty<evu>(), l => new BoundLocation(this, l));
            }

            /// <summary>
            /// Returns the first location whose address matches exactly, or null when there is none
            /// or the locations were never loaded.
            /// </summary>
            public wmu1 FindLocation(ulong address)
            {
                return _locations?.FirstOrDefault(l => l.Address == address);
            }
        }
    }

    /// <summary>
    /// A frame or breakpoint position that carries an optional address through ByteBlock, the
    /// document path and line shown to the user, and the raw GDB path used for relocation.
    /// </summary>
    private class SourceFrameLocation : ByteBlock, apv1, iql2, IByteBlock
    {
        readonly DebugSessionController _owner;
        readonly DebuggerSourceLocation _location;
        RawSourceFilePath _rawPath;

        public SourceFrameLocation(DebugSessionController owner, DocumentPath path, int oneBasedLine, ulong? address, RawSourceFilePath rawPath)
            : base(address)
        {
            _owner = owner;
            _location = new DebuggerSourceLocation(path, oneBasedLine);
            _rawPath = rawPath;
        }

        public DebuggerSourceLocation Location => _location;

        public string FilePath => _rawPath.Path;

        /// <summary>
        /// Tells the session's path mapping to send the raw GDB path to the new document path, then
        /// advances the stop counter so the next GetCallStack rebuilds its frames with that
        /// mapping.
        /// </summary>
        public void RelocateTo(DocumentPath newPath)
        {
            _owner._session.bpk.lu6()?.s19(_rawPath, newPath.FullPath);
            _owner.NotifyStateChanged(true);
        }
    }

    /// <summary>
    /// Location recorded by RecordThreadStop. Despite its name, frameLevel holds the stop counter
    /// value at recording time, and it is compared with StackFrameSet's frame index.
    /// </summary>
    private class StopLocation : SourceFrameLocation
    {
        public readonly int frameLevel;

        public StopLocation(DebugSessionController owner, DocumentPath path, int oneBasedLine, ulong? address, int frameLevel)
            : base(owner, path, oneBasedLine, address, default)
        {
            this.frameLevel = frameLevel;
        }
    }

    /// <summary>
    /// Wraps a GDB thread and its thread-list entry. A handle may start without a thread and then
    /// fetch the placeholder thread with id -99 on first use; UpdateThreads replaces that
    /// placeholder later.
    /// </summary>
    private class ThreadHandle : jcr2
    {
        tch _thread;
        pao2 _threadInfo;

        public ThreadHandle(tch thread, pao2 threadInfo = default)
        {
            _thread = thread;
            _threadInfo = threadInfo;
        }

        /// <summary>
        /// Falls back to id 1 when no thread object is attached.
        /// </summary>
        public int GetThreadId() => _thread?.mh4() ?? 1;

        /// <summary>
        /// Identity comparison; GetThreads reuses the same handle for the stopped thread so this
        /// holds across calls.
        /// </summary>
        public bool IsSameThread(jcr2 other) => ReferenceEquals(other, this);

        public override string ToString()
        {
            if (_thread != null)
                return $"Thread #{_thread.mh4()}";
            return "Initial thread";
        }

        internal pao2 GetThreadInfo(GdbSession session, IRequestContext context) => _threadInfo;

        /// <summary>
        /// Lazily fetches the thread with the placeholder id -99 when none has been attached yet.
        /// </summary>
        internal tch GetThread(GdbSession session, IRequestContext context) => _thread ?? (_thread = session.aq4(-99));

        internal IStackFrame[] GetFrames(GdbSession session, hbw options, int firstFrame, int count, IRequestContext context)
        {
            return GetThread(session, context).ab3(options, firstFrame, count, context);
        }

        /// <summary>
        /// First swaps the placeholder -99 thread for the controller's reported thread id, then
        /// looks that id up in the list to refresh the cached info. If the placeholder was replaced
        /// but not found and the list has exactly one entry, that single thread is adopted.
        /// </summary>
        internal void UpdateThreads(GdbSession session, pao2[] threads, IRequestContext context)
        {
            bool resolvedThread = false;
            bool found = false;
            if (_thread.mh4() == -99)
            {
                int threadId = ((pck2)session.bpk.say1()).poa1();
                _thread = session.aq4(threadId);
                resolvedThread = true;
            }

            foreach (pao2 info in threads ?? Array.Empty<pao2>())
            {
                if (info.r2g == _thread?.mh4())
                {
                    _threadInfo = info;
                    found = true;
                    break;
                }
            }

            if (resolvedThread && !found && !DataExtensions.IsNullOrEmpty(threads) && threads.Length == 1)
            {
                _thread = session.aq4(threads[0].r2g);
                _threadInfo = threads[0];
            }
        }

        /// <summary>
        /// Compares against the cached thread-list entry, so it only matches after that entry has
        /// been set by the constructor or UpdateThreads.
        /// </summary>
        internal bool IsCurrentThread(int threadId) => _threadInfo.r2g == threadId;
    }

    /// <summary>
    /// Serves expression, variable and child queries for one StackFrameSet. Most methods accept
    /// only ExpressionNode objects and throw for anything else. Calls that reach GDB run inside the
    /// scope that gq8 returns for the request context, which is disposed when the call ends.
    /// </summary>
    private class ExpressionEvaluator : wcd
    {
        readonly DebugSessionController _owner;

        public ExpressionEvaluator(DebugSessionController owner)
        {
            _owner = owner;
        }

        public void ValidateExpression(ValueNodeBase node)
        {
            if (!(node is ExpressionNode))
                throw new Exception("Invalid expression object");
        }

        public ktv2 CreateChildEnumerator(ValueNodeBase node)
        {
            return new ChildEnumerator(this, node as ExpressionNode ?? throw new Exception("Invalid expression object"));
        }

        /// <summary>
        /// Resolves the frame from the handle, builds an evaluation context for it, and creates the
        /// expression; a null result is reported as a failure instead of returning an empty node.
        /// </summary>
        public NodeModel CreateExpression(IRequestContext context, jis1 frameHandle, string text, htp2 options)
        {
            IStackFrame frame = (frameHandle as StackFrameSet.FrameHandle ?? throw new Exception("Missing stack frame")).GetStackFrame(_owner._session);
            EvaluationContext evaluator = _owner._session.zy1(frame);
            IExpression expression = evaluator.rs3(text, 10, null, null);
            if (expression == null)
                throw new Exception("Failed to create a GDB expression");
            return ExpressionNode.Create(expression, evaluator, null);
        }

        public void SetExpressionValue(ValueNodeBase node, string value, IRequestContext context)
        {
            ExpressionNode expression = node as ExpressionNode ?? throw new Exception("Invalid expression object");
            using (_owner._controller.gq8(context))
            {
                if (!expression.Expression.TrySetValue(value, out string error))
                    throw new Exception(error ?? "Failed to set expression value");
            }
        }

        /// <summary>
        /// Resolves the address once and then fills only the parts the flags request. Unrequested
        /// values stay null, and the size stays -1. The symbol size is looked up only when a symbol
        /// was found.
        /// </summary>
        public cc91 GetExpressionInfo(dvs2 location, rrl2 flags, IRequestContext context)
        {
            GdbController controller = _owner._controller;
            using (_owner._controller.gq8(context))
            {
                string symbol = null;
                ulong? symbolAddress = null;
                int symbolSize = -1;
                ulong? address = null;
                string memoryRegion = null;
                ulong resolvedAddress = _owner.ResolveAddress(location);

                if (flags.HasFlag(rrl2.Symbol))
                {
                    symbol = ((ky32)controller).bg71(resolvedAddress, out ulong symbolStart);
                    symbolAddress = symbolStart;
                    if (symbol != null && flags.HasFlag(rrl2.SymbolSize))
                        symbolSize = controller.fk82(symbol, false);
                }

                if (flags.HasFlag(rrl2.Address))
                    address = resolvedAddress;

                // The memory region name comes from the device memory map of the loaded MCU. Any
                // failure while reading it is swallowed, which leaves the region null instead of
                // failing the whole query.
                if (flags.HasFlag(rrl2.MemoryRegion))
                {
                    if (_owner._session.bpk.p732?.ozx1 is ueo target)
                    {
                        try
                        {
                            AdvancedMemoryMap map = ((LoadedBSP.LoadedMCU)target.pbd2)?.ExpandedMCU?.GetEffectiveMemoryMap();
                            memoryRegion = map?.FindMatchingMemory(resolvedAddress)?.Name;
                        }
                        catch
                        {
                        }
                    }
                }

                return new cc91(symbol, symbolAddress, address, memoryRegion, symbolSize);
            }
        }

        /// <summary>
        /// A null detail is turned into a NotSupportedException.
        /// </summary>
        public T GetDetail<T>(IDetailSource<T> source, IRequestContext context)
        {
            T result = source.s22(context);
            if (result != null)
                return result;
            throw new NotSupportedException("Failed to fetch expression detail");
        }

        /// <summary>
        /// Locals requests return every local that is an IExpression. Name requests evaluate each
        /// name separately and skip names that throw or produce no expression, so one bad name does
        /// not lose the others. Any other request kind throws.
        /// </summary>
        public NodeModel[] GetVariables(jis1 frameHandle, re11 request, IRequestContext context)
        {
            IStackFrame frame = (frameHandle as StackFrameSet.FrameHandle ?? throw new Exception("Missing stack frame")).GetStackFrame(_owner._session);
            EvaluationContext evaluator = _owner._session.zy1(frame);

            if (request is re11.mwo)
                return DataExtensions.ArraySelect<IExpression, NodeModel>(DataExtensions.EnsureNotNull(frame.GetLocals()).OfType<IExpression>(), e => ExpressionNode.Create(e, evaluator, null));

            if (request is re11.eb6 byName)
            {
                List<NodeModel> result = new List<NodeModel>();
                foreach (string name in byName.mkd2 ?? Array.Empty<string>())
                {
                    try
                    {
                        IExpression expression = evaluator.rs3(name, 10, null, null);
                        if (expression == null)
                            continue;
                        result.Add(ExpressionNode.Create(expression, evaluator, null));
                    }
                    catch
                    {
                    }
                }
                return result.ToArray();
            }

            throw new NotSupportedException("Invalid bulk variable request");
        }

        public string GetTypeName(ValueNodeBase node, IRequestContext context)
        {
            return (node as ExpressionNode ?? throw new Exception("Invalid expression object")).Expression.Type;
        }

        public ulong? GetAddress(ValueNodeBase node, IRequestContext context)
        {
            return (node as ExpressionNode ?? throw new Exception("Invalid expression object")).GetAddress(context);
        }

        public long? GetSize(ValueNodeBase node, IRequestContext context)
        {
            // The expression size is cast to long, so a value is always returned and never null.
            return (long)(node as ExpressionNode ?? throw new Exception("Invalid expression object")).Expression.Size;
        }

        /// <summary>
        /// Uses the parent node's type name, not the node's own, to find where that type is
        /// defined, and takes the first valid definition only. Nodes without a parent or without a
        /// known definition get a default location.
        /// </summary>
        public DebuggerSourceLocation GetSourceLocation(ValueNodeBase node, IRequestContext context)
        {
            string typeName = (node as ExpressionNode ?? throw new Exception("Invalid expression object")).Parent?.Expression?.Type;
            if (typeName != null)
            {
                FileAndOneBasedLine[] definitions = ((ky32)_owner._controller).h8m1(typeName);
                FileAndOneBasedLine? definition = definitions?.FirstOrDefault();
                if (definition.HasValue && definition.Value.IsValid)
                    return new DebuggerSourceLocation(_owner.MapToDocumentPath(new RawSourceFilePath(definition.Value.File)), definition.Value.Line);
            }
            return default;
        }

        public string GetValueText(ValueNodeBase node, IRequestContext context)
        {
            return (node as ExpressionNode ?? throw new Exception("Invalid expression object")).GetFullName();
        }

        /// <summary>
        /// Builds the frame-variable tree from the names returned by the evaluation context,
        /// treating a null result as an empty list. When the session target is a ueo, it receives
        /// the node list together with the expanded node names. An empty list yields null.
        /// </summary>
        public kco GetVariableTree(jis1 frameHandle, string[] expandedNodes, IRequestContext context)
        {
            IStackFrame frame = (frameHandle as StackFrameSet.FrameHandle ?? throw new Exception("Missing stack frame")).GetStackFrame(_owner._session);
            EvaluationContext evaluator = _owner._session.zy1(frame);
            List<kco.fpt1> nodes = htv.xmk(evaluator.n62(16), name => new FrameVariable(evaluator, name)) ?? new List<kco.fpt1>();

            if (_owner._session.bpk.p732?.ozx1 is ueo target)
                target.p5h(nodes, expandedNodes);

            if (nodes.Count == 0)
                return null;
            return new kco(nodes);
        }

        /// <summary>
        /// Only FrameVariable nodes can be assigned here; any other node type reports false.
        /// </summary>
        public bool SetChildValue(udt2 node, string value, IRequestContext context)
        {
            return (node as FrameVariable)?.AssignValue(value, context) ?? false;
        }

        /// <summary>
        /// Pages through the children of one expression node. The child count is queried once and
        /// cached, with -1 meaning not yet queried. The first range returned with the count is
        /// reused for index 0 instead of being queried again.
        /// </summary>
        private class ChildEnumerator : ktv2, IDisposable
        {
            ExpressionEvaluator _evaluator;
            readonly ExpressionNode _parent;
            IExpressionChildProvider _children;
            readonly EvaluationContext _context;
            int _nextIndex;
            private const int BatchSize = 100;
            ExpressionChildRange _firstRange;
            int _count = -1;

            public ChildEnumerator(ExpressionEvaluator evaluator, ExpressionNode parent)
            {
                _evaluator = evaluator;
                _parent = parent;
                _children = parent.Expression.Children;
                _context = parent.Evaluator;
            }

            public void Dispose()
            {
            }

            int GetCount()
            {
                if (_count == -1)
                    _count = _children?.QueryChildrenCount(out _firstRange) ?? 0;
                return _count;
            }

            /// <summary>
            /// Returns batches of up to 100 children and null once all have been read. Example:
            /// with 250 children and no first range, queries cover 0 to 100, 100 to 200 and 200 to
            /// 250, and the fourth call returns null.
            /// </summary>
            public NodeModel[] NextChildren(IRequestContext context)
            {
                using (_evaluator._owner._controller.gq8(context))
                {
                    int count = GetCount();
                    if (_nextIndex >= count)
                        return null;

                    ExpressionChildRange range = null;
                    if (_nextIndex == 0)
                        range = _firstRange;
                    if (range == null)
                        range = _children.QueryChildren(_nextIndex, Math.Min(BatchSize, count - _nextIndex));
                    if (range?.Children == null)
                        return null;

                    // The next index comes from the range GDB actually returned, not from the
                    // requested size, so a shorter range does not skip children.
                    _nextIndex = range.FirstChildIndex + range.Children.Count;
                    return DataExtensions.ArraySelect<IExpression, NodeModel>(range.Children, e => ExpressionNode.Create(e, _context, _parent));
                }
            }

            public ym8 CreateCursor(IRequestContext context)
            {
                using (_evaluator._owner._controller.gq8(context))
                {
                    return new ChildCursor(this, GetCount(), _firstRange, _context);
                }
            }

            /// <summary>
            /// Random-access view over the same children. The cached first range is reused only for
            /// a request with exactly its start index and length; every other request queries GDB.
            /// </summary>
            private class ChildCursor : ym8
            {
                readonly ChildEnumerator _enumerator;
                readonly int _count;
                readonly ExpressionChildRange _firstRange;
                readonly EvaluationContext _context;

                public int Count => _count;

                public ChildCursor(ChildEnumerator enumerator, int count, ExpressionChildRange firstRange, EvaluationContext context)
                {
                    _enumerator = enumerator;
                    // A negative count such as the -1 sentinel is clamped to 0.
                    _count = Math.Max(0, count);
                    _firstRange = firstRange;
                    _context = context;
                }

                public NodeModel[] GetChildren(int firstIndex, int count, IRequestContext context)
                {
                    using (_enumerator._evaluator._owner._controller.gq8(context))
                    {
                        ExpressionChildRange range;
                        if (_firstRange != null && firstIndex == _firstRange.FirstChildIndex && count == _firstRange.Children.Count)
                            range = _firstRange;
                        else
                            range = _enumerator._children.QueryChildren(firstIndex, count);

                        if (range?.Children == null)
                            return null;

                        return DataExtensions.ArraySelect<IExpression, NodeModel>(range.Children, e => ExpressionNode.Create(e, _context, _enumerator._parent));
                    }
                }
            }
        }

        /// <summary>
        /// Variable named in the evaluator's variable tree. Assignments go through the name with a
        /// dollar prefix, so the name r0 is written as $r0.
        /// </summary>
        private class FrameVariable : udt2
        {
            EvaluationContext _context;
            string _name;

            public string ExpressionName => "$" + _name;

            public FrameVariable(EvaluationContext context, string name)
            {
                _context = context;
                _name = name;
            }

            /// <summary>
            /// Reports true after the assignment call without checking any result from it.
            /// </summary>
            internal bool AssignValue(string value, IRequestContext context)
            {
                _context.an4(ExpressionName, value);
                return true;
            }
        }
    }

    /// <summary>
    /// Stop item for a signal stop. Its summary is the event text, and its icon depends on the
    /// event's ixv flag.
    /// </summary>
    private class SignalStopItem : mhg2, wq52, d6a, lk11
    {
        public readonly dwe1.efu1 stopEvent;
        readonly Enum _icon;

        public SignalStopItem(dwe1.efu1 stopEvent)
        {
            this.stopEvent = stopEvent;
            if (stopEvent.ixv)
            {
                _icon = (Dravidor.Core.StatusReportType)4;
                return;
            }
            _icon = (DravidorDevTools.Tools.GeneralizedSymbolType)18;
        }

        public string Summary => stopEvent.wcy1;

        public Enum Icon => _icon;

        public bool CanNavigate => true;

        public void Activate()
        {
            npi2.w9q2.dj()?.xt2(null);
        }

        public qjq? CreateTraceEvent() => new qjq((TraceEventIcon)7, Summary);
    }

    /// <summary>
    /// Stop item for a stop at a known breakpoint. The summary uses the request's short stop-reason
    /// text, and the trace event uses the long text, or Breakpoint when there is no handle.
    /// </summary>
    private class BreakpointStopItem : mhg2, wq52, d6a, lk11
    {
        BreakpointManager.BreakpointHandle _breakpoint;
        readonly DebugSessionController _owner;
        readonly string _summary;
        readonly Enum _icon;

        public BreakpointStopItem(BreakpointManager.BreakpointHandle breakpoint, DebugSessionController owner)
        {
            _breakpoint = breakpoint;
            _owner = owner;
            _summary = breakpoint?.Request.FormatStopReason(false);
            _icon = (DebuggerActionIcons)1;
        }

        public string Summary => _summary;

        public Enum Icon => _icon;

        /// <summary>
        /// Assembly-location requests are never navigable; otherwise only requests that are not
        /// source-based report true.
        /// </summary>
        public bool CanNavigate
        {
            get
            {
                if (_breakpoint?.Request is PortableBreakpointRequest.ByAssemblyLocation)
                    return false;
                return _breakpoint?.Request is PortableBreakpointRequest.NonSourceBased;
            }
        }

        public void OpenBreakpoints()
        {
            _owner._project.services.dqa2.zuw.kh31((DebugToolWindowType)0, lki.ShowAndActivate);
        }

        public qjq? CreateTraceEvent() => new qjq((TraceEventIcon)4, _breakpoint?.Request.FormatStopReason(true) ?? "Breakpoint");
    }

    /// <summary>
    /// Used for breakpoint stops that do not resolve to one of this controller's handles, with a
    /// caller-supplied summary or a generic default.
    /// </summary>
    private class UnknownBreakpointItem : mhg2, wq52, d6a, lk11
    {
        readonly string _summary;
        readonly Enum _icon;

        public UnknownBreakpointItem(string summary = null)
        {
            _summary = summary ?? "Triggered an unknown breakpoint";
            _icon = (DebuggerActionIcons)1;
        }

        public string Summary => _summary;

        public Enum Icon => _icon;

        public bool CanNavigate => true;

        public qjq? CreateTraceEvent() => new qjq((TraceEventIcon)4, "Unknown Breakpoint");

        public void Activate()
        {
        }
    }

    private class EntryPointStopItem : mhg2, wq52, d6a, lk11, kxt1
    {
        public string Summary => "Entry point reached";

        public Enum Icon => (DebuggerActionIcons)1;

        public bool CanNavigate => true;

        public qjq? CreateTraceEvent() => new qjq((TraceEventIcon)1, "Entry Point");

        public void Activate()
        {
        }
    }

    /// <summary>
    /// Snapshot of one stop: the stopped thread, the stop item and stop info, the top frame and an
    /// expression evaluator. It also carries the operations the caller runs against that stop.
    /// FrameIndex is the stop counter at creation, and later handles carry it so they can be
    /// matched to this snapshot.
    /// </summary>
    private class StackFrameSet : xen2
    {
        readonly DebugSessionController _owner;
        readonly GdbController _controller;
        readonly StopEvent _stopEvent;
        n2e1? _frame;
        mhg2 _stopItem;
        readonly DebugSessionController.ExpressionEvaluator _evaluator;
        readonly int _frameIndex;
        readonly if6 _stopInfo;
        readonly ThreadHandle _thread;

        public StackFrameSet(DebugSessionController owner, int frameIndex, StopEvent stopEvent, StopLocation pendingLocation)
        {
            _owner = owner;
            _controller = owner._controller;
            _frameIndex = frameIndex;
            _stopEvent = stopEvent;
            _evaluator = new DebugSessionController.ExpressionEvaluator(owner);

            // The thread comes from the stop event's thread id, or id 1 when the event or its
            // reason is missing; no ThreadHandle is created if GDB has no such thread.
            tch thread = owner._session.aq4(stopEvent?.jj92?.x4t1 ?? 1);
            if (thread != null)
                _thread = new ThreadHandle(thread);

            // A location recorded by RecordThreadStop for this same counter value becomes the top
            // frame directly, so BuildFrame is never consulted for it.
            if (pendingLocation != null && pendingLocation.frameLevel == frameIndex && _thread != null)
                _frame = new n2e1(new FrameHandle(_thread, FrameIndex, null), 0, null, pendingLocation, null, null, null);

            if (stopEvent?.jj92 is dwe1.efu1 signal)
                _stopItem = new SignalStopItem(signal);
            else if (stopEvent?.jj92 is dwe1.aam1 breakpointStop)
            {
                if (breakpointStop.jzl is BreakpointManager.BreakpointHandle handle)
                {
                    ulong address = 0;
                    wmu1 location = null;
                    // The frame address from the stop record picks the exact bound location that
                    // was hit, which matters when one breakpoint is bound at several addresses.
                    if (stopEvent.hiy1 is r1q2 record)
                    {
                        if (record.w402?.j981?.m731("frame.addr", out address) ?? false)
                            location = handle.FindLocation(address);
                    }
                    _stopItem = new BreakpointStopItem(handle, _owner);
                    _stopInfo = new if6.hp02(handle, location, (d6a)_stopItem);
                }
                else if (breakpointStop.jzl is GdbSession.iej1 fallback)
                    _stopItem = new UnknownBreakpointItem("Triggered a fallback breakpoint in " + fallback.syh2 + " because no other breakpoint got bound");
                else
                    _stopItem = new UnknownBreakpointItem(null);
            }
            else if (stopEvent?.jj92 is dwe1.zpc)
                _stopItem = new EntryPointStopItem();

            // Stops that did not produce breakpoint-specific stop info get generic stop info
            // wrapping whatever stop item was chosen, which may be none.
            if (StopInfo == null)
                _stopInfo = new if6((d6a)_stopItem);
        }

        public int FrameIndex => _frameIndex;

        /// <summary>
        /// The top frame is built lazily on first access and then reused for the life of this
        /// snapshot.
        /// </summary>
        public n2e1 Frame
        {
            get
            {
                if (!_frame.HasValue)
                    _frame = BuildFrame();
                return _frame.Value;
            }
        }

        /// <summary>
        /// Prefers the frame in GDB's stop record, using fullname over file and -1 when there is no
        /// line. Otherwise it reads $pc for the stopped thread at frame 0 and looks up its line.
        /// The language is set to cpp only when a source file was found.
        /// </summary>
        n2e1 BuildFrame()
        {
            bool hasSource = false;
            SourceFrameLocation location = null;

            if (_stopEvent?.hiy1 is r1q2 record)
            {
                cj72.q2m result = record.w402;
                if (result != null)
                {
                    cj72.pih1 frame = result.e7n2("frame") as cj72.pih1;
                    ulong? address = frame?.m731("addr");
                    string file = frame?.g7d2("fullname") ?? frame?.g7d2("file");
                    int line = frame?.pyy("line", -1) ?? -1;
                    if (address.HasValue || file != null)
                    {
                        hasSource = file != null;
                        location = _owner.CreateSourceLocation(new RawSourceFilePath(file), line, address);
                    }
                }
            }

            if (location == null)
            {
                if (_controller.x5r("$pc", out ulong pc, _thread?.GetThreadId() ?? 1, 0))
                {
                    FileAndOneBasedLine fileAndLine = ((ky32)_controller).gh82(pc);
                    hasSource = fileAndLine.File != null;
                    location = _owner.CreateSourceLocation(new RawSourceFilePath(fileAndLine.File), fileAndLine.Line, pc);
                }
            }

            return new n2e1(new FrameHandle(_thread, FrameIndex, null), 0, null, location, hasSource ? "cpp" : null, (wq52)_stopItem, null);
        }

        public if6 StopInfo => _stopInfo;

        public jcr2 Thread => _thread;

        public wcd ExpressionEvaluator => _evaluator;

        /// <summary>
        /// Continue resumes without a thread. Step commands target the handle's thread id, or -1
        /// when the argument is not a ThreadHandle. Commands not listed are ignored.
        /// </summary>
        public void ExecuteStepCommand(vbj command, jcr2 thread)
        {
            int threadId = (thread as ThreadHandle)?.GetThreadId() ?? -1;
            switch (command)
            {
                case vbj.Continue:
                    _owner._session.st3();
                    break;
                case vbj.StepInto:
                    _owner._session.vr(te42.Step, threadId);
                    break;
                case vbj.StepOver:
                    _owner._session.vr(te42.Next, threadId);
                    break;
                case vbj.StepOut:
                    _owner._session.vr(te42.Finish, threadId);
                    break;
                case vbj.StepIntoInstruction:
                    _owner._session.vr(te42.StepInstruction, threadId);
                    break;
                case vbj.StepOverInstruction:
                    _owner._session.vr(te42.NextInstruction, threadId);
                    break;
            }
        }

        public zjn2 GetFrameDescription(jcr2 thread, IRequestContext context)
        {
            pao2 info = (thread as ThreadHandle ?? throw new Exception("Invalid thread object")).GetThreadInfo(_owner._session, context);
            return new zjn2(info.r2g.ToString(), info.nas);
        }

        /// <summary>
        /// Uses the name from the thread-list entry and falls back to GDB's detailed thread
        /// description when that name is null.
        /// </summary>
        public lpk1 GetThreadName(jcr2 thread, IRequestContext context)
        {
            ThreadHandle handle = thread as ThreadHandle ?? throw new Exception("Invalid thread object");
            string name = handle.GetThreadInfo(_owner._session, context).soj2;
            if (name == null)
                name = handle.GetThread(_owner._session, context).kt3(gmb.Detailed).d0c2;
            return new lpk1(name);
        }

        /// <summary>
        /// Returns only the address when source resolution is not requested or the address has no
        /// valid line information.
        /// </summary>
        public IByteBlock GetSourceLocation(dvs2 location, bool resolveSource)
        {
            ulong address = _owner.ResolveAddress(location);
            if (resolveSource)
            {
                FileAndOneBasedLine fileAndLine = ((ky32)_controller).gh82(address);
                if (fileAndLine.IsValid)
                    return _owner.CreateSourceLocation(new RawSourceFilePath(fileAndLine.File), fileAndLine.Line, address);
            }
            return new ByteBlock(address);
        }

        /// <summary>
        /// Any nonzero error code from the read raises an exception instead of returning partial
        /// data.
        /// </summary>
        public byte[] ReadMemory(dvs2 location, int size, r2z options, IRequestContext context)
        {
            ulong address = _owner.ResolveAddress(location);
            byte[] data = _controller.bre1(address, size, out uint error);
            if (error != 0)
                throw new Exception("Memory read completed at unexpected location");
            return data;
        }

        /// <summary>
        /// The write is all or nothing: it returns the full length on success and 0 on failure.
        /// </summary>
        public int WriteMemory(dvs2 location, byte[] data, r2z options, IRequestContext context)
        {
            ulong address = _owner.ResolveAddress(location);
            if (!_controller.fky1(address, data, data.Length))
                return 0;
            return data.Length;
        }

        public rn92 GetDisassembly(sw71 request)
        {
            ulong address = _owner.ResolveAddress(request.sov1);
            return u1y.w1c(_controller, address, request.wha1, request.y8p);
        }

        public l0c2[] ResolveSourceFiles(sp02[] files, ncj options)
        {
            return u1y.c0f1(_controller, files, options, _owner.MapToDocumentPath);
        }

        /// <summary>
        /// Moves the thread to the resolved address, advances the stop counter and stores a
        /// StopLocation tagged with the new counter value. The next GetCallStack therefore builds a
        /// set that shows this location as its top frame. The line information comes from the
        /// address first, then from the requested source line, and otherwise only the address is
        /// kept.
        /// </summary>
        public void RecordThreadStop(jcr2 thread, dvs2 location, IRequestContext context)
        {
            if (!(thread is ThreadHandle handle))
                throw new Exception("Invalid thread object");

            ulong address = _owner.ResolveAddress(location);
            FileAndOneBasedLine fileAndLine = ((ky32)_controller).gh82(address);
            handle.GetThread(_owner._session, context).ye(address, null);
            int stopIndex = Interlocked.Increment(ref _owner._stopCounter);

            if (fileAndLine.IsValid)
                _owner._pendingStopLocation = new StopLocation(_owner, _owner.MapToDocumentPath(new RawSourceFilePath(fileAndLine.File)), fileAndLine.Line, address, stopIndex);
            else if (location is dvs2.i7v1 sourceLine)
                _owner._pendingStopLocation = new StopLocation(_owner, sourceLine.tw11, sourceLine.you2 + 1, address, stopIndex);
            else
                _owner._pendingStopLocation = new StopLocation(_owner, default, 0, address, stopIndex);

            // Passes false because the counter was already advanced above; passing true would move
            // it one step past the stored location's tag.
            _owner.NotifyStateChanged(false);
        }

        /// <summary>
        /// Forwards the request's dap value to the controller before creating the enumerator that
        /// reads frames lazily.
        /// </summary>
        public rmf2 StartStackFrameEnumeration(IRequestContext context, jcr2 thread, i8t2 request)
        {
            ThreadHandle handle = thread as ThreadHandle ?? throw new Exception("Invalid thread requested");
            _controller.k251(request.dap);
            return new StackFrameEnumerator(this, handle, request, context);
        }

        /// <summary>
        /// Refreshes the primary thread first so its cached id matches the current list. That same
        /// handle object is returned for its id, which keeps identity checks in IsSameThread and
        /// CreateFrame working. Other threads get new handles, and ids GDB cannot resolve are left
        /// out.
        /// </summary>
        public jcr2[] GetThreads(IRequestContext context)
        {
            pao2[] threads = _owner._session.tg4(context);
            List<jcr2> result = new List<jcr2>();
            _thread?.UpdateThreads(_owner._session, threads, context);

            foreach (pao2 info in DataExtensions.EnsureNotNull<pao2>(threads))
            {
                if (_thread?.IsCurrentThread(info.r2g) ?? false)
                    result.Add(_thread);
                else
                {
                    tch gdbThread = _owner._session.aq4(info.r2g);
                    if (gdbThread != null)
                        result.Add(new ThreadHandle(gdbThread, info));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Zero values from GDB are reported as null, so callers can tell a missing boundary from a
        /// real one.
        /// </summary>
        public gcn GetFrameRange(IRequestContext context, jis1 frameHandle, pby1 options)
        {
            FrameHandle handle = frameHandle as FrameHandle ?? throw new Exception("Invalid frame handle");
            ky32.tgl range = ((ky32)_controller).gzf2(handle.thread.GetThreadId(), handle.level, false, context);
            if (range == null)
                return null;
            return new gcn(new gcn.txv2(NullIfZero(range.kdj2()), NullIfZero(range.idy1()), NullIfZero(range.maa2())));
        }

        static ulong? NullIfZero(ulong value)
        {
            if (value == 0)
                return null;
            return value;
        }

        static int? NullIfZero(int value)
        {
            if (value == 0)
                return null;
            return value;
        }

        /// <summary>
        /// Identifies a frame by thread, stack level and the stop counter of the set that created
        /// it. Level is taken from the GDB frame when one is supplied and is 0 otherwise.
        /// </summary>
        public class FrameHandle : jis1
        {
            public readonly int level;
            internal readonly ThreadHandle thread;
            public readonly int frameIndex;
            IStackFrame _frame;

            public FrameHandle(ThreadHandle thread, int frameIndex, IStackFrame frame)
            {
                level = frame != null ? frame.Level : 0;
                this.thread = thread;
                this.frameIndex = frameIndex;
                _frame = frame;
            }

            /// <summary>
            /// Creates a GDB frame object for the thread id, or 1, at this level on first use and
            /// caches it.
            /// </summary>
            internal IStackFrame GetStackFrame(GdbSession session)
            {
                if (_frame == null)
                    _frame = new zqz(session.bpk, thread?.GetThreadId() ?? 1, new khu.u042 { agl2 = level });
                return _frame;
            }
        }

        private class StackFrameEnumerator : rmf2, IDisposable
        {
            readonly StackFrameSet _frameSet;
            readonly ThreadHandle _thread;
            readonly i8t2 _request;
            readonly IRequestContext _context;
            int _position;

            public StackFrameEnumerator(StackFrameSet frameSet, ThreadHandle thread, i8t2 request, IRequestContext context)
            {
                _frameSet = frameSet;
                _thread = thread;
                _request = request;
                _context = context;
            }

            public bool IsExhausted { get; private set; }

            public void Dispose()
            {
            }

            /// <summary>
            /// Reads frames from the current position onward. A count of int.MaxValue is passed as
            /// -1, meaning all remaining frames. The enumerator is exhausted after an empty result,
            /// after an all-frames request, or after a short batch. Example: asking for 20 and
            /// receiving 12 sets it exhausted at position 12.
            /// </summary>
            public n2e1[] NextFrames(int count)
            {
                if (IsExhausted)
                    return null;

                if (count == int.MaxValue)
                    count = -1;

                IStackFrame[] frames = _thread.GetFrames(_frameSet._owner._session, _request.aep1, _position, count, _context);
                if (DataExtensions.IsNullOrEmpty(frames))
                {
                    IsExhausted = true;
                    return null;
                }

                if (count == -1)
                    IsExhausted = true;
                else if (frames.Length < count)
                    IsExhausted = true;

                _position += frames.Length;
                return DataExtensions.ArraySelect<IStackFrame, n2e1>(frames, CreateFrame);
            }

            /// <summary>
            /// Frames without a function name show their address as at least eight hex digits, so
            /// 0x8000123 becomes 0x08000123. Argument hints are built only when the request asks
            /// for argument types or values.
            /// </summary>
            n2e1 CreateFrame(IStackFrame frame)
            {
                SourceFrameLocation location = _frameSet._owner.CreateSourceLocation(frame.FileAndLine.File, frame.FileAndLine.OneBasedLine, frame.Address);
                string functionName = frame.FunctionName ?? $"0x{frame.Address:x8}";

                string arguments = null;
                if ((_request.aep1 & (hbw.IncludeArgumentTypes | hbw.IncludeArgumentValues)) != 0)
                    arguments = frame.BuildArgumentsHint((_request.aep1 & hbw.IncludeArgumentTypes) != 0, (_request.aep1 & hbw.IncludeArgumentValues) != 0);

                mhg2 stopItem = null;
                // Only the top frame of the thread that stopped carries the stop item, so the stop
                // reason appears exactly once in the stack.
                if (ReferenceEquals(_thread, _frameSet.Thread) && frame.Level == 0)
                    stopItem = _frameSet._stopItem;

                return new n2e1(new FrameHandle(_thread, _frameSet.FrameIndex, frame), frame.Level, functionName, location, frame.FileAndLine.IsValid ? "cpp" : null, (wq52)stopItem, arguments);
            }
        }
    }
}
