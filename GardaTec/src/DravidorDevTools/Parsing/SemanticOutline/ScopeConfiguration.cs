namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// Makes the editor of how much of a referenced scope is quoted to the AI model.
	/// </summary>
	public interface ConfiguratorFactoryBase
	{
		IReferenceScopeOptions CreateConfigurator(ReferencedNodeQuotingMode renderingMode, bool allowExtendedIncludeScopes);
	}

	/// <summary>
	/// The settings of quoting a node whole; stored as a nested group of the AI editing preferences.
	/// </summary>
	public class FullQuotingModeParameters
	{
	}
}
