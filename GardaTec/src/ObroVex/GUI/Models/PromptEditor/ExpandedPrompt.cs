/*
 * An expanded prompt alternative, and the kinds of tags a prompt can hold.
 */
#nullable enable

namespace ObroVex.GUI.Models.PromptEditor
{
	public interface IExpandedPromptAlternative
	{
		string Prompt { get; }
	}

	public enum PromptTagType
	{
		None,
		Technique,
		File,
		Symbol,
	}
}
