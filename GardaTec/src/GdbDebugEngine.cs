using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Services;
using DravidorDevTools.Abstractions;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;

/// <summary>
/// The debug engine of a program run under Debian's gdb, driven through its machine interface
/// (GdbConnection). The debugger's worker (DebugSession2) runs it: CreateTarget starts gdb and
/// loads the program, RaiseStarted runs it (or attaches to it), each stop is handed out by
/// ReadMemory as a GdbStop (the IDebugSession of that stop), and Terminate ends gdb, which ends
/// the program it started (a program it attached to runs on).
/// The engine tells the worker of a stop with SessionPaused, of breakpoints gdb changed with
/// BreakpointsChanged, and of gdb's end (the program exited, or gdb was asked to exit) with
/// SessionDetached.
/// </summary>
internal class GdbDebugEngine : IDebugEngine, IDisposable
{
	readonly string _Program;
	readonly string _WorkingDirectory;
	readonly DebugSessionStartMode _Mode;
	readonly MainWorkspace _Workspace;
	/// <summary>The program's terminal: its output is kept here, and its input is empty.</summary>
	readonly string _OutputFile = Path.GetTempFileName();
	readonly object _Lock = new object();
	readonly Dictionary<int, GdbBreakpoint> _Breakpoints = new Dictionary<int, GdbBreakpoint>();
	readonly List<string> _Variables = new List<string>();
	GdbConnection _Gdb;
	GdbStop _Stop;
	bool _StopReported = true;
	bool _StartStopPending;
	volatile bool _Running;
	bool _Detached;
	int? _PointerSize;
	string _EndSummary;

	internal readonly GdbDataAccess DataAccess;
	internal readonly GdbEvaluator Evaluator;

	/// <summary>To attach (<paramref name="mode"/> Attach), <paramref name="processId"/> is the process that runs the program.</summary>
	public GdbDebugEngine(string program, string workingDirectory, DebugSessionStartMode mode, MainWorkspace workspace, int? processId = null)
	{
		_Program = program;
		ProcessId = processId;
		_WorkingDirectory = workingDirectory;
		_Mode = mode;
		_Workspace = workspace;
		DataAccess = new GdbDataAccess(this);
		Evaluator = new GdbEvaluator(this);
	}

	public int? ProcessId { get; private set; }

	public event TypedEventHandler<IDebugEngine, SessionEvent> StateChanged;

	public int? GetCurrentThreadId() => _Stop?.GetThreadId();

	public int? GetPointerSize() => _PointerSize;

	internal MiTuple Run(string command, WaitParameters status = default(WaitParameters)) => (_Gdb ?? throw new Exception("GDB is not running")).Run(command, status);

	/// <summary>Starts gdb and loads the program; gdb's error (a missing or unreadable program) ends the session.</summary>
	public DebuggerService CreateTarget()
	{
		_Gdb = new GdbConnection(_WorkingDirectory, OnRecord, OnExited);
		Run("-gdb-set mi-async on");
		Run("-inferior-tty-set " + Quote(_OutputFile));
		Run("-file-exec-and-symbols " + Quote(_Program));
		_PointerSize = (int?)EvaluateNumber("sizeof(void*)", null, default(WaitParameters));
		// The variables at file scope that the program's debug information names (its shared libraries are not loaded yet).
		MiTuple globals = Run("-symbol-info-variables").Tuple("symbols") ?? new MiTuple();
		return new GdbTarget(this, globals.List("debug").OfType<MiTuple>().SelectMany(f => f.List("symbols").OfType<MiTuple>()).Select(s => s.Text("name")).Distinct().ToArray());
	}

	/// <summary>
	/// Runs the program: to main when <paramref name="stopAtMain"/> is set, to its first instruction
	/// for a start at the entry point. To attach, gdb stops the process where it is.
	/// </summary>
	public void RaiseStarted(bool stopAtMain)
	{
		try
		{
			if (_Mode == DebugSessionStartMode.Attach)
				Resume("-target-attach " + ProcessId, true);
			else if (_Mode == DebugSessionStartMode.StepIntoEntryPoint)
				Resume("-interpreter-exec console starti", true);
			else
				Resume(stopAtMain ? "-exec-run --start" : "-exec-run", stopAtMain);
		}
		catch (Exception ex)
		{
			_EndSummary = (_Mode == DebugSessionStartMode.Attach ? "GDB could not attach to " : "GDB could not start ") + _Program + ": " + ex.Message;
			RaiseDetached();
			throw;
		}
		StateChanged?.Invoke(this, new SessionEvent.SessionStarted());
	}

