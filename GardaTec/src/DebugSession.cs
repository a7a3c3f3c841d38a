/*
 * Records a debugging session as a trace and serves a live view of it while events are still being
 * added. Gigatracepoint hits are mapped to a source line and then to a stored tracepoint. That
 * tracepoint is created once per location: it is matched to a coded tracepoint, its path may be
 * substituted through the projects, and its line is parsed on the dispatcher. Each hit is then
 * decoded into a short message and appended as an event. Stops go through WatchEvaluationContext:
 * AddWatches and SetBreakpoint collect data, RemoveWatches builds expression entries over the
 * shared ExpressionRegistry and writes them as one event on the "Debug Events" tracepoint. When
 * the trace is saved, the recording index and the registry are written as two extra streams.
 */
using Dravidor.Core.BinaryFiles;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DebugMethodInfo = DebugInfo.DebugMethodInfo;
using ExpressionNode = DebugInfo.ExpressionNode;

internal partial class DebugSession : IDisposable, IFormattingSettingsProvider
{
	/// <summary>
	/// Icon for hits whose Flagged is set; all other gigatracepoint hits get RegularEventIcon.
	/// </summary>
	const TraceEventIcon FlaggedEventIcon = TraceEventIcon.BlueFlag;
	const TraceEventIcon RegularEventIcon = (TraceEventIcon)6;
	const TracepointTypeIcon GigatracepointTypeIcon = (TracepointTypeIcon)5;

	private readonly MainWorkspace mainWorkspace;
	/// <summary>
	/// Read by GetOrCreateGigatracepoint to attach a matching coded tracepoint to each new
	/// gigatracepoint group.
	/// </summary>
	private readonly Dictionary<SourceLineKey, CodedTracepoint> codedTracepoints;
	private readonly DebugExpressionContext expressionContext;
	private readonly RecordedTraceEvents traceEvents;
	private readonly LiveViewingSession viewingSession;
	private readonly ChartTheme logger;
	private SourceDocumentProvider sourceProvider;
	private readonly StoredTracepoint debugEventTracepoint;
	private RecordingIndex recordingIndex;
	/// <summary>
	/// The process of the last WriteDebugInfo call; a second write for the same non-null process is
	/// skipped.
	/// </summary>
	private DebugProcess lastProcess;

	public IEvaluationOptions Options
	{
		get => expressionRegistry;
	}

	public ISimplifiedTraceViewingSession ViewingSession { get => viewingSession; }

	/// <summary>
	/// Serves as Options and also numbers every evaluated value; it is written to the ".expindex"
	/// stream on save.
	/// </summary>
	private ExpressionRegistry expressionRegistry = new ExpressionRegistry();
	/// <summary>
	/// One stored tracepoint per location key, guarded by locking the dictionary itself because
	/// hits and creation can happen on different threads.
	/// </summary>
	private readonly Dictionary<PersistentTracepointLocation, StoredTracepoint> gigatracepoints = new Dictionary<PersistentTracepointLocation, StoredTracepoint>();

	public DebugSession(string tracePath, MainWorkspace host)
	{
		mainWorkspace = host;
		codedTracepoints = host.workspace.BreakpointManager.GetCodedTracepoints();
		expressionContext = host.CreateExpressionSettings();
		// The provider is assigned inline so the same instance handed to the trace is the one
		// RefreshWithAnnotations clears later.
		traceEvents = new RecordedTraceEvents(tracePath, sourceProvider = new SourceDocumentProvider(host), default(TraceOpenOptions), 0, null, null, null, null);
		viewingSession = new LiveViewingSession(traceEvents, host.ProductVersion);
		logger = ErrorReporter.CreateLogger<OutputKind>(host, OutputKind.None);
		recordingIndex = new RecordingIndex(traceEvents);

		// A fixed group with a single tracepoint; WriteDebugInfo appends one event to it per
		// recorded stop.
		var location = new PersistentTracepointLocation("debugStop", null, null);
		var group = traceEvents.CreateTracepointGroup(location, "Debug Events", default(TracepointTypeIcon), null);
		debugEventTracepoint = group.CreateTracepoint(default(TracepointPosition), null, new DebugEventHandler(), null);

		traceEvents.TraceBeingSaved += HandleTraceBeingSaved;
	}

