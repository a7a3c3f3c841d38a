/*
 * Icons for regex tree nodes, registered under the AI Regex Tree category.
 */
using Dravidor.Core.Settings;

namespace ObroVex.GUI.RegexEditor
{
	[IconEnum("AI\\Regex Tree")]
	public enum RegexTreeIcons
	{
		None,
		Folder,
		Regex,
		FixedSet,
	}
}
