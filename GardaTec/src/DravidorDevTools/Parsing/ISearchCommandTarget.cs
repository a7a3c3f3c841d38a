using Dravidor.ObjectSystem;

namespace DravidorDevTools.Parsing
{
	/// <summary>
	/// The search commands of a window that can search its text (a document, the output and
	/// diagnostics logs, a terminal). The bool is true when the command runs with Shift held.
	/// </summary>
	[CommandGroup("Edit.Find", MenuPath = "_Edit/Find")]
	public interface ISearchCommandTarget : ISystematicCommandTarget
	{
		[VisibleCommand("_Find...", ConsumesShift = true)]
		void Find(CommandContext2 context, bool forward);

		[VisibleCommand("Find _Next", ConsumesShift = true)]
		void GoToNextMatch(CommandContext2 context, bool forward);
	}
}
