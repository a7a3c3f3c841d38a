/*
 * Supplies texts for a title, two description lines, a checkbox and a button; Apply receives the
 * checkbox state. The enum lists tracepoint list views.
 */
namespace GardaTec.Debugging.Tracing
{
	public interface ITracingSessionFix
	{
		string Title { get; }
		string DescriptionLine1 { get; }
		string DescriptionLine2 { get; }
		string CheckboxText { get; }
		string ButtonText { get; }
		void Apply(bool isCheckboxChecked);
	}

	public enum TracepointListView
	{
		Tracepoints,
		AllEvents,
		SelectedEvents,
	}
}
