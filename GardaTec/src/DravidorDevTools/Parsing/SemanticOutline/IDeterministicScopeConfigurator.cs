namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// Scope options of an AI edit that include the code the edited code references, up to a depth
	/// of references.
	/// </summary>
	public interface IDeterministicScopeConfigurator
	{
		int DeterministicScopeDepth { get; set; }
	}
}
