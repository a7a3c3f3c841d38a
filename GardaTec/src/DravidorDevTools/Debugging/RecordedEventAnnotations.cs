using System.Collections.Generic;
using DravidorDevTools.Debugging.Tracing.Annotations;

/// <summary>
/// The annotations of a recorded debug session, as a trace keeps them (one set for each
/// session that annotated it; the last one is shown): the AI's report, the comments of
/// recorded events by event number, and the memory ranges that the comments refer to by
/// record ID.
/// </summary>
public class RecordedEventAnnotationCollection
{
	public string PrimaryReport;
	public Dictionary<int, TraceComment> Comments = new Dictionary<int, TraceComment>();
	public List<EvaluatedMemoryRangeRecord> MemoryRanges = new List<EvaluatedMemoryRangeRecord>();

	public RecordedEventAnnotationCollection Clone() => new RecordedEventAnnotationCollection
	{
		PrimaryReport = PrimaryReport,
		Comments = new Dictionary<int, TraceComment>(Comments),
		MemoryRanges = new List<EvaluatedMemoryRangeRecord>(MemoryRanges),
	};

	/// <summary>A range of memory that was read while the session ran: its first element's address and the size of an element.</summary>
	public struct EvaluatedMemoryRangeRecord
	{
		public EvaluatedMemoryRangeRecord(ulong? address, int elementSize)
		{
			Address = address;
			ElementSize = elementSize;
		}

		public ulong? Address { get; }
		public int ElementSize { get; }

		/// <summary>The address of the element at the offset (in elements), or null when the range has no address.</summary>
		public ulong? ToAddress(long offset) => Address.HasValue ? Address.Value + (ulong)(offset * ElementSize) : null;
	}
}

/// <summary>
/// The annotations of the session being debugged or replayed, open for changes: they start from
/// the trace's last set (or empty), and the changed set is written back into the trace.
/// </summary>
public class AnnotationCollection : IAnnotationLoader
{
	readonly RecordedEventAnnotationCollection _Original;
	readonly RecordedEventAnnotationCollection _Set;
	bool _Modified;

	public AnnotationCollection(RecordedEventAnnotationCollection annotationSet)
	{
		_Original = annotationSet;
		_Set = annotationSet?.Clone() ?? new RecordedEventAnnotationCollection();
	}

	public TraceComment GetComment(int eventNumber) => _Set.Comments.TryGetValue(eventNumber, out var comment) ? comment : null;

	public RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord GetMemoryRange(int recordId)
	{
		return recordId >= 0 && recordId < _Set.MemoryRanges.Count ? _Set.MemoryRanges[recordId] : default;
	}

	/// <summary>Sets the AI session's report on the session.</summary>
	public void SetReport(string text)
	{
		_Set.PrimaryReport = text;
		_Modified = true;
	}

	/// <summary>
	/// An AI-controlled stretch of the session ended at a recorded event (args.GetResult() is its
	/// number): the steps it took become that event's comment. A stop that was not recorded
	/// (number -1) gets none.
	/// </summary>
	public void OnEvent(DebugEventArgs args, DebugEventData data)
	{
		int eventNumber = args?.GetResult() ?? -1;
		if (eventNumber < 0 || data == null || data.Steps.Length == 0)
			return;
		_Set.Comments[eventNumber] = new TraceComment(data.Steps, null);
		_Modified = true;
	}

	/// <summary>Whether the annotations changed since they were loaded.</summary>
	public bool IsModified() => _Modified;

	/// <summary>
	/// Writes the set into the trace's list of sets: in place of the set it was loaded from when
	/// replaceOriginal is set and the list holds it, else added at the end.
	/// </summary>
	public void WriteTo(ref RecordedEventAnnotationCollection[] sets, bool replaceOriginal)
	{
		var list = new List<RecordedEventAnnotationCollection>(sets ?? new RecordedEventAnnotationCollection[0]);
		int index = replaceOriginal && _Original != null ? list.IndexOf(_Original) : -1;
		if (index >= 0)
			list[index] = _Set.Clone();
		else
			list.Add(_Set.Clone());
		sets = list.ToArray();
		_Modified = false;
	}

	/// <summary>The current set; without evenIfUnchanged, null when nothing changed since it was loaded.</summary>
	public RecordedEventAnnotationCollection GetUpdatedSet(bool evenIfUnchanged) => evenIfUnchanged || _Modified ? _Set.Clone() : null;
}
