using DravidorDevTools.Debugging.Tracing.Annotations;

/// <summary>
/// The annotations of a recorded session: the comments attached to its events and the memory
/// ranges evaluated for them.
/// </summary>
public interface IAnnotationLoader
{
	/// <summary>The comment of the event with the given number, or null.</summary>
	TraceComment GetComment(int eventNumber);
	RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord GetMemoryRange(int recordId);

	bool HasComment(int eventNumber) => GetComment(eventNumber) != null;
	object TryGetAnnotationForEvent(int eventNumber) => GetComment(eventNumber);
}

namespace GardaTec.Debugging
{
	/// <summary>
	/// A named value that a register analyzer found in the state of the target (a fault status, a
	/// mode).
	/// </summary>
	public interface ExecutionDetail
	{
		string GetName();
		string GetValueString();
	}
}

namespace DravidorDevTools.Tools.CallableTools
{
	/// <summary>
	/// A tool call whose progress is reported to the AI assistant's views.
	/// </summary>
	public interface IToolCallStatus
	{
	}
}
