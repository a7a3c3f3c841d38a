using DravidorDevTools.Parsing.SemanticOutline;

namespace DravidorDevTools.Documents
{
	/// <summary>A set of errors from one source (a build, a parser, a console) that can be attached to an AI request.</summary>
	public interface ActionableErrorSet
	{
		bool HasErrors();
		ActionableReference[] GetReferences();
		string GetDescription();
		/// <summary>A path that names the set the same way across sessions, to choose it again.</summary>
		string GetStableDisplayPath();
	}
}
