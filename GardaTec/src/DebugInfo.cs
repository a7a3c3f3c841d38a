using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using Dravidor.Core.BinaryFiles;

/// <summary>
/// The state of a stopped program as it is recorded into a trace and handed to the AI assistant:
/// its threads, their frames and the expressions evaluated in them. The snapshot is built from a
/// live process (Create, CreateMethodInfo), written into a trace event (DebugMethodInfo.Write) and
/// read back from it (DebugMethodInfo.Read).
/// </summary>
public static class DebugInfo
{
	const int FormatVersion = 2;

	/// <summary>
	/// Builds a snapshot of every thread of the process, or of its current thread while its
	/// threads were not loaded (no view asked for them). Each frame's file is stored as the index
	/// that getPathIndex gives for its path; threadIndices, when given, receives the position of
	/// each thread in the snapshot.
	/// </summary>
	public static DebugMethodInfo Create(DebugProcess process, Func<DocumentPath, int> getPathIndex, Dictionary<DebugThread, int> threadIndices)
	{
		var info = new DebugMethodInfo();
		var threads = new List<SequencePointGroup>();
		DebugThread current = process?.Frames;
		DebugThread[] all = process?.Threads?.GetAll();
		if ((all == null || all.Length == 0) && current != null)
			all = new[] { current };
		foreach (var thread in all ?? Array.Empty<DebugThread>())
		{
			if (thread == null)
				continue;
			if (thread == current)
				info.SelectedThreadIndex = threads.Count;
			threadIndices?.Add(thread, threads.Count);
			threads.Add(CreateThread(thread, getPathIndex));
		}
		info.Threads = threads.ToArray();
		// The stop's description (a breakpoint, a signal) is what the process reports about why it stopped.
		info.StopReason = process?.ModuleInfo?.Summary;
		return info;
	}

	/// <summary>
	/// Same as Create, with the files of the frames numbered by the document IDs of a trace.
	/// </summary>
	public static DebugMethodInfo CreateMethodInfo(DebugProcess process, Func<DocumentPath, string, int> getDocumentID, Dictionary<DebugThread, int> threadIndices)
	{
		return Create(process, path => getDocumentID(path, null), threadIndices);
	}

	static SequencePointGroup CreateThread(DebugThread thread, Func<DocumentPath, int> getPathIndex)
	{
		var group = new SequencePointGroup { ThreadId = thread.Registers.GetThreadId() ?? -1, Name = thread.Registers.GetName() };
		group.Frames = thread.StackFrames?.Select(f => CreateFrame(f.Source, getPathIndex)).ToArray() ?? Array.Empty<FrameRecord>();
		return group;
	}

	static FrameRecord CreateFrame(FrameInfo frame, Func<DocumentPath, int> getPathIndex)
	{
		var record = new FrameRecord { FunctionName = frame.FunctionName, Arguments = frame.Arguments, FileIndex = -1, LineIndex = -1 };
		DebuggerSourceLocation? location = frame.Block?.Location;
		if (location.HasValue && location.Value.IsValid)
		{
			record.FileIndex = getPathIndex(location.Value.File);
			record.LineIndex = location.Value.ZeroBasedLine;
		}
		return record;
	}

	/// <summary>
	/// Turns a value into a node with its name, type and formatted value. The given children are
	/// kept down to maxDepth levels. A value that the type map does not know is skipped, so the
	/// node's Root is null.
	/// </summary>
	public static ExpressionNode BuildExpressionNode(DebugValue value, string originalExpression, PortableValueFormattingOptions options, TypeMap typeMap, int maxDepth, ExpressionNode[] children)
	{
		if (value == null || maxDepth <= 0 || !typeMap.TryGetType(value, out TypeInfo type))
			return default(ExpressionNode);
		return new ExpressionNode
		{
			Root = value,
			Name = originalExpression ?? value.Name,
			Type = type,
			Value = value.Value?.Format(options),
			Children = children?.Select(c => c.Root == null ? c : BuildExpressionNode(c.Root, c.Name, options, typeMap, maxDepth - 1, c.Children)).Where(c => c.Root != null).ToArray(),
		};
	}

	/// <summary>
	/// The recorded state of all threads at one stop.
	/// </summary>
	public class DebugMethodInfo
	{
		public SequencePointGroup[] Threads;
		public int SelectedThreadIndex = -1;
		public TimeSpan TotalDuration;
		public ExpressionEntry[] Expressions;
		/// <summary>Why the program stopped, as the debugger described it (null when it did not).</summary>
		public string StopReason;

