namespace DravidorDevTools.Abstractions
{
	/// <summary>
	/// The tutorial that a workspace opens with: the provider that shows it and the file that
	/// holds its details. Stored in the workspace snapshot.
	/// </summary>
	public class TutorialSummary
	{
		public string ProviderID;
		public string DetailsFile;
	}
}