	private void HandleTraceBeingSaved(ITraceFileAppender<TraceStreamKind> appender)
	{
		// The stream is disposed in finally, so it is closed even when Save throws; a null index
		// leaves the stream empty.
		Stream data = appender.CreateStream(".binary", TraceStreamKind.DebugEvents, CompressionAlgorithm.Default, 0, CompressionLevel.Default, null, null);
		try
		{
			recordingIndex?.Save(data);
		}
		finally
		{
			data?.Dispose();
		}
		using (var expressionIndexFile = appender.CreateStream(".expindex", TraceStreamKind.ExpressionIndex, CompressionAlgorithm.Default, 0, CompressionLevel.Default, null, null))
			expressionRegistry?.WriteTo(expressionIndexFile);
	}

	public void Dispose()
	{
		// The view is disposed before the events it reads from.
		viewingSession.Dispose();
		traceEvents.Dispose();
	}

	public void RefreshWithAnnotations(RecordedEventAnnotationCollection annotations)
	{
		// Pending token reads are cancelled before the events are re-annotated.
		sourceProvider.ClearCache();
		traceEvents.BeginAddingEvents();
		traceEvents.ApplyAnnotations(null, annotations);
	}

	public string SessionName => traceEvents.FriendlyName;

	public TraceModel.Tracepoint2 TraceData => traceEvents;

	public PortableValueFormattingOptions ValueFormatting => expressionContext.GetFormattingOptions();

	public IDebugAddressResolver EventRecorder => recordingIndex;

	internal IDebuggerSession CreateEvaluationContext(ResumeTraceEvent traceEvent, DebugProcess process)
	{
		return new WatchEvaluationContext(this, traceEvent, process);
	}

	/// <summary>
	/// Serializes the method info and entries into memory and appends them as one event, returning
	/// what AppendEvents returns, which callers use as the sequence ID. It returns -1 without
	/// writing when the process is the same non-null one as the last call: a first stop of process
	/// P writes, a second with P returns -1. A null process always writes.
	/// </summary>
	private int WriteDebugInfo(DebugProcess process, DebugMethodInfo methodInfo, ExpressionEntry[] entries, TraceEventInfo info = default)
	{
		if (process != null && lastProcess == process)
			return -1;
		lastProcess = process;
		using (var stream = new MemoryStream())
		{
			// The writer is disposed before the buffer is read, so everything it wrote is in the
			// stream.
			using (var writer = new DebugInfoWriter(stream, false))
				methodInfo.Write(writer, entries.ToArray());
			// GetBuffer can be longer than the data, so the length is passed explicitly.
			return ((ITraceEventSink)debugEventTracepoint).AppendEvents(new[] { new TraceStream(stream.GetBuffer(), 0, (int)stream.Length) }, info);
		}
	}

	/// <summary>
	/// Passed as a delegate to CreateMethodInfo; -1 when the trace stores no matching document.
	/// </summary>
	private int GetDocumentID(DocumentPath path, string text) => traceEvents.FindStoredDocument(path, text)?.ID ?? -1;

