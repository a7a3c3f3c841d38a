using System.Xml.Serialization;

namespace ObroVex.Augmentations
{
	public class AITechniqueSheet : AISnippetSheet<AITechniqueBody>
	{
		/// <summary>
		/// Mainly needed to resolve cases when the same named entry exists in multiple sheets, and for code tools.
		/// </summary>
		public class AITechniqueReference : AISnippetSheet<AITechniqueBody>.ReferenceBase
		{
			public AITechniqueReference(LeafItem technique)
				: base(technique)
			{
			}
			public AITechniqueReference()
			{

			}
			/// <summary>
			/// Formats the name as "\"Name\" technique". A null Name gives "\"\" technique".
			/// </summary>
			public string FormatReference()
			{
				return "\"" + Name + "\" technique";
			}
		}
	}
}
