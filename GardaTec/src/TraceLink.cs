/// <summary>
/// A link in a trace comment to something of the recorded session: the span of the comment's
/// text that it covers, and where it leads (an event, a range of memory, a type).
/// </summary>
public class TraceLink : ReferenceArgs
{
	readonly Target _Target;

	public TraceLink(LineSegment3 start, LineSegment3 end, ChunkSource tag, Target target)
	{
		Start = start;
		End = end;
		Tag = tag;
		_Target = target;
	}

	public LineSegment3 Start { get; }
	public LineSegment3 End { get; }
	public ChunkSource Tag { get; }

	public Target GetTarget() => _Target;

	public abstract class Target
	{
		/// <summary>A recorded event, by its number (the first event is number 1).</summary>
		public class EventTarget : Target
		{
			public EventTarget(int eventNumber)
			{
				EventNumber = eventNumber;
			}

			public int EventNumber { get; }
		}

		/// <summary>The memory between two places of evaluated memory ranges, end element included.</summary>
		public class MemoryRangeTarget : Target
		{
			public MemoryRangeTarget(RecordPosition start, RecordPosition end)
			{
				Start = start;
				End = end;
			}

			public RecordPosition Start { get; }
			public RecordPosition End { get; }
		}

		/// <summary>A type, by its name, shown at the frame that uses it.</summary>
		public class TypeTarget : Target
		{
			public TypeTarget(string typeName)
			{
				TypeName = typeName;
			}

			public string TypeName { get; }
		}
	}

	/// <summary>
	/// An element of an evaluated memory range: the range's record and the element's index in it.
	/// </summary>
	public readonly struct RecordPosition
	{
		readonly int _RecordId;
		readonly long _Offset;

		public RecordPosition(int recordId, long offset)
		{
			_RecordId = recordId;
			_Offset = offset;
		}

		public int GetRecordId() => _RecordId;
		public long GetOffset() => _Offset;
	}
}
