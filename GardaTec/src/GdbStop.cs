using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.Debugging;

/// <summary>
/// One stop of a program run under gdb (GdbDebugEngine): the thread and frame gdb reported, and
/// what the debugger reads and does while the program stays there.
/// </summary>
internal class GdbStop : IDebugSession
{
	readonly GdbDebugEngine _Engine;
	readonly MiTuple _Record;
	readonly bool _IsStart;
	readonly GdbThread _Thread;

	public GdbStop(GdbDebugEngine engine, MiTuple record, bool isStart)
	{
		_Engine = engine;
		_Record = record;
		_IsStart = isStart;
		_Thread = new GdbThread(record.Int("thread-id") ?? 1);
	}

	/// <summary>The innermost frame, as the stop record gives it.</summary>
	public MiTuple Frame => _Record.Tuple("frame") ?? new MiTuple();

	public event EventHandler<DebugLifecycleEventArgs> DebugLifecycleEvent
	{
		add { }
		remove { }
	}

	public IDebugDataAccess GetDataAccess() => _Engine.DataAccess;

	public Evaluator GetEvaluator() => _Engine.Evaluator;

	/// <summary>Steps the thread of the stop, or runs the program (to <paramref name="target"/> when it is given); Reset starts it again.</summary>
	public void Resume(ResumeMode2 mode, AddressExpression target)
	{
		string thread = " --thread " + _Thread.Id;
		string command = mode switch
		{
			ResumeMode2.StepInto => "-exec-step" + thread,
			ResumeMode2.StepOver => "-exec-next" + thread,
			ResumeMode2.StepOut => "-exec-finish" + thread,
			ResumeMode2.StepIntoInstruction => "-exec-step-instruction" + thread,
			ResumeMode2.StepOverInstruction => "-exec-next-instruction" + thread,
			ResumeMode2.Reset => "-exec-run",
			_ => "-exec-continue",
		};
		if (mode == ResumeMode2.Continue && target != null)
			_Engine.Run("-break-insert -t " + GdbDebugEngine.Quote("*" + GdbDebugEngine.Hex(_Engine.ResolveAddress(target, default(WaitParameters)))));
		_Engine.Resume(command);
	}

	public IThread GetCurrentThread() => _Thread;

	public int GetThreadId() => _Thread.Id;

	public FrameInfo GetCurrentFrame() => GdbDebugEngine.ToFrameInfo(Frame, _Thread.Id);

	public ulong? GetInstructionPointer() => Frame.Address("addr");

	/// <summary>A stop at the start (at main or the entry point) reports the breakpoint the engine placed itself.</summary>
	public StopReason GetStopReason()
	{
		if (_IsStart)
			return new StopReason.Plain(new UnresolvedBreakpoint());
		GdbBreakpoint breakpoint = _Engine.FindBreakpoint(_Record.Int("bkptno") ?? _Record.Tuple("wpt")?.Int("number"));
		if (breakpoint != null)
			return new StopReason.ExtendedFrame(new StopStatus(Describe()), breakpoint, breakpoint.FindBinding(GetInstructionPointer()));
		return new StopReason.Plain(new StopStatus(Describe()));
	}

	string Describe()
	{
		string reason = _Record.Text("reason");
		switch (reason)
		{
			case null:
				return "Stopped";
			case "breakpoint-hit":
				return "Stopped at breakpoint " + _Record.Text("bkptno");
			case "end-stepping-range":
				return "Step finished";
			case "function-finished":
				return "Returned from the function" + (_Record.Text("return-value") is string value ? ": " + value : "");
			case "signal-received":
				return "Received signal " + _Record.Text("signal-name") + " (" + _Record.Text("signal-meaning") + ")";
			default:
				return reason.EndsWith("watchpoint-trigger") ? "Data breakpoint " + _Record.Tuple("wpt")?.Text("number") + " triggered" : "Stopped: " + reason.Replace('-', ' ');
		}
	}

	public IThread[] GetThreads(WaitParameters status) => _Engine.Run("-thread-info", status).List("threads").OfType<MiTuple>().Select(t => new GdbThread(t.Int("id") ?? 0)).ToArray<IThread>();

