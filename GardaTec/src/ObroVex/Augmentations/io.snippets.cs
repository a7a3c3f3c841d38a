/*
 * Declares the quick-edit template sheet and an abstract instructions type whose XmlInclude lets
 * XmlSerializer read and write its Simple subtype.
 */
using System.Xml.Serialization;
using Dravidor.Core;
using DravidorDevTools.Documents;
using Dravidor.Core.Tools;

namespace ObroVex.Augmentations
{
	public class AIQuickEditTemplateSheet : AISnippetSheet<AIQuickEditTemplateBody>
	{
	}
	
	[XmlInclude(typeof(AIQuickEditInstructions.Simple))]
	public abstract class AIQuickEditInstructions
	{
		protected AIQuickEditInstructions()
		{
		}

		public class Simple : AIQuickEditInstructions
		{
			public string Instructions;
		}
	}
}
