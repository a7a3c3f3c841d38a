using System.Xml.Serialization;

namespace ObroVex.Augmentations
{
	public class AIGuidelineSheet : AISnippetSheet<AIGuidelineBody>
	{
		/// <summary>
		/// Mainly needed to resolve cases when the same named entry exists in multiple sheets, and for code tools.
		/// </summary>
		public class AIGuidelineReference : AISnippetSheet<AIGuidelineBody>.ReferenceBase
		{
			public AIGuidelineReference(LeafItem guideline)
				: base(guideline)
			{
			}
			/// <summary>
			/// Parameterless constructor for XmlSerializer.
			/// </summary>
			public AIGuidelineReference()
			{

			}
		}
	}
}
