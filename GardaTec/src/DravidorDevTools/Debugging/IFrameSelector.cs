namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// The debug engine's reference to a frame that expressions are evaluated in. It is handed back
	/// to the engine unchanged.
	/// </summary>
	public interface IFrameSelector
	{
	}

	/// <summary>
	/// Decides how far a watch expands: whether its children are loaded, and the rule for each
	/// child.
	/// </summary>
	public interface ExpansionRule
	{
		bool WantsChildren();
		/// <summary>Whether the watch's value is loaded with it (not only its children).</summary>
		bool WantsValue();
		ExpansionRule GetChildRule(string childName);
	}
}
