using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Debugging;

/// <summary>
/// The threads of the current stop as the threads window sees them: adapters over the session's
/// thread stacks.
/// </summary>
public partial class DebugSessionManager
{
	ThreadsModel _ThreadsModel;

	/// <summary>The threads of the current stop, or null while the program runs or no session is active.</summary>
	public JointStopInfoModel GetStopModel()
	{
		var session = _StackSession;
		if (session == null)
			return null;
		if (_ThreadsModel == null || _ThreadsModel.Session != session)
			_ThreadsModel = new ThreadsModel(session);
		return _ThreadsModel;
	}

	/// <summary>What the debugger loads for the threads at each stop (frames, locations).</summary>
	public StepFlags GetThreadsRequestedFields() => StepFlags;
	public void SetThreadsRequestedFields(StepFlags flags) => StepFlags = flags;

	/// <summary>The selected frame of the selected thread's stack; null while the program runs or before its frames load.</summary>
	public DebugFrame GetActiveFrame()
	{
		if (!(_StackSession?.CurrentStack is StackFrameList stack))
			return null;
		var items = stack.Items;
		int index = stack.CurrentIndex;
		return index >= 0 && index < items.Length ? items[index] : null;
	}

	public RegisterSetServices GetCurrentRegisterSets() => Services;

	/// <summary>Whether source files get their tokenized debug info (for the recorded sessions' snapshots of them).</summary>
	public bool CollectDebugInfo => _ActiveProject?.workspace?.RecordDebugSessions == true;

	public IDeferredResult<AddressInfo> ResolveAddress(AddressExpression address) => _Session?.ResolveAddress(address, false);

	StackThread _CurrentThread;

	/// <summary>The selected thread's stack as the call stack window shows it; null while no session is stopped.</summary>
	public DebugThread2 GetCurrentThread()
	{
		if (!(_StackSession?.CurrentStack is StackFrameList stack))
			return null;
		if (_CurrentThread == null || _CurrentThread.Stack != stack)
			_CurrentThread = new StackThread(stack);
		return _CurrentThread;
	}

	/// <summary>
	/// A thread's stack for the call stack window: its frames once loaded, and a notification
	/// (with the CallStack ready state) when they or the selected frame change.
	/// </summary>
	private sealed class StackThread : DebugThread2
	{
		event EventHandler<ThreadInfoEventArgs> InfoLoaded;

		public StackThread(StackFrameList stack) => Stack = stack;

		public StackFrameList Stack { get; }

		public DebugFrame[] GetFrames()
		{
			var items = Stack.Items;
			return items.Length == 0 ? null : items;
		}

		/// <summary>Loading while no frame arrived; Success (with the frame count) once they did.</summary>
		public StatusReport GetStatus()
		{
			var items = Stack.Items;
			return items.Length == 0 ? null : new StatusReport(StatusReportType.Success, items.Length == 1 ? "1 frame" : items.Length + " frames");
		}

		public void AddInfoLoadedHandler(EventHandler<ThreadInfoEventArgs> handler)
		{
			if (InfoLoaded == null)
			{
				Stack.CurrentFrameChanged += OnChanged;
				Stack.RefreshRequested += OnRefresh;
			}
			InfoLoaded += handler;
		}

		public void RemoveInfoLoadedHandler(EventHandler<ThreadInfoEventArgs> handler)
		{
			InfoLoaded -= handler;
			if (InfoLoaded == null)
			{
				Stack.CurrentFrameChanged -= OnChanged;
				Stack.RefreshRequested -= OnRefresh;
			}
		}

		void OnRefresh(object sender, StackRefreshEventArgs e) => OnChanged(sender, e);

		void OnChanged(object sender, EventArgs e) => InfoLoaded?.Invoke(this, new ThreadInfoEventArgs(DravidorDebugThreadReadyStates.CallStack));
	}

	/// <summary>Writes the register through the session; null (nothing done) without a handle or a session.</summary>
	public IDeferredResult<bool> TrySetMemoryRangeValue(RegisterRef? register, string value) => register is RegisterRef r ? CanEvaluateExpression(r, value) : null;

	private sealed class ThreadsModel : JointStopInfoModel
	{
		readonly Dictionary<IThreadStack, ThreadAdapter> _Threads = new Dictionary<IThreadStack, ThreadAdapter>();
		event EventHandler<RefreshableCollectionEvent<DebuggedThread>> ThreadsChanged;

