/*
 * Chooses the prompt: '$ ' when the host does not have the directory open, otherwise '>'.
 */
using DravidorDevTools.Documents;

public static class PromptExtensions
{
	public static string GetPrompt(this IEditorHost host, DocumentPath directory)
	{
		if (!host.IsOpen(directory))
			return "$ ";
		return ">";
	}
}