	public void HandleGigatracepoint(GigatracepointHit hit, IAddressResolver resolver)
	{
		// Every failure inside is logged rather than thrown, and a hit at an unresolvable address
		// is dropped.
		try
		{
			DebuggerSourceLocation location = resolver.ResolveLocation(hit.Address);
			if (!location.IsValid)
				return;

			var tracepointLocation = new PersistentTracepointLocation("gigatrace", "file", location.File.FullPath + ":" + location.OneBasedLine);
			// The key uses the one-based line, while the tracepoint is created with the zero-based
			// index.
			StoredTracepoint tracepoint = GetOrCreateGigatracepoint(location.File, location.OneBasedLine - 1, tracepointLocation, hit.Condition);
			string text = null;
			TraceEventFlags flags = TraceEventFlags.None;
			// Hits are decoded for a message only when the tracepoint has a PathHelper schema.
			// Without one, or when decoding fails, the event is still appended with its raw data
			// and no message.
			if (((IStoredPhysicalTracepoint)tracepoint).Schema is PathHelper parser)
			{
				try
				{
					var stream = new TraceStream(hit.Data, 0, null);
					var decoded = parser.Decode(ref stream, false);
					// An empty formatted string becomes a null message.
					text = FormatValues(decoded, expressionContext.GetFormattingOptions(), out bool annotated).NullIfEmpty();
					if (annotated)
						flags |= TraceEventFlags.Annotated;
					if (decoded.Error != null)
						logger?.LogError(decoded.Error, "failed to reformat gigatracepoint at " + location.File + ":" + location.OneBasedLine, ErrorCategory.General);
				}
				catch (Exception ex)
				{
					logger?.LogError(ex, "failed to reformat gigatracepoint at " + location.File + ":" + location.OneBasedLine, ErrorCategory.General);
				}
			}

			((ITraceEventSink)tracepoint).AppendEvents(new[] { new TraceStream(hit.Data, 0, null) }, new TraceEventInfo(hit.Flagged ? FlaggedEventIcon : RegularEventIcon, text, hit.Timestamp, flags));
		}
		catch (Exception ex)
		{
			logger?.LogError(ex, "failed to handle gigatracepoint", ErrorCategory.General);
		}
	}

	/// <summary>
	/// Evaluates all values and joins them as "name = value" with ", ". If any value carries an
	/// annotation, every part becomes annotation plus value with no separator. The result is capped
	/// at MaximumStringLength plus "...". Example: with a maximum of 10, "a = 1" followed by ", b =
	/// 22" gives 13 characters, which is cut to "a = 1, b =" and then "..." is added.
	/// </summary>
	private string FormatValues(Evaluator evaluator, PortableValueFormattingOptions options, out bool annotated)
	{
		DebugValue[] values = evaluator?.Evaluate(new ExpressionOptions.AllValues())?.GetValues();
		annotated = values != null && values.Any(v => (v as IAnnotatedValue)?.GetAnnotation() != null);
		if (values == null || values.Length == 0)
			return string.Empty;

		var result = new StringBuilder();
		bool first = true;
		foreach (var value in values)
		{
			// A value that can't be formatted shows as "???".
			string formattedValue = value.Value?.Format(options) ?? "???";
			string part;
			if (annotated)
				part = (value as IAnnotatedValue)?.GetAnnotation() + formattedValue;
			else
				part = (first ? "" : ", ") + value.Name + " = " + formattedValue;

			if (result.Length + part.Length > options.MaximumStringLength)
			{
				result.Append(part);
				if (result.Length <= options.MaximumStringLength)
					break;
				result.Length = options.MaximumStringLength;
				result.Append("...");
				break;
			}

			result.Append(part);
			first = false;
		}
		return result.ToString();
	}