		public int CurrentThreadIndex => SelectedThreadIndex;

		/// <summary>
		/// True when the snapshot holds at least one thread with frames.
		/// </summary>
		public bool HasFrames() => Threads?.Any(t => t.Frames?.Length > 0) == true;
		public bool IsAvailable() => HasFrames();

		/// <summary>
		/// A hash of the threads and frames, equal for two snapshots of the same stacks.
		/// </summary>
		public int ComputeContentHash()
		{
			var hash = new HashCode();
			hash.Add(SelectedThreadIndex);
			foreach (var thread in Threads ?? Array.Empty<SequencePointGroup>())
			{
				hash.Add(thread.ThreadId);
				hash.Add(thread.Name);
				foreach (var frame in thread.Frames ?? Array.Empty<FrameRecord>())
				{
					hash.Add(frame.FileIndex);
					hash.Add(frame.LineIndex);
					hash.Add(frame.FunctionName);
					hash.Add(frame.Arguments);
				}
			}
			return hash.ToHashCode();
		}

		public void Write(DebugInfoWriter writer, ExpressionEntry[] entries)
		{
			writer.Write(FormatVersion);
			writer.Write(SelectedThreadIndex);
			writer.WriteVariableSizeLong(TotalDuration.Ticks);
			writer.WriteByteLengthPrefixString(StopReason);
			writer.Write(Threads?.Length ?? 0);
			foreach (var thread in Threads ?? Array.Empty<SequencePointGroup>())
			{
				writer.WriteVariableSizeLong(thread.ThreadId);
				writer.WriteByteLengthPrefixString(thread.Name);
				writer.Write(thread.Frames?.Length ?? 0);
				foreach (var frame in thread.Frames ?? Array.Empty<FrameRecord>())
				{
					writer.WriteVariableSizeLong(frame.FileIndex, true);
					writer.WriteVariableSizeLong(frame.LineIndex, true);
					writer.WriteByteLengthPrefixString(frame.FunctionName);
					writer.WriteByteLengthPrefixString(frame.Arguments);
				}
			}
			writer.Write(entries?.Length ?? 0);
			foreach (var entry in entries ?? Array.Empty<ExpressionEntry>())
			{
				writer.WriteVariableSizeLong(entry.ThreadIndex, true);
				writer.WriteVariableSizeLong(entry.FrameIndex, true);
				WriteNode(writer, entry.Node);
			}
		}

		static void WriteNode(DebugInfoWriter writer, ExpressionNode node)
		{
			writer.WriteByteLengthPrefixString(node.Name);
			writer.WriteVariableSizeLong(node.Type.ExpressionIndex, true);
			writer.WriteVariableSizeLong(node.Type.TypeIndex, true);
			writer.WriteByteLengthPrefixString(node.Value);
			writer.Write(node.Children?.Length ?? 0);
			foreach (var child in node.Children ?? Array.Empty<ExpressionNode>())
				WriteNode(writer, child);
		}

		/// <summary>
		/// Reads what Write wrote, in the same order.
		/// </summary>
		public static DebugMethodInfo Read(ref TraceStream stream)
		{
			var info = new DebugMethodInfo();
			if (stream.ReadInt32() != FormatVersion)
				throw new FormatException("Unsupported debug state format");
			info.SelectedThreadIndex = stream.ReadInt32();
			info.TotalDuration = TimeSpan.FromTicks(stream.ReadVariableSizeLong());
			info.StopReason = stream.ReadByteLengthPrefixString(null);
			info.Threads = new SequencePointGroup[stream.ReadInt32()];
			for (int i = 0; i < info.Threads.Length; i++)
			{
				var thread = new SequencePointGroup { ThreadId = (int)stream.ReadVariableSizeLong(), Name = stream.ReadByteLengthPrefixString(null) };
				thread.Frames = new FrameRecord[stream.ReadInt32()];
				for (int j = 0; j < thread.Frames.Length; j++)
				{
					thread.Frames[j] = new FrameRecord
					{
						FileIndex = (int)stream.ReadVariableSizeLong(true),
						LineIndex = (int)stream.ReadVariableSizeLong(true),
						FunctionName = stream.ReadByteLengthPrefixString(null),
						Arguments = stream.ReadByteLengthPrefixString(null),
					};
				}
				info.Threads[i] = thread;
			}
			info.Expressions = new ExpressionEntry[stream.ReadInt32()];
			for (int i = 0; i < info.Expressions.Length; i++)
			{
				int threadIndex = (int)stream.ReadVariableSizeLong(true);
				int frameIndex = (int)stream.ReadVariableSizeLong(true);
				info.Expressions[i] = new ExpressionEntry(ReadNode(ref stream), threadIndex, frameIndex);
			}
			return info;
		}

