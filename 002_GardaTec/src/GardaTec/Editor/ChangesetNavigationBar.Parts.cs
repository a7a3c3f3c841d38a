namespace GardaTec.Editor
{
	// The fields of the changeset bar that its code-behind uses.
	public partial class ChangesetNavigationBar
	{
		readonly ErrorReporter3 _GuiService;

		public partial class ModelImpl
		{
			bool _AttachedMode;
			bool _IsLoaded;

			/// <summary>The review of the document's changes that the bar steps through and completes.</summary>
			public IChangeReviewModel ChangeSetModel { get; }
		}
	}
}