	/// <summary>
	/// Checks the cache under the lock, resolves the breakpoint and path outside it, then re-checks
	/// on the dispatcher before creating. Concurrent first hits on one location therefore share a
	/// single tracepoint, though the resolution work may run more than once.
	/// </summary>
	private StoredTracepoint GetOrCreateGigatracepoint(DocumentPath document, int lineIndex, PersistentTracepointLocation location, string condition)
	{
		StoredTracepoint tracepoint;
		lock (gigatracepoints)
		{
			if (gigatracepoints.TryGetValue(location, out tracepoint))
				return tracepoint;
		}

		CodedTracepoint breakpoint = null;
		if (!codedTracepoints.TryGetValue(new SourceLineKey(CanonicalDocumentPath.Make(document), lineIndex + 1), out breakpoint))
		{
			string fileName = document.FileName;
			foreach (var entry in codedTracepoints)
			{
				if (entry.Key.GetLineNumber() == lineIndex + 1 && string.Equals(entry.Key.GetDocument().ActualPath.FileName, fileName, StringComparison.OrdinalIgnoreCase))
				{
					breakpoint = entry.Value;
					document = entry.Key.GetDocument().ActualPath;
					break;
				}
			}
		}

		try
		{
			if (!NameSanitizer.IsKnownPath(document.FullPath))
			{
				// The project list is read on the dispatcher; each project may offer replacement
				// paths for the stub location.
				IProjectSession[] projects = mainWorkspace.ProductVersion.Invoke(() => mainWorkspace.workspace.Projects.OfType<IProjectSession>().ToArray());
				var stub = new DocumentLocationStub(document, lineIndex);
				var substitutedPaths = new HashSet<DocumentPath>();
				foreach (var project in projects)
					foreach (var path in project.GetPaths(stub) ?? Array.Empty<DocumentPath>())
						substitutedPaths.Add(path);

				// Only the first path the set enumerates is used.
				foreach (var path in substitutedPaths)
				{
					logger?.LogInfo("Substituted " + document.FullPath + " => " + path.FullPath, LogSeverity.Info);
					document = path;
					break;
				}
			}
		}
		catch (Exception ex)
		{
			// On failure the path found so far is kept.
			logger?.LogError(ex, "failed to substitute gigatracepoint path for " + document + ":" + (lineIndex + 1), ErrorCategory.General);
		}

		return mainWorkspace.ProductVersion.Invoke(() =>
		{
			lock (gigatracepoints)
			{
				if (gigatracepoints.TryGetValue(location, out tracepoint))
					return tracepoint;

				PathHelper handler = null;
				try
				{
					logger?.LogInfo("Parsing gigatracepoint at " + document + ":" + (lineIndex + 1), LogSeverity.Info);
					// If parsing fails the handler stays null and the tracepoint is still created,
					// so its hits get no message.
					handler = PathHelper.Parse(mainWorkspace.debugger.DocumentLocator.GetDocument(document, true, true).GetLine(lineIndex), condition, logger);
				}
				catch (Exception ex)
				{
					logger?.LogError(ex, "failed to parse gigatracepoint at " + document + ":" + (lineIndex + 1), ErrorCategory.General);
				}

				var group = traceEvents.CreateTracepointGroup(location, document.FileName + ":" + lineIndex, GigatracepointTypeIcon, breakpoint);
				tracepoint = group.CreateTracepoint(new TracepointPosition(document.FullPath, lineIndex), null, handler, null);
				return gigatracepoints[location] = tracepoint;
			}
		});
	}

	/// <summary>
	/// Subscribers are called whenever the trace is saved, alongside HandleTraceBeingSaved.
	/// </summary>
	public event Action<ITraceFileAppender<TraceStreamKind>> TraceDataReceived
	{
		add => traceEvents.TraceBeingSaved += value;
		remove => traceEvents.TraceBeingSaved -= value;
	}

	internal StatusText GetRecordingStatus()
	{
		// Non-zero counts give "Recorded N debug events", pluralized by count.
		if (traceEvents.GetEventCount() > 0)
			return new StatusText(Priority.High, "Recorded " + Pluralizer.Pluralize(traceEvents.GetEventCount(), "debug event", Pluralizer.CountFormat.Default));
		return new StatusText(Priority.High, "Debug session is being recorded");
	}

	internal ITraceEvent GetTraceEvent(int index)
	{
		return TraceModel.GetEvent(traceEvents, index);
	}

	/// <summary>The view of the events of a session being recorded: more are added while it is shown.</summary>
	private sealed class LiveViewingSession : TraceViewingSession, ILiveTraceViewingSession
	{
		readonly RecordedTraceEvents _Events;

		public LiveViewingSession(RecordedTraceEvents events, UiDispatcher dispatcher) : base(events, dispatcher) => _Events = events;

		/// <summary>
		/// Serial numbers are compared with count minus one: with 5 events, the event numbered 4 is
		/// the last. Null is never the last.
		/// </summary>
		public bool IsLastEvent(ITraceEvent traceEvent) => traceEvent != null && traceEvent.SerialNumber == _Events.GetEventCount() - 1;
	}

	/// <summary>Finds the frame of a stop where a value of a type was evaluated.</summary>
	internal interface ITypeFrameLookup
	{
		FrameLookupResult FindFrameForType(TypeInfo type);
	}

