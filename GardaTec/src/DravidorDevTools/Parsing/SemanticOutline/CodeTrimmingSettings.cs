namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// How much of a referenced file the AI context may quote: a snippet longer than the limit (in
	/// characters) is trimmed.
	/// </summary>
	public class CodeTrimmingSettings
	{
		public int SnippetSizeLimit { get; set; }
	}
}