	/// <summary>Terminate ends gdb and the program it started; Break interrupts the program when it runs.</summary>
	public void RaiseStopped(StopKind kind)
	{
		if (kind == StopKind.Terminate)
		{
			_EndSummary = _EndSummary ?? "Debugging was stopped.";
			Terminate();
		}
		else
			Suspend();
	}

	public IFrameCache ResolveBreakpoint(ResolutionFlags flags) => _Gdb == null || _Gdb.HasExited ? null : new BreakpointTable(this);

	/// <summary>
	/// The stop the program is at, or null while it runs. The first read after a resume reports it
	/// running even when it has already stopped again, so the debugger leaves the context of the
	/// previous stop before it takes the next one.
	/// </summary>
	public IDebugSession ReadMemory(ContinueToken token)
	{
		lock (_Lock)
		{
			if (!_StopReported)
			{
				_StopReported = true;
				return null;
			}
			return _Stop;
		}
	}

	/// <summary>Why the session ended (the error, else how the program exited), with gdb's log and the program's output.</summary>
	public DebugSessionInfo HandleException(Exception exception)
	{
		string summary = exception != null ? "The debug session ended with an error:" + Environment.NewLine + exception.Message : _EndSummary ?? "The debug session ended.";
		var output = new SimpleNamedLog("Program output");
		try
		{
			foreach (string line in File.ReadAllLines(_OutputFile))
				output.Add(line);
		}
		catch (IOException)
		{
		}
		return new DebugSessionInfo(summary, _Gdb == null ? new[] { output } : new[] { _Gdb.Log, output });
	}

	public void Suspend()
	{
		if (_Running)
			Run("-exec-interrupt");
	}

	/// <summary>Ends gdb, which ends the program it started.</summary>
	public void Terminate() => _Gdb?.Close();

	public void Dispose()
	{
		DisposeHelper.Dispose(ref _Gdb);
		File.Delete(_OutputFile);
	}

	/// <summary>Resumes the program with the command; the stop it was at is over once gdb reports it running.</summary>
	internal void Resume(string command, bool startStop = false)
	{
		string[] variables;
		lock (_Lock)
		{
			variables = _Variables.ToArray();
			_Variables.Clear();
		}
		// The values of this stop are gdb's variable objects; they are dropped before the program moves on.
		foreach (string name in variables)
		{
			try
			{
				Run("-var-delete " + name);
			}
			catch (Exception)
			{
			}
		}

		GdbStop previous;
		lock (_Lock)
		{
			previous = _Stop;
			_Stop = null;
			_StopReported = false;
			_Running = true;
			_StartStopPending = startStop;
		}
		try
		{
			Run(command);
		}
		catch (Exception)
		{
			lock (_Lock)
			{
				_Stop = previous;
				_StopReported = true;
				_Running = false;
			}
			throw;
		}
	}

	internal void AddVariable(string name)
	{
		lock (_Lock)
			_Variables.Add(name);
	}

	internal void AddBreakpoint(GdbBreakpoint breakpoint)
	{
		lock (_Lock)
			_Breakpoints[breakpoint.Number] = breakpoint;
	}

	internal void RemoveBreakpoint(GdbBreakpoint breakpoint)
	{
		lock (_Lock)
			_Breakpoints.Remove(breakpoint.Number);
	}

	internal GdbBreakpoint FindBreakpoint(int? number)
	{
		lock (_Lock)
			return number.HasValue && _Breakpoints.TryGetValue(number.Value, out var breakpoint) ? breakpoint : null;
	}

	/// <summary>The innermost frame of the stop, where expressions without a frame are evaluated.</summary>
	internal FrameRef CurrentFrame => new FrameRef(_Stop?.GetThreadId() ?? throw new Exception("The program is running"), 0);

	/// <summary>Called on gdb's reading thread, which must not wait for gdb: the records are only taken in here.</summary>
	void OnRecord(MiRecord record)
	{
		if (record.Kind == '*' && record.Class == "stopped")
		{
			string reason = record.Results.Text("reason") ?? "";
			if (reason.StartsWith("exited"))
			{
				string code = record.Results.Text("exit-code");
				_EndSummary = reason == "exited-signalled" ? "The program was ended by " + record.Results.Text("signal-name") + "." : "The program exited with code " + (code == null ? 0 : Convert.ToInt32(code, 8)) + ".";
				_Running = false;
				RaiseDetached();
				return;
			}
			lock (_Lock)
			{
				_Stop = new GdbStop(this, record.Results, _StartStopPending);
				_StartStopPending = false;
				_Running = false;
			}
			StateChanged?.Invoke(this, new SessionEvent.SessionPaused());
		}
		else if (record.Kind == '=' && record.Class == "breakpoint-modified")
		{
			MiTuple info = record.Results.Tuple("bkpt");
			GdbBreakpoint breakpoint = FindBreakpoint(info?.Int("number"));
			if (breakpoint == null)
				return;
			breakpoint.Update(info);
			StateChanged?.Invoke(this, new SessionEvent.BreakpointsChanged(new IBreakpointObject[] { breakpoint }));
		}
		else if (record.Kind == '=' && record.Class == "thread-group-started")
			ProcessId = record.Results.Int("pid");
	}