	private partial class WatchEvaluationContext : IDebuggerSession, ITypeFrameLookup, IDisposable
	{
		/// <summary>
		/// State for one recorded stop: AddWatches and SetBreakpoint collect input, the
		/// IDebuggerSession members build evaluation nodes, and RemoveWatches writes it all as one
		/// event.
		/// </summary>
		private readonly DebugSession session;
		private readonly ResumeTraceEvent traceEvent;
		private readonly DebugProcess process;
		/// <summary>
		/// Filled by AddWatches; RemoveWatches reads it newest first so a later watch replaces an
		/// earlier one with the same name and frame.
		/// </summary>
		private readonly List<PendingExpression> pendingExpressions = new List<PendingExpression>();
		/// <summary>
		/// A later SetBreakpoint for the same thread and frame replaces the earlier details.
		/// </summary>
		private readonly Dictionary<RegisterKey, IFrameDetails> frameDetails = new Dictionary<RegisterKey, IFrameDetails>();
		private EvaluationStatus status = new EvaluationStatus();
		/// <summary>
		/// GetOrCreateNode adds every node to this map and to nodesByType together.
		/// </summary>
		private Dictionary<DebugValue, EvaluationNode> nodesByValue = new Dictionary<DebugValue, EvaluationNode>();
		private Dictionary<TypeInfo, EvaluationNode> nodesByType = new Dictionary<TypeInfo, EvaluationNode>();

		public WatchEvaluationContext(DebugSession session, ResumeTraceEvent traceEvent, DebugProcess process)
		{
			this.session = session;
			this.traceEvent = traceEvent;
			this.process = process;
		}

		public void Dispose()
		{
		}

		public void AddWatches(DebugThread thread, int frameIndex, DebugValue[] values, WatchExpressionRequest request)
		{
			// One pending entry per value, all sharing the request's expression text; a null array
			// adds nothing.
			foreach (var value in values ?? Array.Empty<DebugValue>())
				pendingExpressions.Add(new PendingExpression(thread, frameIndex, value, request.Expression));
		}

		public void SetBreakpoint(DebugThread thread, int frameIndex, IFrameDetails details)
		{
			if (thread != null && details != null)
				frameDetails[new RegisterKey(thread, frameIndex)] = details;
		}

		public void RemoveBreakpoint(IResultPayload payload)
		{
			session.recordingIndex?.ApplyDebugInfo(payload);
		}

		public DebugEventArgs Target => status;

		/// <summary>The frame of the first value of the type that was evaluated at this stop, described as "name = value"; null when none was.</summary>
		public FrameLookupResult FindFrameForType(TypeInfo type)
		{
			// Types are matched by type name, and the first match in dictionary order is used.
			var node = nodesByValue.Values.FirstOrDefault(n => n.Expression.Type == type.TypeName);
			if (node == null)
				return null;
			return new FrameLookupResult { Frame = node.RootLocator, Description = node.Expression.Name + " = " + node.Expression.Value?.Format(session.expressionContext.GetFormattingOptions()) };
		}

		public ExpressionValue2 EvaluateWatch(DebugValue value, FrameLocator locator)
		{
			// Nodes created here have no parent, so they are roots for BuildPath and RootLocator.
			return GetOrCreateNode(value, null, locator);
		}

		public ExpressionPath GetSourceLocation(TypeInfo type)
		{
			// An unknown type gives a default path.
			if (!nodesByType.TryGetValue(type, out var node))
				return default(ExpressionPath);
			return node.BuildPath();
		}

		public ExpressionValue2 ResolveVariables(TypeInfo type)
		{
			return nodesByType.GetOrDefault(type);
		}

		/// <summary>
		/// Must run on the dispatcher thread. A value seen before returns its existing node, so the
		/// parent and locator of the first call win. A child's register index is tied to its
		/// parent's; a root uses -1.
		/// </summary>
		private EvaluationNode GetOrCreateNode(DebugValue value, EvaluationNode parent, FrameLocator locator)
		{
			session.mainWorkspace.ProductVersion.VerifyAccess();
			if (!nodesByValue.TryGetValue(value, out var node))
			{
				int registerIndex = session.expressionRegistry.RegisterValue(value, parent != null ? parent.RegisterIndex : -1);
				TypeInfo pathKey = session.expressionRegistry.MakeTypeInfo(registerIndex, session.expressionRegistry.GetTypeIndex(value.Type));
				nodesByValue[value] = node = new EvaluationNode(this, value, registerIndex, pathKey, parent, locator);
				nodesByType[pathKey] = node;
			}
			return node;
		}

