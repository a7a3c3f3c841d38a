/*
 * Plain data structs holding the bodies of AI guidelines, techniques and quick-edit templates.
 * Every field is nullable, so a default struct has all fields null.
 */
using Dravidor.Core.Settings;
using Dravidor.Core.Trees;
using Dravidor.Core.Trees.Presentable;
using Dravidor.DockingFramework.Internal;
using Dravidor.DockingFramework;

namespace ObroVex.Augmentations
{
	public struct AIGuidelineBody
	{
		public string? PrimaryText;
		public string? Details;
	}

	public struct AITechniqueBody
	{
		public string? TagName;
		public string? Text;
	}

	public struct AIQuickEditTemplateBody
	{
		public string? TypeFilter;
		public AIQuickEditInstructions? Instructions;
	}
}
