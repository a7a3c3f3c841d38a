namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// The model of the page shown when the debugger stops in a file it cannot find: the commands
	/// of the page (locate the file by hand, configure path mappings, show the disassembly) and
	/// the suggested matches the user can look at.
	/// </summary>
	public interface UnmappedSourceModel
	{
		void RunCommand(UnmappedSourceCommand command);

		/// <summary>Opens the suggested file at the place the debugger stopped.</summary>
		void ViewSuggestionInSourceCodeActivityLog(SourceMatch match);
	}
}
