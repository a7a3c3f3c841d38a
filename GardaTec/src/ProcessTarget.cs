using System;
using System.Linq;
using Dravidor.Core.Tasks;

/// <summary>
/// Snapshot view of a debugged process holding at most one recorded thread. Control calls do
/// nothing, ExitCode is 0 and ProcessId is null.
/// </summary>
public class ProcessTarget : DebugProcess, IDebugProcessControl
{
	private readonly IControlStatus m_Context;

	private readonly BreakpointBinding m_Owner;

	private readonly IExpressionFilter m_Memory;

	private readonly DebugThread m_Process;

	private readonly IThreadList m_ProcessList;

	private readonly IRunningTask m_RunningTask;

	private readonly IMemoryReader m_Symbols;

	public ProcessTarget(DebugProcess source, IControlStatus context = null)
	{
		// An explicit context overrides the one taken from the source.
		this.m_Context = context ?? source.ModuleInfo;
		this.m_Owner = source.Breakpoint;
		this.m_Memory = source.ExpressionFilter;
		this.m_RunningTask = source.RunningTask;
		this.m_Symbols = source.Symbols;
		DebugThread process = source.Frames;
		// Only the first thread is recorded; a null process or thread list gives an empty set.
		IStackFrame[] threads = process?.StackFrames?
			.Take(1)
			.Select(thread => new ThreadSnapshot(thread))
			.Cast<IStackFrame>()
			.ToArray();
		if (threads == null)
		{
			threads = Array.Empty<IStackFrame>();
		}
		this.m_Process = new RecordedThreadSet(threads);
		// Built after m_Process is set because Process reads that field.
		this.m_ProcessList = new ProcessCollection(this.Frames);
	}

	public int ExitCode => 0;

	public ulong? ProcessId => null;

	public IControlStatus ModuleInfo
	{
		get
		{
			return this.m_Context;
		}
	}

	public BreakpointBinding Breakpoint
	{
		get
		{
			return this.m_Owner;
		}
	}

	public IExpressionFilter ExpressionFilter
	{
		get
		{
			return this.m_Memory;
		}
	}

	public DebugThread Frames
	{
		get
		{
			return this.m_Process;
		}
	}

	public IThreadList Threads
	{
		get
		{
			return this.m_ProcessList;
		}
	}

	public IRunningTask RunningTask
	{
		get
		{
			return this.m_RunningTask;
		}
	}

	public IMemoryReader Symbols
	{
		get
		{
			return this.m_Symbols;
		}
	}

	public event EventHandler Changed;

	/// <summary>A snapshot follows no value: nothing is loaded for the watch windows.</summary>
	public void Halt(DebugValue value)
	{
	}

	/// <summary>A snapshot does not change with the debugger state, so its version is not kept.</summary>
	public void SetOperationId(int id)
	{
	}

	/// <summary>
	/// Copies the frame's environment block without its first argument; variables, registers and
	/// exit code are unavailable.
	/// </summary>
	private class ThreadSnapshot : IStackFrame
	{
		private readonly FrameInfo m_EnvironmentBlock;

		public ThreadSnapshot(IStackFrame frame)
		{
			FrameInfo info = frame.Source;
			this.m_EnvironmentBlock = new FrameInfo(null, info.Address, info.Function, info.File, info.Line, info.Module, info.Flags);
		}

		public FrameInfo Source
		{
			get
			{
				return this.m_EnvironmentBlock;
			}
		}

		public IFrameVariables ResolvedFrame => null;

		public int? StackOffset => null;

		public IFrameDetails Details => null;

		public event EventHandler<FrameChangedArgs> Changed;
	}

	private class RecordedThreadSet : DebugThread
	{
		private readonly IStackFrame[] m_Threads;

		private readonly IThreadRegisters m_Annotations;

		public RecordedThreadSet(IStackFrame[] threads)
		{
			this.m_Threads = threads;
			// Annotations start from the default value with fixed status and description text.
			IThreadRegisters annotations = default(IThreadRegisters);
			annotations.SetStatus("initial");
			annotations.SetDescription("Recorded thread");
			this.m_Annotations = annotations;
		}

		public IStackFrame[] StackFrames
		{
			get
			{
				return this.m_Threads;
			}
		}

		public IThreadRegisters Registers
		{
			get
			{
				return this.m_Annotations;
			}
		}

		public IResolutionResult Resolution => null;

		/// <summary>
		/// A recorded stack is never reloaded, so its revision stays 0.
		/// </summary>
		public int Revision => 0;

		public StatusReport Status => null;

		public event EventHandler<ChildrenEventArgs<IStackFrame>> FramesChanged;

		public event EventHandler StatusChanged;

		/// <summary>A recorded stack has nothing to load again.</summary>
		public void RequestRefresh()
		{
		}

		/// <summary>Recorded frames carry only what was recorded; there is nothing more to load.</summary>
		public void SetFrameFlags(FrameFlags[] filters)
		{
		}
	}

	private class ProcessCollection : IThreadList
	{
		private readonly DebugThread[] m_Processes;

		public ProcessCollection(DebugThread process)
		{
			// Always a single-entry list holding this snapshot's process.
			this.m_Processes = new DebugThread[] { process };
		}

		public DebugThread[] Threads
		{
			get
			{
				return this.m_Processes;
			}
		}

		public event EventHandler ThreadsChanged;
	}
}

/// <summary>The state of a debugged process as a process list shows it: its exit code and its ID (null when unknown).</summary>
public interface IDebugProcessControl
{
	int ExitCode { get; }
	ulong? ProcessId { get; }
}
