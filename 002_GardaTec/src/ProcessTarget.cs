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
		this.m_Context = context ?? source.Context;
		this.m_Owner = source.Owner;
		this.m_Memory = source.Memory;
		this.m_RunningTask = source.RunningTask;
		this.m_Symbols = source.Symbols;
		DebugThread process = source.Process;
		// Only the first thread is recorded; a null process or thread list gives an empty set.
		IStackFrame[] threads = process?.Threads?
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
		this.m_ProcessList = new ProcessCollection(this.Process);
	}

	public int ExitCode => 0;

	public ulong? ProcessId => null;

	public IControlStatus Context
	{
		get
		{
			return this.m_Context;
		}
	}

	public BreakpointBinding Owner
	{
		get
		{
			return this.m_Owner;
		}
	}

	public IExpressionFilter Memory
	{
		get
		{
			return this.m_Memory;
		}
	}

	public DebugThread Process
	{
		get
		{
			return this.m_Process;
		}
	}

	public IThreadList ProcessList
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

	public event EventHandler Refreshed;

	public void Attach(DebugValue value)
	{
	}

	public void SetPriority(int priority)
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
			FrameInfo info = frame.EnvironmentBlock;
			this.m_EnvironmentBlock = new FrameInfo(null, info.Address, info.Function, info.File, info.Line, info.Module, info.Flags);
		}

		public FrameInfo EnvironmentBlock
		{
			get
			{
				return this.m_EnvironmentBlock;
			}
		}

		public IFrameVariables Frames => null;

		public int? ThreadExitCode => null;

		public IFrameDetails Registers => null;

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

		public IStackFrame[] Threads
		{
			get
			{
				return this.m_Threads;
			}
		}

		public IThreadRegisters Annotations
		{
			get
			{
				return this.m_Annotations;
			}
		}

		public IResolutionResult Modules => null;

		/// <summary>
		/// Reports 0 even when Threads holds one snapshot.
		/// </summary>
		public int ThreadCount => 0;

		public StatusReport Status => null;

		public event EventHandler<ChildrenEventArgs<IStackFrame>> ThreadsChanged;

		public event EventHandler Updated;

		public void Refresh()
		{
		}

		public void ApplyFilters(FrameFlags[] filters)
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

		public DebugThread[] Processes
		{
			get
			{
				return this.m_Processes;
			}
		}

		public event EventHandler ProcessesChanged;
	}
}
