/*
 * Contract for tracepoint tree nodes, and the formats for displaying tracepoint timestamps, each
 * with a display label.
 */
namespace GardaTec.Debugging.Tracing.ToolWindows
{
	public interface ITracepointNodeBase
	{
		string Name { get; }
		string EditableName { get; set; }
		/// <summary>
		/// Nullable bool allows a third, indeterminate check state.
		/// </summary>
		bool? IsChecked { get; set; }
		TraceSeverity Level { get; set; }
		CodedTracepoint Tracepoint { get; }
		bool IsBold { get; }
		bool IsFlaggedForMoving { get; }
	}

	public enum TracepointTimestampFormat
	{
		[TimestampLabel("Host Time")]
		ProcessingTimestamps,
		[TimestampLabel("Raw Target Ticks")]
		TargetTimestamps,
		[TimestampLabel("Target Time")]
		TargetTime,
	}
}