		public void RemoveWatches(ItemsWithDuration[] items)
		{
			var threadIndices = new Dictionary<DebugThread, int>();
			// CreateMethodInfo fills threadIndices with each thread's index in methodInfo.Threads;
			// threads missing from it are skipped below.
			DebugMethodInfo methodInfo = DebugInfo.CreateMethodInfo(process, session.GetDocumentID, threadIndices);

			foreach (var thread in process.GetThreadList()?.GetAll() ?? Array.Empty<DebugThread>())
			{
				if (threadIndices.TryGetValue(thread, out int threadIndex))
				{
					// When Frames is null the nullable comparison is false and no frame is
					// visited.
					for (int frameIndex = 0; frameIndex < methodInfo.Threads[threadIndex].Frames?.Length; frameIndex++)
					{
						if (frameDetails.TryGetValue(new RegisterKey(thread, frameIndex), out var details))
							methodInfo.Threads[threadIndex].Frames[frameIndex].Details = details;
					}
				}
			}

			var entries = new List<ExpressionEntry>();
			var addedKeys = new HashSet<ExpressionKey>();
			// The total duration is the sum over all non-null items.
			foreach (var item in items.EnsureNotNull().WhereNotNull())
				methodInfo.TotalDuration += item.Duration;

			// The values read at this stop (by the breakpoint's recording job, the locals and the
			// watch) are indexed as well, so that the type map knows them and they are kept.
			foreach (var item in items.EnsureNotNull().WhereNotNull())
				foreach (var watch in item.Items ?? Array.Empty<DebugInfo.WatchItem>())
					if (watch.GetValue() != null)
						GetOrCreateNode(watch.GetValue(), null, new FrameLocator(watch.GetThreadIndex(), watch.GetFrameIndex())).MarkUsed();
			// Pending values whose thread has no index get no node here.
			foreach (var pending in pendingExpressions)
				if (pending.Expression != null && threadIndices.TryGetValue(pending.Thread, out int threadIndex))
					GetOrCreateNode(pending.Expression, null, new FrameLocator(threadIndex, pending.FrameIndex)).MarkUsed();

			// Built after both marking passes so it covers every node registered so far.
			TypeMap typeMap = session.expressionRegistry.CreateTypeMap(nodesByValue.Select(kv => new KeyValuePair<DebugValue, TypeInfo>(kv.Key, kv.Value.PathKey)));

			foreach (var item in items.EnsureNotNull().WhereNotNull())
			{
				foreach (var watch in item.Items ?? Array.Empty<DebugInfo.WatchItem>())
				{
					DebugValue value = watch.GetValue();
					if (value != null)
					{
						nodesByValue.GetOrDefault(value)?.MarkUsed();
						ExpressionNode node = DebugInfo.BuildExpressionNode(value, null, session.expressionContext.GetFormattingOptions(), typeMap, 5, null);
						// Values whose expression node has no root add no entry.
						if (node.Root != null)
							entries.Add(new ExpressionEntry(node, watch.GetThreadIndex(), watch.GetFrameIndex()));
					}
				}
			}

			// Walked newest first; addedKeys keeps the first key it sees. If "x" was added twice
			// for thread 0, frame 1, only the second value is recorded. Watch items above are not
			// checked against these keys.
			foreach (var pending in pendingExpressions.ToArray().Reverse())
			{
				if (pending.Expression != null && threadIndices.TryGetValue(pending.Thread, out int threadIndex))
				{
					// Falls back to the value's own name; pending entries with no name are
					// skipped.
					string name = pending.OriginalExpression ?? pending.Expression.Name;
					if (name != null)
					{
						var key = new ExpressionKey(name, threadIndex, pending.FrameIndex);
						if (addedKeys.Add(key))
						{
							nodesByValue.GetOrDefault(pending.Expression)?.MarkUsed();
							ExpressionNode node = DebugInfo.BuildExpressionNode(pending.Expression, pending.OriginalExpression, session.expressionContext.GetFormattingOptions(), typeMap, 5, null);
							if (node.Root != null)
								entries.Add(new ExpressionEntry(node, threadIndex, pending.FrameIndex));
						}
					}
				}
			}

			// Only nodes reached through EvaluateWatch or GetChild stay unmarked; they are written
			// at their root's thread and frame.
			foreach (var evaluationNode in nodesByValue.Values)
			{
				if (!evaluationNode.Marked)
				{
					ExpressionNode node = DebugInfo.BuildExpressionNode(evaluationNode.Expression, null, session.expressionContext.GetFormattingOptions(), typeMap, 5, null);
					if (node.Root != null)
						entries.Add(evaluationNode.CreateEntry(node));
				}
			}

			TraceEventInfo info = traceEvent.CreateInfo();
			string text = status.Text;
			if (text != null)
				info.Message = text;

			// When WriteDebugInfo skips the write, -1 is passed on to the type map and the status.
			int sequenceID = session.WriteDebugInfo(process, methodInfo, entries.ToArray(), info);
			typeMap.SetSequenceID(sequenceID);
			status.SetResult(sequenceID);
		}

