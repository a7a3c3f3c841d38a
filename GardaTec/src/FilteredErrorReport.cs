using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>
/// A named set of errors offered to the AI for fixing, such as the errors of the last build.
/// </summary>
public class FilteredErrorReport : ActionableErrorSet
{
	readonly string _Description;
	readonly ActionableReference[] _References;

	public FilteredErrorReport(string description, ActionableReference[] references)
	{
		_Description = description;
		_References = references ?? new ActionableReference[0];
	}

	public bool HasErrors() => _References.Length > 0;

	public ActionableReference[] GetReferences() => _References;

	public string GetDescription() => _Description;

	/// <summary>The description: a set is chosen again by its name ("Last build").</summary>
	public string GetStableDisplayPath() => _Description;
}