	/// <summary>gdb resolves nothing about a thread's stack memory beyond its frames.</summary>
	public IResolutionResult ResolveThread(IThread thread, WaitParameters status) => null;

	public IFrameEnumerator EnumerateFrames(WaitParameters status, IThread thread, FrameRequest request)
	{
		_Engine.Run("-gdb-set backtrace past-main " + (request.Mode == UnwindMode.Full ? "on" : "off"), status);
		return new FrameEnumerator(_Engine, ((GdbThread)thread).Id, status);
	}

	/// <summary>Where the frame is on the stack: its stack pointer and frame base.</summary>
	public IFrameVariables GetFrameVariables(WaitParameters status, object frameHandle, FrameFlags flags)
	{
		var frame = (FrameRef)frameHandle;
		return new FrameVariables(new FrameStorageInfo(_Engine.EvaluateNumber("$sp", frame, status), _Engine.EvaluateNumber("$fp", frame, status)));
	}

	/// <summary>The thread's number in gdb, the ID the system gives it (its LWP) and its name.</summary>
	public IThreadRegisters GetRegisters(IThread thread, WaitParameters status)
	{
		int id = ((GdbThread)thread).Id;
		MiTuple info = _Engine.Run("-thread-info " + id, status).List("threads").OfType<MiTuple>().FirstOrDefault();
		Match lwp = Regex.Match(info?.Text("target-id") ?? "", @"(?:LWP|process) (\d+)");
		return new IThreadRegisters(id, lwp.Success ? int.Parse(lwp.Groups[1].Value) : null, info?.Text("name") ?? info?.Text("target-id"));
	}

	public void SetInstructionPointer(IThread thread, AddressExpression address, WaitParameters status)
	{
		var frame = new FrameRef(((GdbThread)thread).Id, 0);
		_Engine.Run("-data-evaluate-expression " + frame.Options + " " + GdbDebugEngine.Quote("$pc = " + GdbDebugEngine.Hex(_Engine.ResolveAddress(address, status))), status);
	}

	/// <summary>
	/// The instructions of the function at the address (of the bytes after it when no function is
	/// known there): the count before it, after it, or around it. Each range holds an instruction's
	/// text and address.
	/// </summary>
	public DisassemblyLine Disassemble(DisassemblyRange range)
	{
		ulong address = _Engine.ResolveAddress(range.Start, default(WaitParameters));
		List<MiTuple> instructions;
		try
		{
			instructions = _Engine.Run("-data-disassemble -a " + GdbDebugEngine.Hex(address) + " -- 0").List("asm_insns").OfType<MiTuple>().ToList();
		}
		catch (Exception)
		{
			instructions = _Engine.Run("-data-disassemble -s " + GdbDebugEngine.Hex(address) + " -e " + GdbDebugEngine.Hex(address + (ulong)range.Count * 16) + " -- 0").List("asm_insns").OfType<MiTuple>().ToList();
		}
		int at = instructions.FindIndex(i => i.Address("address") >= address);
		if (at < 0)
			at = instructions.Count;
		int first = Math.Max(0, range.Side == AddressSide.Before ? at - range.Count : range.Side == AddressSide.After ? at : at - range.Count / 2);
		int count = range.Side == AddressSide.Before ? at - first : range.Count;
		return new DisassemblyLine(instructions.Skip(first).Take(count).Select(i => new SourceRange2(i.Text("inst"), null, new KnownAddressInfo(i.Address("address")))).ToArray());
	}

	public AddressInfo ResolveAddress(AddressExpression address, bool includeAll)
	{
		ulong value = _Engine.ResolveAddress(address, default(WaitParameters));
		return includeAll ? _Engine.Describe(value, default(WaitParameters), out _) : new CodeLocation(value, null, 0);
	}

