/*
 * Writes a stopped program's state as an array of thread objects. Each object holds its one-based
 * event number or a current marker, the stop reason, and call stacks whose frames list function,
 * file, one-based line and the expression trees evaluated in that frame. WriteExecutionState walks
 * every thread view from the snapshot and then, when available, appends the current thread wrapped
 * in ThreadStateAdapter. Expressions are written only through a thread view whose Scope yields an
 * evaluator, so the public WriteFrames overload without a view writes frames with no expressions.
 */
using System;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.Core.BinaryFiles;
using System.Reflection;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools.CallableTools;
using System.Linq;

public abstract partial class ResultWriterBase
{
	public class StopStateWriter : ResultWriterBase
	{
		public const string EventNumberKey = "recordedEventNumber";

		public void WriteExecutionState(ExecutionSnapshot snapshot, DocumentRegistryBase documents)
		{
			using (var arr = Builder.BeginArray(true))
			{
				// A null thread list is treated as empty, which leaves only the current thread
				// entry, if there is one.
				foreach (var thread in snapshot.GetThreads() ?? new IThreadView[0])
				{
					using (var block = arr.BeginObject())
					{
						WriteThreadState(block, thread, documents);
					}
				}
				if (snapshot.GetCurrentThread().IsAvailable())
				{
					// The adapter reports Index -1, so this entry gets state current instead of an
					// event number.
					using (var block = arr.BeginObject())
						WriteThreadState(block, new ThreadStateAdapter(snapshot.GetCurrentThread()), documents);
				}
			}
		}
		/// <summary>
		/// Event 0 is shown as 1.
		/// </summary>
		public static int ToOneBasedIndex(int eventID) => eventID + 1;

		void WriteThreadState(FrameTextBuilder.MarkupBlock sb, IThreadView r, DocumentRegistryBase documents)
		{
			PortableValueFormattingOptions formattingOptions = AIEditingEngine.DebugValueFormatting;
			var frames = r.Thread;
			if (r.Index >= 0)
				sb.SetValue(EventNumberKey, ToOneBasedIndex(r.Index));
			else
				sb.SetValue("state", "current");
			var stopReason = frames.StopReason;
			if (stopReason != null && stopReason.Length > 0)
				sb.SetValue("stopReason", stopReason);

			// With several threads, the stopped thread's frames appear at the top level, and the
			// threads array lists each thread with frames for all but the stopped one, which is
			// only flagged. With exactly one thread, its frames are written with thread index 0;
			// with none, no frames are written.
			if ((frames.Threads?.Length ?? 0) > 1)
			{
				// This key is written even when the index is out of range; in that case the
				// top-level frames are skipped, but the threads array is still listed.
				sb.SetValue("stoppedThreadIndex", frames.SelectedThreadIndex);
				if (frames.SelectedThreadIndex >= 0 && frames.SelectedThreadIndex < frames.Threads.Length)
					WriteFrames(sb, frames.SelectedThreadIndex, frames.Threads[frames.SelectedThreadIndex], r, documents, formattingOptions);
				using (var threads = sb.BeginArray("threads", false))
				{
					for (int i = 0; i < frames.Threads.Length; i++)
					{
						var isStoppedThread = i == frames.SelectedThreadIndex;
						WriteThread(threads, i, frames.Threads[i], r, documents, formattingOptions, isStoppedThread, isStoppedThread);
					}
				}
			}
			else if ((frames.Threads?.Length ?? 0) == 1)
			{
				WriteFrames(sb, 0, frames.Threads[0], r, documents, formattingOptions);
			}
		}

		public void WriteFrames(FrameTextBuilder.MarkupBlock sb, int threadIndex, DebugInfo.SequencePointGroup frames, DocumentRegistryBase documents, PortableValueFormattingOptions formattingOptions)
		{
			WriteFrames(sb, threadIndex, frames, null, documents, formattingOptions);
		}

		void WriteThread(FrameTextBuilder.ArrayWriter arr, int threadIndex, DebugInfo.SequencePointGroup frames, IThreadView r, DocumentRegistryBase documents, PortableValueFormattingOptions formattingOptions, bool noframes, bool isStoppedThread)
		{
			using (var item = arr.BeginObject())
			{
				item.SetValue("index", threadIndex);
				if (frames.Name != null)
					item.SetValue("name", frames.Name);
				if (isStoppedThread)
					item.SetValue("isStoppedThread", true);
				if(!noframes)
					WriteFrames(item, threadIndex, frames, r, documents, formattingOptions);
			}
		}

		public void WriteFrames(FrameTextBuilder.MarkupBlock sb, int threadIndex, DebugInfo.SequencePointGroup frames, IThreadView r, DocumentRegistryBase documents, PortableValueFormattingOptions formattingOptions)
		{
			using (var all2 = sb.BeginArray("frames", false))
			{
				for (int i = 0; i < (frames.Frames?.Length ?? 0); i++)
				{
					var frame = frames.Frames[i];
					using (var item = all2.BeginObject())
					{
						item.SetValue("index", i);
						if (frame.Function != null)
							item.SetValue("function", frame.Function);
						var fileName = documents.GetDisplayNameAt(frame.FileIndex);
						if (fileName != null && frame.LineIndex >= 0)
						{
							item.SetValue("file", fileName);
							item.SetValue("line", frame.LineIndex + 1);
						}
						// A null view or scope leaves the evaluator null and writes no
						// expressions, so WriteExpression, which dereferences r, is reached only
						// with a view.
						var evaluator = r?.Scope?.GetEvaluator(threadIndex, i);
						var frameExpressions = evaluator?.GetExpressions();
						if (!frameExpressions.IsNullOrEmpty())
						{
							using (var exprs = item.BeginArray("expressions", false))
							{
								for (int j = 0; j < frameExpressions.Length; j++)
								{
									WriteExpression(exprs, frameExpressions[j].GetRoot(), -1, formattingOptions, r, threadIndex, i);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Recursively writes an expression and its children. Top-level expressions pass index -1
		/// so they carry no index key, while each child carries its position among its siblings.
		/// </summary>
		void WriteExpression(FrameTextBuilder.ArrayWriter sb, DebugInfo.ExpressionNode t, int index, PortableValueFormattingOptions formattingOptions, IThreadView r, int threadIndex, int frameIndex)
		{
			using (var item = sb.BeginObject())
			{
				var dt = r.FormatTypeName(t.Type);
				ValueListWriter.WriteValueFields(item, t.Name, dt, t.Type.GetTypeId(), t.FormatValue(formattingOptions), index);
				if ((t.Children?.Length ?? 0) > 0)
				{
					using (var fields = item.BeginArray("children", false))
						for (int childIndex = 0; childIndex < t.Children.Length; childIndex++)
							WriteExpression(fields, t.Children[childIndex], childIndex, formattingOptions, r, threadIndex, frameIndex);
				}
			}
		}

		/// <summary>
		/// Wraps a bare thread for the current-thread entry, with no event index, no scope (and so
		/// no expressions) and no type name formatting.
		/// </summary>
		private class ThreadStateAdapter : IThreadView
		{
			private readonly DebugInfo.DebugMethodInfo _thread;

			public ThreadStateAdapter(DebugInfo.DebugMethodInfo thread)
			{
				_thread = thread;
			}

			public DebugInfo.DebugMethodInfo Thread => _thread;

			public int Index => -1;

			public EventReader Scope => null;

			public string FormatTypeName(TypeInfo type)
			{
				return null;
			}
		}
	}
}