		private record struct PendingExpression(DebugThread Thread, int FrameIndex, DebugValue Expression, string OriginalExpression);

		private record struct RegisterKey(DebugThread Thread, int FrameIndex);

		/// <summary>
		/// Carries the sequence ID of the written event (-1 until set) and an optional text that
		/// replaces the event's message.
		/// </summary>
		private class EvaluationStatus : DebugEventArgs
		{
			public string Text { get; private set; }

			public int GetResult() => result;

			public void SetText(string text)
			{
				Text = text;
			}

			internal void SetResult(int value)
			{
				result = value;
			}

			private int result = -1;
		}

		private record struct ExpressionKey(string Name, int ThreadIndex, int FrameIndex);

		private partial class EvaluationNode : ExpressionValue2
		{
			/// <summary>
			/// A node of the evaluated value tree; its parent chain links each member back to the
			/// root value.
			/// </summary>
			private readonly WatchEvaluationContext context;
			public readonly int RegisterIndex;
			private readonly TypeInfo pathKey;
			private readonly EvaluationNode parent;
			private readonly FrameLocator locator;
			private readonly DebugValue expression;

			public EvaluationNode(WatchEvaluationContext context, DebugValue expression, int registerIndex, TypeInfo pathKey, EvaluationNode parent, FrameLocator locator)
			{
				this.context = context;
				RegisterIndex = registerIndex;
				this.pathKey = pathKey;
				this.parent = parent;
				this.locator = locator;
				this.expression = expression;
			}

			public TypeInfo PathKey => pathKey;

			public DebugValue Expression => expression;

			public bool Marked { get; private set; }

			public ExpressionValue2 GetChild(DebugValue child)
			{
				return context.GetOrCreateNode(child, this, default(FrameLocator));
			}

			public DebugValue GetValue() => expression;
			public DebugValue GetPropertyValue() => expression;
			public TypeInfo GetTypeInfo() => pathKey;
			public ExpressionValue2 WithChildValue(DebugValue child) => GetChild(child);

			/// <summary>
			/// Collects the names of all non-root nodes up the chain and reverses them so the root
			/// comes first. A chain root "a", child "b", child "c" gives RootName "a" and Members
			/// ["b", "c"], with the root's locator.
			/// </summary>
			internal ExpressionPath BuildPath()
			{
				var members = new List<string>();
				EvaluationNode node = this;
				for (; node.parent != null; node = node.parent)
					members.Add(node.Expression.Name);
				members.Reverse();
				return new ExpressionPath { Locator = node.locator, RootName = node.Expression.Name, Members = members.ToArray() };
			}

			internal void MarkUsed()
			{
				Marked = true;
			}

			/// <summary>The thread and frame the node's root was evaluated in.</summary>
			internal FrameLocator RootLocator
			{
				get
				{
					EvaluationNode root = this;
					while (root.parent != null)
						root = root.parent;
					return root.locator;
				}
			}

			/// <summary>The entry of a node that no watch asked for, in the thread and frame of its root.</summary>
			internal ExpressionEntry CreateEntry(ExpressionNode node) => new ExpressionEntry(node, RootLocator.ThreadIndex, RootLocator.FrameIndex);
		}
	}

	private class PortableBytesSource : ITraceReadResult
	{
		/// <summary>
		/// Exposes stored document data as the bytes of a trace read.
		/// </summary>
		private readonly Folding.DocumentData data;

