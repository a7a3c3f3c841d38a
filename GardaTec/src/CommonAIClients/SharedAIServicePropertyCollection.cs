using ObroVex.Interfaces;

namespace CommonAIClients
{
	/// <summary>
	/// Collection of properties, shared amongst profiles for different AI service providers.
	/// </summary>
	public class SharedAIServicePropertyCollection
	{
		/// <summary>
		/// Model configuration entries, applicable to all supporting models regardless of their AI provider.
		/// </summary>
		public ModelConfigurationEntry[] ModelConfigurationEntries;
	}
}
