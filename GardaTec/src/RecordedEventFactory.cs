/*
 * Turns one recorded trace event into a watch evaluator that can be browsed like a stopped debug
 * process. The constructor of RecordedTraceEvent decodes the event's bytes through the
 * tracepoint's schema. That yields method info, which becomes ThreadStack objects and then
 * StackFrame objects, and a value reader that later serves evaluators. Each frame's Query and each
 * watch Evaluate call goes back up through its ThreadStack to RecordedTraceEvent.ReadFrame,
 * passing the thread and frame index. Nothing is refreshed or recomputed after construction.
 */
using System;
using System.Linq;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats.TraceFiles;
using Dravidor.Core;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;

internal static class RecordedEventFactory
{
	internal static IWatchEvaluator CreateEvent(MainWorkspace session, ITraceEvent rawEvent, IDebugAddressResolver resolver, TraceReaderFactory readerFactory)
	{
		return new RecordedTraceEvent(session, rawEvent, resolver, readerFactory);
	}

	/// <summary>
	/// Fixed thread list for a recorded event: the array is set once, so ThreadsChanged is never
	/// raised by this class.
	/// </summary>
	private class ChildCollection : IThreadList
	{
		private readonly DebugThread[] _Threads;

		public DebugThread[] Threads => _Threads;

		public ChildCollection(DebugThread[] threads)
		{
			_Threads = threads;
		}

		public event EventHandler ThreadsChanged;
	}

	/// <summary>
	/// Pairs a source location with the address resolved for it; Address returns whatever value was
	/// passed as the second constructor argument.
	/// </summary>
	private class FrameLocation : DisassemblyBlock, AddressInfo
	{
		private readonly ulong? _Timestamp;
		private readonly DebuggerSourceLocation _Location;

		public ulong? Address => _Timestamp;
		public DebuggerSourceLocation Location => _Location;

		public FrameLocation(DebuggerSourceLocation location, ulong? timestamp)
		{
			_Location = location;
			_Timestamp = timestamp;
		}
	}

	private class StackFrame : IStackFrame, IResultProvider
	{
		private readonly MainWorkspace _Session;
		private readonly TraceModel.Tracepoint2 _Trace;
		private readonly DebugInfo.FrameRecord _Record;
		public readonly ThreadStack Owner;
		private readonly FrameInfo _Frame;

		public StackFrame(MainWorkspace session, TraceModel.Tracepoint2 trace, DebugInfo.FrameRecord record, int index, ThreadStack owner, IDebugAddressResolver resolver)
		{
			_Session = session;
			_Trace = trace;
			_Record = record;
			Owner = owner;

			DebuggerSourceLocation location = default(DebuggerSourceLocation);
			// A OneBasedFileIndex of zero means the frame has no source file; for example, 3
			// selects stored document 2 after the subtraction below.
			if (record.OneBasedFileIndex > 0)
			{
				try
				{
					StoredDocument file = trace.GetStoredDocument(record.OneBasedFileIndex - 1);
					if (file != null)
					{
						DocumentPath path;
						// When the document's contents were stored and the trace is not recording,
						// the path is rebuilt from the stored full path with "tracefile" as its
						// second argument; otherwise the document's own path is used.
						if (file.Contents != null && !trace.IsRecording())
							path = new DocumentPath(file.Path.FullPath, "tracefile", null);
						else
							path = file.Path;

						location = new DebuggerSourceLocation(path, record.LineIndex + 1);
					}
				}
				catch
				{
				}
			}

			// With no resolver the address stays null; the location passed may be the default one
			// when no file was found.
			ulong? address = resolver?.ResolveAddress(location);
			_Frame = new FrameInfo(null, index, record.FunctionName, new FrameLocation(location, address), record.Arguments, null, null);
		}

		public FrameInfo Source => _Frame;
		public IFrameVariables ResolvedFrame => null;
		public int? StackOffset => null;
		public IFrameDetails Details => _Record.Details;

		public event EventHandler<FrameChangedArgs> Changed;

		public IDeferredResult<DebugValue[]> Query(ExpressionOptions options)
		{
			// Evaluation is not held by the frame: it asks its thread for the evaluator at its own
			// index, which comes from RecordedTraceEvent.ReadFrame, and yields null when there is
			// none.
			return Owner.GetStackFrame(Source.Index)?.BeginEvaluate(options);
		}
	}

	private class ThreadStack : DebugThread
	{
		private readonly TraceModel.Tracepoint2 _Trace;
		private readonly RecordedTraceEvent _Owner;
		private readonly int _Index;
		private readonly IStackFrame[] _Frames;
		private readonly IThreadRegisters _Registers;

		public IStackFrame[] StackFrames => _Frames;
		public IThreadRegisters Registers => _Registers;
		public IResolutionResult Resolution => null;
		public int Revision => 0;

		/// <summary>
		/// The frame count comes from StackFrames, which the constructor always fills, so an empty
		/// group reports 0 frames.
		/// </summary>
		public StatusReport Status => new StatusReport(StatusReportType.Success, string.Format("Loaded {0} frames from the recorded session", StackFrames?.Length), null);

		public event EventHandler<ChildrenEventArgs<IStackFrame>> FramesChanged;
		public event EventHandler StatusChanged;