		public PortableBytesSource(Folding.DocumentData data)
		{
			this.data = data;
		}

		public byte[] GetData()
		{
			return data.GetBytes();
		}
	}

	private class SourceDocumentProvider : ISourceDocumentProvider
	{
		/// <summary>
		/// Supplies the contents and token readers of source documents shown with the trace.
		/// </summary>
		private MainWorkspace mainWorkspace;
		private TraceReadQueue readQueue;

		public SourceDocumentProvider(MainWorkspace mainWorkspace)
		{
			this.mainWorkspace = mainWorkspace;
			readQueue = new TraceReadQueue(mainWorkspace.ProductVersion, mainWorkspace.Documents?.Pipeline);
		}

		public string MapPath(string path)
		{
			// Paths are returned unchanged.
			return path;
		}

		/// <summary>
		/// Returns only the path unless load is set. It tries, in order: the debugger document's
		/// debug info, a tokenized open language session, and an outline snapshot whose tokens are
		/// decoded through the read queue. Any failure in those falls back to the workspace's
		/// document text. The thread check sits outside the try, so its failure is not swallowed.
		/// </summary>
		public ResolvedSource ResolveDocument(DocumentPath path, string text, bool load)
		{
			mainWorkspace.ProductVersion.VerifyAccess();
			try
			{
				if (load)
				{
					var result = new ResolvedSource { Path = path };
					try
					{
						var debugInfo = mainWorkspace.debugger.DocumentLocator.GetDocument(path, false, false)?.DebugInfo;
						Folding.DocumentData data;
						if (debugInfo != null)
							data = debugInfo.Info;
						else
						{
							SourceDocument document = mainWorkspace.LanguageSystem.GetOrOpenSession(path, PaneSlot.None);
							if (document != null)
								data = TokenizationBuilder.BuildTokenizedDocument(document);
							else
							{
								FileSnapshot snapshot = mainWorkspace.LanguageSystem.OpenOutline(path, true, default(DocumentPath), out IndexSettings settings);
								data = default(Folding.DocumentData);
								// The snapshot's text is the document's contents; its tokens are decoded later.
								result.Contents = snapshot?.Text == null ? null : Encoding.UTF8.GetBytes(snapshot.Text);
								if (settings is IDecoder decoder)
									result.Reader = readQueue.Enqueue(snapshot, decoder);
							}
						}

						// Data from debug info or tokenization replaces the contents when it has
						// text, and the reader when it has lines and tokens.
						if (data.GetText() != null)
							result.Contents = Encoding.UTF8.GetBytes(data.GetText());
						if (data.GetLayout().Lines != null && data.GetTokens() != null)
							result.Reader = new PortableBytesSource(data);
					}
					catch
					{
						string fileText = mainWorkspace.GetDocumentText(path, -1);
						result.Contents = fileText == null ? null : Encoding.UTF8.GetBytes(fileText);
					}
					return result;
				}
			}
			catch
			{
			}
			return new ResolvedSource { Path = path };
		}

		public void ClearCache()
		{
			// Cancels the read that is currently queued.
			readQueue.CancelCurrent();
		}
	}

	private class DocumentLocationStub : DebugLocationBase, DisassemblyBlock, AddressInfo
	{
		/// <summary>
		/// A location for one document line, handed to the projects' GetPaths; it has no source
		/// location or address, and UpdatePath ignores new paths.
		/// </summary>
		private DocumentPath path;
		private int lineIndex;

		public DocumentLocationStub(DocumentPath path, int lineIndex)
		{
			this.path = path;
			this.lineIndex = lineIndex;
		}

		public string FilePath => path.FullPath;

		public DebuggerSourceLocation Location => default(DebuggerSourceLocation);

		public ulong? Address => null;

		public void UpdatePath(DocumentPath newPath)
		{
		}
	}
}

/// <summary>A view of the events of a trace that is still being recorded (the views poll it for new events).</summary>
public interface ILiveTraceViewingSession : ISimplifiedTraceViewingSession
{
	/// <summary>Whether the event is the last one recorded so far.</summary>
	bool IsLastEvent(ITraceEvent traceEvent);
}