	void OnExited()
	{
		_Running = false;
		_EndSummary = _EndSummary ?? "GDB has exited.";
		RaiseDetached();
	}

	void RaiseDetached()
	{
		lock (_Lock)
		{
			if (_Detached)
				return;
			_Detached = true;
		}
		StateChanged?.Invoke(this, new SessionEvent.SessionDetached());
	}

	internal static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

	internal static string Hex(ulong address) => "0x" + address.ToString("x", CultureInfo.InvariantCulture);

	/// <summary>The value of an expression as a number (an address or an integer), or null when it is none or gdb cannot evaluate it.</summary>
	internal ulong? EvaluateNumber(string expression, FrameRef frame, WaitParameters status)
	{
		string value;
		try
		{
			value = Run("-data-evaluate-expression " + frame?.Options + " " + Quote(expression), status).Text("value");
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception)
		{
			return null;
		}
		// A typed value reads "(int *) 0x7ffe..." or "{int (void)} 0x1139 <main>".
		if (value != null && (value.StartsWith("(") || value.StartsWith("{")) && value.IndexOf(value[0] == '(' ? ") " : "} ") is int end && end > 0)
			value = value.Substring(end + 2);
		return MiTuple.ParseAddress(value) ?? (ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ulong number) ? number : null);
	}

	/// <summary>
	/// The address a window names: a known address, an expression (its value when that is a
	/// number, else the address of what it names), or the first code of a source line.
	/// </summary>
	internal ulong ResolveAddress(AddressExpression address, WaitParameters status)
	{
		if (address?.GetStartAddress() is ulong known)
			return known;
		if (address is AddressExpression.AddressText text && (EvaluateNumber(text.Text, null, status) ?? EvaluateNumber("&(" + text.Text + ")", null, status)) is ulong value)
			return value;
		if (address is AddressExpression.AtSourceLine line)
		{
			foreach (MiTuple entry in Run("-symbol-list-lines " + Quote(line.File.FullPath), status).List("lines").OfType<MiTuple>())
				if (entry.Int("line") == line.ZeroBasedLine + 1 && entry.Address("pc") is ulong pc)
					return pc;
		}
		throw new Exception("Could not determine the address of " + address);
	}

	/// <summary>The source line of the code at an address, and the symbol it is in ("main+12").</summary>
	internal CodeLocation Describe(ulong address, WaitParameters status, out string symbol)
	{
		symbol = null;
		foreach (MiTuple item in Run("-data-disassemble -s " + Hex(address) + " -e " + Hex(address + 1) + " -- 4", status).List("asm_insns").OfType<MiTuple>())
		{
			MiTuple instruction = item.List("line_asm_insn").OfType<MiTuple>().FirstOrDefault() ?? item;
			if (instruction.Text("func-name") is string function)
				symbol = instruction.Int("offset") is int offset && offset != 0 ? function + "+" + offset : function;
			if (item.Text("line") != null)
				return new CodeLocation(address, item.Text("fullname") ?? item.Text("file"), item.Int("line") ?? 0);
		}
		return new CodeLocation(address, null, 0);
	}

	internal static FrameInfo ToFrameInfo(MiTuple frame, int thread)
	{
		var location = new CodeLocation(frame.Address("addr"), frame.Text("fullname") ?? frame.Text("file"), frame.Int("line") ?? 0);
		var handle = new FrameRef(thread, frame.Int("level") ?? 0);
		string function = frame.Text("func") ?? (location.Address is ulong address ? Hex(address) : null);
		bool hasSource = location.Location.IsValid;
		return new FrameInfo(handle, handle.Level, function, location, null, null, hasSource ? "cpp" : null, location.Address, hasSource ? location.Location.File.FullPath : null, location.Location.OneBasedLine, frame.Text("from"), FrameFlags.None, handle);
	}

	/// <summary>The service of the session: gdb's log, where the files gdb names are found, and the program's globals.</summary>
	class GdbTarget : IGdbSessionService, IGlobalsSource
	{
		readonly GdbDebugEngine _Engine;
		readonly string[] _Globals;
		IExpressionSource _GlobalValues;

		public GdbTarget(GdbDebugEngine engine, string[] globals)
		{
			_Engine = engine;
			_Globals = globals;
		}

		/// <summary>The program's global variables, evaluated in the selected frame of each stop as the watch windows' expressions are.</summary>
		public IExpressionSource GetGlobals() => _GlobalValues ??= _Engine._Workspace?.debugger.CreateWatches(new ExpressionOptions.ExpressionList(_Globals), "Globals");

		/// <summary>RTOS awareness comes with a debug method's plug-in; gdb on a Linux program has none.</summary>
		public IExpressionSource GetRtosObjects() => null;

		/// <summary>Shows the log in the session summary document.</summary>
		public void ShowSessionLog()
		{
			var document = _Engine._Workspace?.Documents?.CreateVirtualDocument(new VirtualDocumentRequest.Global("internal:CommonGUI", "DebugSessionSummary"))?.VirtualDocument as DebugSessionSummaryDocument;
			document?.ShowSummary(new DebugSessionInfo("GDB session of " + _Engine._Program, _Engine._Gdb == null ? null : new[] { _Engine._Gdb.Log }));
		}

		/// <summary>
		/// Asks where the file of the current frame is on this machine, and lets gdb map the folder it
		/// reported to the folder of the file chosen.
		/// </summary>
		public void ConfigurePathMappings()
		{
			MiTuple frame = _Engine._Stop?.Frame;
			string reported = frame?.Text("fullname") ?? frame?.Text("file");
			if (reported == null)
				return;
			string name = Path.GetFileName(reported);
			string chosen = _Engine._Workspace?.Services?.Host?.Services.QueryFileName(new FileDialogOptions(FileDialogType.Open, "Locate " + name, name + "|" + name));
			if (string.IsNullOrEmpty(chosen))
				return;
			_Engine.Run("-interpreter-exec console " + Quote("set substitute-path " + Quote(Path.GetDirectoryName(reported)) + " " + Quote(Path.GetDirectoryName(chosen))));
		}
	}

	/// <summary>The breakpoints of gdb, as the debugger creates and changes them. gdb inserts them into a running program itself.</summary>
	class BreakpointTable : IFrameCache
	{
		readonly GdbDebugEngine _Engine;

		public BreakpointTable(GdbDebugEngine engine) => _Engine = engine;

		/// <summary>A breakpoint at a line or function that is not loaded yet is kept pending by gdb (no bindings).</summary>
		public IBreakpointObject CreateBreakpoint(PortableBreakpointRequest request, BasicBreakpointConfiguration configuration, IBreakpointOwner owner)
		{
			GdbBreakpoint breakpoint;
			if (request is PortableBreakpointRequest.Data data)
			{
				breakpoint = new GdbBreakpoint(owner, _Engine.Run("-break-watch " + Quote(data.Expression ?? "*(char(*)[" + (data.OptionalSize ?? 1) + "])" + Hex(data.KnownAddress ?? 0))).Tuple("wpt"));
				SetBreakpointConfiguration(breakpoint, configuration);
			}
			else
			{
				string location = request switch
				{
					PortableBreakpointRequest.BySourceLocation source => "--source " + Quote(source.Location.File.FullPath) + " --line " + source.Location.OneBasedLine,
					PortableBreakpointRequest.BySymbol symbol => "--function " + Quote(symbol.SymbolName),
					PortableBreakpointRequest.ByAssemblyLocation code => Quote(code.SymbolName != null ? "*" + code.SymbolName + "+" + code.Offset : "*" + Hex(code.Offset)),
					_ => null,
				};
				if (location == null)
					return null;
				// The settings go with the breakpoint, so that a running program never stops at it against them.
				string settings = (configuration.IsDisabled ? " -d" : "") + (string.IsNullOrEmpty(configuration.Condition.Condition) ? "" : " -c " + Quote(configuration.Condition.Condition));
				breakpoint = new GdbBreakpoint(owner, _Engine.Run("-break-insert -f" + settings + " " + location).Tuple("bkpt")) { Configuration = configuration };
			}
			_Engine.AddBreakpoint(breakpoint);
			return breakpoint;
		}

		public void RemoveBreakpoint(IBreakpointObject breakpoint)
		{
			var gdbBreakpoint = (GdbBreakpoint)breakpoint;
			_Engine.Run("-break-delete " + gdbBreakpoint.Number);
			_Engine.RemoveBreakpoint(gdbBreakpoint);
		}

		/// <summary>Sends what changed since the last configuration: enabled, and the condition.</summary>
		public void SetBreakpointConfiguration(IBreakpointObject breakpoint, BasicBreakpointConfiguration configuration)
		{
			var gdbBreakpoint = (GdbBreakpoint)breakpoint;
			if (configuration.IsDisabled != gdbBreakpoint.Configuration.IsDisabled)
				_Engine.Run((configuration.IsDisabled ? "-break-disable " : "-break-enable ") + gdbBreakpoint.Number);
			if (configuration.Condition.Condition != gdbBreakpoint.Configuration.Condition.Condition)
				_Engine.Run("-break-condition " + gdbBreakpoint.Number + " " + configuration.Condition.Condition);
			gdbBreakpoint.Configuration = configuration;
		}

		public void SetBindingEnabled(IBreakpointObject breakpoint, IExpressionFilter location, bool isEnabled)
		{
			var gdbBreakpoint = (GdbBreakpoint)breakpoint;
			_Engine.Run((isEnabled ? "-break-enable " : "-break-disable ") + ((GdbBinding)location).Id);
			gdbBreakpoint.Update(_Engine.Run("-break-info " + gdbBreakpoint.Number).Tuple("BreakpointTable")?.List("body").OfType<MiTuple>().FirstOrDefault());
		}

		/// <summary>Nothing is held while the breakpoints change.</summary>
		public void Dispose()
		{
		}
	}
}