		public ThreadStack(MainWorkspace session, TraceModel.Tracepoint2 trace, DebugInfo.SequencePointGroup group, RecordedTraceEvent owner, int index, IDebugAddressResolver resolver)
		{
			_Trace = trace;
			_Owner = owner;
			_Index = index;

			IThreadRegisters registers = default(IThreadRegisters);
			registers.SetThreadId(group.ThreadId);
			registers.SetName(group.Name);
			_Registers = registers;

			// Each frame gets its position in the group as its index, which later selects the
			// evaluator in ReadFrame; a null frame list becomes an empty array.
			StackFrame[] frames = group.Frames?.Select((r, i) => new StackFrame(session, trace, r, i, this, resolver)).ToArray();
			if (frames == null)
				frames = Array.Empty<StackFrame>();

			_Frames = frames;
		}

		public Evaluator GetStackFrame(int frameIndex)
		{
			// Combines this thread's index with the frame index, so the event's reader is
			// addressed as thread then frame.
			return _Owner.ReadFrame(_Index, frameIndex);
		}

		/// <summary>A recorded stack loads nothing more, whatever is asked for its frames.</summary>
		public void SetFrameFlags(FrameFlags[] flags)
		{
		}

		/// <summary>A recorded stack does not change, so there is nothing to load again.</summary>
		public void RequestRefresh()
		{
		}
	}

	private class RecordedTraceEvent : IWatchEvaluator, DebugProcess
	{
		private readonly MainWorkspace _Session;
		private readonly ITraceEvent RawEvent;
		private readonly TraceReaderFactory _ReaderFactory;
		private readonly DebugInfo.DebugMethodInfo _MethodInfo;
		private readonly EventReader _Reader;
		private readonly DebugThread _CurrentFrame;
		private readonly IThreadList _Children;
		private readonly string _Label;

		/// <summary>
		/// Zero is treated as "no timestamp", so a raw value of 0 becomes null and 42 stays 42.
		/// </summary>
		public ulong? TargetTimestamp => RawEvent.TargetTimestamp != 0 ? RawEvent.TargetTimestamp : null;

		public int Level => 0;

		public RecordedTraceEvent(MainWorkspace session, ITraceEvent rawEvent, IDebugAddressResolver resolver, TraceReaderFactory readerFactory)
		{
			_Session = session;
			RawEvent = rawEvent;
			_ReaderFactory = readerFactory;

			var trace = rawEvent.Tracepoint.LogicalTracepoint.GetTrace();
			// With no trace available the total shown is 0.
			int schemaCount = trace?.CountEvents() ?? 0;

			// SerialNumber is zero-based, so serial 0 in a trace of 12 events reads "Recorded
			// event #1/12".
			_Label = string.Format("Recorded event #{0}/{1}", rawEvent.SerialNumber + 1, schemaCount);

			IStoredPhysicalTracepoint tracepoint = rawEvent.Tracepoint;
			tracepoint?.LogicalTracepoint?.EnsureLoaded();

			var reader = new TraceStream(rawEvent?.Data ?? Array.Empty<byte>(), 0, null);
			if (tracepoint.Schema is TraceSchema schema)
			{
				// Decoding happens only when the schema is a TraceSchema; otherwise the method
				// info and reader keep their default values and the reader is null.
				SchemaReadResult result = schema.ReadEvent(tracepoint, ref reader, readerFactory);
				_MethodInfo = result.GetMethodInfo();
				_Reader = result.GetValueReader();
			}

			// Threads are numbered by position, and that number is what ThreadStack passes back to
			// ReadFrame.
			ThreadStack[] threads = _MethodInfo.Threads?.Select((g, i) => new ThreadStack(session, trace, g, this, i, resolver)).ToArray();
			if (threads == null)
				threads = Array.Empty<ThreadStack>();

			_Children = new ChildCollection(threads);

			// When the selected index finds no thread, a placeholder thread with index -1 and an
			// empty group is created, so Frames always has a thread.
			ThreadStack thread = threads.TryGet(_MethodInfo.SelectedThreadIndex);
			if (thread == null)
				thread = new ThreadStack(session, trace, default(DebugInfo.SequencePointGroup), this, -1, resolver);

			_CurrentFrame = thread;
		}

		public BreakpointBinding Breakpoint => null;
		public IExpressionFilter ExpressionFilter => null;
		public DebugThread Frames => _CurrentFrame;
		public IThreadList Threads => _Children;
		public IRunningTask RunningTask => null;
		public IMemoryReader Symbols => null;
		public string Label => _Label;
		public IControlStatus ModuleInfo => null;

		public event EventHandler Changed;

		/// <summary>A recorded event has no live values to follow.</summary>
		public void Halt(DebugValue value)
		{
		}

		public Evaluator ReadFrame(int threadIndex, int frameIndex)
		{
			// Yields null when no reader was obtained from the schema.
			return _Reader?.GetEvaluator(threadIndex, frameIndex);
		}

		public DebugValue Evaluate(WatchExpressionRequest request, WatchEvaluationOptions scoping, IResultProvider provider)
		{
			// Only frames of this factory carry an owning thread; any other provider, or a missing
			// evaluator, leads to the error value below.
			Evaluator evaluator = (provider as StackFrame)?.Owner?.GetStackFrame(provider != null ? provider.Source.Index : -1);
			if (evaluator != null)
				return evaluator.EvaluateWatchExpression(request, scoping);

			return new TextDebugValue(request.UserFriendlyExpression, "Expression evaluation is not supported for this frame", null, NodeFlag.Error);
		}

		public ExpressionPath? TryGetValue(TypeInfo type)
		{
			// Asks the decoded reader where a value of the given type lives; null when there is no
			// reader.
			return _Reader?.GetTypeLocation(type);
		}

		/// <summary>A recorded event does not change, so the version of the debugger state does not matter to it.</summary>
		public void SetOperationId(int id)
		{
		}
	}
}