		static ExpressionNode ReadNode(ref TraceStream stream)
		{
			var node = new ExpressionNode { Name = stream.ReadByteLengthPrefixString(null) };
			int expressionIndex = (int)stream.ReadVariableSizeLong(true);
			int typeIndex = (int)stream.ReadVariableSizeLong(true);
			node.Type = new TypeInfo(expressionIndex, typeIndex, null);
			node.Value = stream.ReadByteLengthPrefixString(null);
			node.Children = new ExpressionNode[stream.ReadInt32()];
			for (int i = 0; i < node.Children.Length; i++)
				node.Children[i] = ReadNode(ref stream);
			return node;
		}
	}

	/// <summary>
	/// One thread of a snapshot with its frames, innermost first.
	/// </summary>
	public struct SequencePointGroup
	{
		public string Name;
		public int ThreadId;
		public FrameRecord[] Frames;

	}

	/// <summary>
	/// One frame of a snapshot. FileIndex is the index of the frame's file in the table of the
	/// snapshot (a trace's documents, or a DocumentRegistryBase); -1 when the frame has no file.
	/// </summary>
	public class FrameRecord
	{
		public int FileIndex = -1;
		public int LineIndex = -1;
		public string FunctionName;
		public string Arguments;
		public IFrameDetails Details;

		public int DocumentId => FileIndex;
		public int Line => LineIndex + 1;
		public string Function => FunctionName;

		/// <summary>
		/// The file slot as readers of recorded events count it: one-based, 0 for no file.
		/// </summary>
		public int OneBasedFileIndex => FileIndex + 1;
	}

	/// <summary>
	/// An expression with its formatted value and the children that were loaded with it.
	/// </summary>
	public struct ExpressionNode
	{
		public DebugValue Root;
		public string Name;
		public TypeInfo Type;
		public string Value;
		public ExpressionNode[] Children;

		public string FormatValue(PortableValueFormattingOptions options) => Root?.Value?.Format(options) ?? Value;
	}

	/// <summary>
	/// A watch that was read while the program was stopped, with the thread and frame it belongs
	/// to. The recorder keeps them per stop, which is why the same class is also called a page.
	/// </summary>
	public class Page
	{
		readonly DebugValue _Value;
		readonly int _ThreadIndex, _FrameIndex;

		public Page(DebugValue value, int threadIndex, int frameIndex)
		{
			_Value = value;
			_ThreadIndex = threadIndex;
			_FrameIndex = frameIndex;
		}

		public DebugValue GetValue() => _Value;
		public int GetThreadIndex() => _ThreadIndex;
		public int GetFrameIndex() => _FrameIndex;
	}

	public class WatchItem : Page
	{
		public WatchItem(DebugValue value, int threadIndex, int frameIndex) : base(value, threadIndex, frameIndex)
		{
		}
	}

	/// <summary>
	/// A local variable recorded by a breakpoint's recording job, kept with the watches of the
	/// same stop.
	/// </summary>
	public class RecordedExpression : Page
	{
		public RecordedExpression(DebugValue expression, int threadIndex, int frameIndex) : base(expression, threadIndex, frameIndex)
		{
		}

		public DebugValue GetExpression() => GetValue();
	}
}

/// <summary>
/// An expression written into a snapshot, with the thread and frame it was evaluated in.
/// </summary>
public struct ExpressionEntry
{
	public readonly DebugInfo.ExpressionNode Node;
	public readonly int ThreadIndex;
	public readonly int FrameIndex;

	public ExpressionEntry(DebugInfo.ExpressionNode node, int threadIndex, int frameIndex)
	{
		Node = node;
		ThreadIndex = threadIndex;
		FrameIndex = frameIndex;
	}

	/// <summary>The expression's node, with its children.</summary>
	public DebugInfo.ExpressionNode GetRoot() => Node;
}