/// <summary>A frame of a thread as gdb numbers it; its options select it for a command.</summary>
internal class FrameRef : IFrameSelector
{
	public FrameRef(int thread, int level)
	{
		Thread = thread;
		Level = level;
	}

	public int Thread { get; }
	public int Level { get; }
	public string Options => "--thread " + Thread + " --frame " + Level;
}

/// <summary>An address, with the source line of the code there when it is known.</summary>
internal class CodeLocation : AddressInfo, DisassemblyBlock
{
	public CodeLocation(ulong? address, string file, int line)
	{
		Address = address;
		Location = file != null && line > 0 ? new DebuggerSourceLocation(new DocumentPath(file), line) : default(DebuggerSourceLocation);
	}

	public ulong? Address { get; }
	public DebuggerSourceLocation Location { get; }
}

internal class GdbThread : IThread
{
	public GdbThread(int id) => Id = id;

	public int Id { get; }

	public bool IsSameAs(IThread other) => other is GdbThread thread && thread.Id == Id;
}

/// <summary>A breakpoint of gdb: its number, and the locations gdb bound it to.</summary>
internal class GdbBreakpoint : IBreakpointObject
{
	readonly IBreakpointOwner _Owner;
	GdbBinding[] _Bindings;

	public GdbBreakpoint(IBreakpointOwner owner, MiTuple info)
	{
		_Owner = owner;
		Number = info.Int("number") ?? 0;
		Update(info);
	}