	/// <summary>The instructions from the first range's address to the last one's, each with its length and source line.</summary>
	public BreakpointInfo[] LoadLineNumbers(SourceRange2[] ranges, LineNumberOptions options)
	{
		ulong[] addresses = ranges.Select(r => r.GetAddress()).Where(a => a.HasValue).Select(a => a.Value).ToArray();
		if (addresses.Length == 0)
			return Array.Empty<BreakpointInfo>();
		var result = new List<BreakpointInfo>();
		string command = "-data-disassemble -s " + GdbDebugEngine.Hex(addresses.Min()) + " -e " + GdbDebugEngine.Hex(addresses.Max() + 1) + " -- 5";
		foreach (MiTuple line in _Engine.Run(command).List("asm_insns").OfType<MiTuple>())
		{
			DebuggerSourceLocation source = new CodeLocation(null, line.Text("fullname") ?? line.Text("file"), line.Int("line") ?? 0).Location;
			MiTuple[] instructions = line.Get("line_asm_insn") is List<object> list ? list.OfType<MiTuple>().ToArray() : new[] { line };
			ulong lineStart = instructions.FirstOrDefault()?.Address("address") ?? 0;
			foreach (MiTuple instruction in instructions)
			{
				ulong address = instruction.Address("address") ?? 0;
				result.Add(new BreakpointInfo
				{
					text = instruction.Text("inst"),
					address = address,
					length = (instruction.Text("opcodes") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Length,
					offset = (int)(address - lineStart),
					sourceLocation = source,
				});
			}
		}
		return result.OrderBy(i => i.address).ToArray();
	}

	public IMemoryResult ReadMemory(AddressExpression address, int size, ReadOptions options, WaitParameters status)
	{
		ulong start = _Engine.ResolveAddress(address, status);
		MiTuple block = _Engine.Run("-data-read-memory-bytes " + GdbDebugEngine.Hex(start) + " " + size, status).List("memory").OfType<MiTuple>().FirstOrDefault();
		ulong begin = (block?.Address("begin") ?? start) + (block?.Address("offset") ?? 0);
		return new MemoryResult(address, new CodeLocation(begin, null, 0), Convert.FromHexString(block?.Text("contents") ?? ""));
	}

	public int WriteMemory(AddressExpression address, byte[] data, ReadOptions options, ref AddressInfo resolved, WaitParameters status)
	{
		ulong start = _Engine.ResolveAddress(address, status);
		_Engine.Run("-data-write-memory-bytes " + GdbDebugEngine.Hex(start) + " " + Convert.ToHexString(data), status);
		resolved = new CodeLocation(start, null, 0);
		return data.Length;
	}

	class StopStatus : IControlStatus
	{
		public StopStatus(string summary) => Summary = summary;

		public Enum Icon => null;
		public string Summary { get; }
	}

	class FrameVariables : IFrameVariables
	{
		public FrameVariables(FrameStorageInfo location) => Location = location;

		public FrameStorageInfo Location { get; }
	}

	class MemoryResult : IMemoryResult
	{
		readonly AddressExpression _Request;
		readonly AddressInfo _Address;
		readonly byte[] _Data;

		public MemoryResult(AddressExpression request, AddressInfo address, byte[] data)
		{
			_Request = request;
			_Address = address;
			_Data = data;
		}

		public AddressExpression GetRequest() => _Request;
		public AddressInfo GetAddress() => _Address;
		public byte[] GetData() => _Data;
	}

	/// <summary>Lists a thread's frames in batches, from the innermost out.</summary>
	class FrameEnumerator : IFrameEnumerator
	{
		readonly GdbDebugEngine _Engine;
		readonly int _Thread;
		readonly WaitParameters _Status;
		int _Next;
		bool _Finished;

		public FrameEnumerator(GdbDebugEngine engine, int thread, WaitParameters status)
		{
			_Engine = engine;
			_Thread = thread;
			_Status = status;
		}

		public bool IsFinished() => _Finished;

		public FrameInfo[] Next(int count)
		{
			List<object> frames;
			try
			{
				frames = _Engine.Run("-stack-list-frames --thread " + _Thread + " " + _Next + " " + (_Next + Math.Min(count, 100000) - 1), _Status).List("stack");
			}
			catch (Exception) when (_Next > 0)
			{
				// gdb refuses a range that starts past the outermost frame.
				frames = new List<object>();
			}
			FrameInfo[] result = frames.OfType<MiTuple>().Select(f => GdbDebugEngine.ToFrameInfo(f, _Thread)).ToArray();
			_Next += result.Length;
			_Finished = result.Length < count;
			return result;
		}

		/// <summary>gdb keeps nothing open for a listing.</summary>
		public void Dispose()
		{
		}
	}
}