		public ThreadsModel(ThreadStackSession session)
		{
			Session = session;
			session.StacksChanged += OnStacksChanged;
		}

		public ThreadStackSession Session { get; }

		ThreadAdapter GetAdapter(IThreadStack stack)
		{
			if (!(stack is StackFrameList list))
				return null;
			if (!_Threads.TryGetValue(stack, out var adapter))
				_Threads[stack] = adapter = new ThreadAdapter(list);
			return adapter;
		}

		public DebuggedThread[] GetThreads() => Session.Stacks?.Select(GetAdapter).Where(t => t != null).ToArray();

		public DebuggedThread GetSelectedThread() => Session.CurrentStack == null ? null : GetAdapter(Session.CurrentStack);

		public void AddThreadsChangedHandler(EventHandler<RefreshableCollectionEvent<DebuggedThread>> handler) => ThreadsChanged += handler;
		public void RemoveThreadsChangedHandler(EventHandler<RefreshableCollectionEvent<DebuggedThread>> handler) => ThreadsChanged -= handler;

		void OnStacksChanged(object sender, CollectionDeltaArgs<IThreadStack> e)
		{
			if (!(e is CollectionDeltaArgs<IThreadStack>.Delta delta))
				return;
			var added = delta.Added?.Select(GetAdapter).Where(t => t != null).ToArray<DebuggedThread>();
			var removed = delta.Removed?.Select(s => _Threads.TryGetValue(s, out var t) ? t : null).Where(t => t != null).ToArray<DebuggedThread>();
			foreach (var stack in delta.Removed ?? Array.Empty<IThreadStack>())
				_Threads.Remove(stack);
			ThreadsChanged?.Invoke(this, new RefreshableCollectionEvent<DebuggedThread>.Fresh(added, removed));
		}
	}

	/// <summary>
	/// A thread's stack as the threads window lists it. The stack list loads its frames as the
	/// debugger's requested fields say; the window's requested fields are kept here and its
	/// handlers are told when the frames change.
	/// </summary>
	private sealed class ThreadAdapter : DebuggedThread
	{
		readonly StackFrameList _Stack;
		ThreadInfoFields _Requested = ThreadInfoFields.NameAndID | ThreadInfoFields.Location;
		event EventHandler<ThreadInfoChangeEventArgs> InfoLoaded;

		public ThreadAdapter(StackFrameList stack)
		{
			_Stack = stack;
		}

		public ThreadBasicInfo GetInfo() => new ThreadBasicInfo(_Stack.Thread.GetThreadId(), _Stack.Thread.GetName());

		public ThreadCachedInfo GetCachedInfo()
		{
			var top = _Stack.Items?.FirstOrDefault();
			return top == null ? null : new ThreadCachedInfo(top.DisplayName);
		}

		public DebugFrame[] GetFrames() => _Stack.Items;

		public ThreadInfoFields GetRequestedFields() => _Requested;

		public void SetRequestedFields(ThreadInfoFields fields)
		{
			var added = fields & ~_Requested;
			_Requested = fields;
			if ((added & ThreadInfoFields.Frames) != 0)
				_Stack.SelectTopFrame();
			if (added != 0)
				InfoLoaded?.Invoke(this, new ThreadInfoChangeEventArgs(added));
		}

		/// <summary>Makes this thread the one the debugger shows, at its innermost frame.</summary>
		public void SwitchToThread()
		{
			_Stack.Session.CurrentStack = _Stack;
			_Stack.SelectTopFrame();
		}

		public void AddInfoLoadedHandler(EventHandler<ThreadInfoChangeEventArgs> handler)
		{
			if (InfoLoaded == null)
				_Stack.CurrentFrameChanged += OnFramesChanged;
			InfoLoaded += handler;
		}

		public void RemoveInfoLoadedHandler(EventHandler<ThreadInfoChangeEventArgs> handler)
		{
			InfoLoaded -= handler;
			if (InfoLoaded == null)
				_Stack.CurrentFrameChanged -= OnFramesChanged;
		}

		void OnFramesChanged(object sender, EventArgs e) => InfoLoaded?.Invoke(this, new ThreadInfoChangeEventArgs(ThreadInfoFields.Frames | ThreadInfoFields.Location));
	}
}
