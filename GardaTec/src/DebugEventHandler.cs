using System;
using System.Linq;
using DravidorDevTools.Debugging;
using DravidorDevTools.FileFormats.TraceFiles;

/// <summary>
/// The schema of the debug-stop events that a DebugSession records: each event holds the state of
/// the stopped program as DebugInfo.DebugMethodInfo.Write wrote it (threads, frames and the
/// expressions evaluated in them), and reads it back for the recorded-session views.
/// </summary>
public class DebugEventHandler : TraceSchema
{
	public override SchemaReadResult ReadEvent(IStoredPhysicalTracepoint tracepoint, ref TraceStream stream, TraceReaderFactory eventData)
	{
		var info = DebugInfo.DebugMethodInfo.Read(ref stream);
		return new SchemaReadResult(info, new RecordedFrames(info.Expressions ?? Array.Empty<ExpressionEntry>()));
	}

	/// <summary>The expressions of one recorded stop, by the thread and frame they were evaluated in.</summary>
	class RecordedFrames : EventReader
	{
		readonly ExpressionEntry[] _Entries;

		public RecordedFrames(ExpressionEntry[] entries) => _Entries = entries;

		public Evaluator GetEvaluator(int threadIndex, int frameIndex) => new RecordedFrame(_Entries.Where(e => e.ThreadIndex == threadIndex && e.FrameIndex == frameIndex).ToArray());

		/// <summary>A debug-stop event records no type definitions, so no type's location is found in it.</summary>
		public ExpressionPath? GetTypeLocation(TypeInfo type) => null;
	}

	/// <summary>The recorded expressions of one frame, as text values.</summary>
	class RecordedFrame : Evaluator
	{
		readonly ExpressionEntry[] _Entries;

		public RecordedFrame(ExpressionEntry[] entries) => _Entries = entries;

		public ExpressionEntry[] GetExpressions() => _Entries;

		public EvaluatedValues Evaluate(ExpressionOptions options)
		{
			var values = _Entries.Select(e => (DebugValue)new TextDebugValue(e.Node.Name, e.Node.Value, null, default(NodeFlag))).ToArray();
			return new PathHelper.DecodedValues(values, null).Evaluate(options);
		}
	}
}