	public int Number { get; }
	public BasicBreakpointConfiguration Configuration;

	public IBreakpointOwner GetOwner() => _Owner;
	public object GetHandle() => Number;
	public IExpressionFilter[] GetBindings() => _Bindings;

	/// <summary>A breakpoint of one location names it in its own record, one of several lists them; a pending one has none.</summary>
	public void Update(MiTuple info)
	{
		if (info == null)
			return;
		IEnumerable<MiTuple> locations = info.Get("locations") is List<object> list ? list.OfType<MiTuple>() : new[] { info };
		_Bindings = locations.Where(l => l.Address("addr").HasValue).Select(l => new GdbBinding(l.Text("number") ?? Number.ToString(CultureInfo.InvariantCulture), l)).ToArray();
	}

	public IExpressionFilter FindBinding(ulong? address) => _Bindings.FirstOrDefault(b => b.GetLocation().Address == address);
}

internal class GdbBinding : IExpressionFilter
{
	readonly CodeLocation _Location;
	readonly bool _Enabled;

	public GdbBinding(string id, MiTuple info)
	{
		Id = id;
		_Location = new CodeLocation(info.Address("addr"), info.Text("fullname") ?? info.Text("file"), info.Int("line") ?? 0);
		_Enabled = info.Text("enabled") != "n";
	}

	/// <summary>gdb's number of the location ("2", or "2.1" for one of several).</summary>
	public string Id { get; }

	public AddressInfo GetLocation() => _Location;
	public bool IsEnabled() => _Enabled;
	public string GetError() => null;
}
