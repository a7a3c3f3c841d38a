/*
 * Holds references parsed from prompt tags and turns each into a PersistentScope for a
 * caller-supplied id. The XmlInclude attributes let XML serialization handle the nested
 * subclasses. Every scope built here records its origin as a PromptTag carrying the reference's
 * Tag. The base method returns a default scope, which TechniqueReference inherits.
 */
using System.Xml.Serialization;
using DravidorDevTools.Parsing;
using DravidorDevTools.Parsing.SemanticOutline;

namespace ObroVex.Session
{
	[XmlInclude(typeof(PromptBasedReference.TechniqueReference))]
	[XmlInclude(typeof(PromptBasedReference.FileReference))]
	[XmlInclude(typeof(PromptBasedReference.SymbolReference))]
	public abstract class PromptBasedReference
	{
		public string Tag;

		public virtual PersistentScope ToPersistentScope(int id)
		{
			return default(PersistentScope);
		}

		public class TechniqueReference : PromptBasedReference
		{
		}

		public class FileReference : PromptBasedReference
		{
			public DravidorDevTools.Documents.DocumentPath FullPath;

			/// <summary>
			/// Quotes the whole file, since no node reference is given.
			/// </summary>
			public override PersistentScope ToPersistentScope(int id)
			{
				return new PersistentScope(this.FullPath, id, default(VisitableNodeReference), new ReferencedNodeQuotingMode.Full())
				{
					Origin = new PersistentScopeOrigin.PromptTag
					{
						Tag = Tag
					}
				};
			}
		}

		public class SymbolReference : PromptBasedReference
		{
			public int Icon;
			public string LanguageID;
			public string Token;
			public CanonicalSymbolID CanonicalID;
			public FileReference File;
			public VisitableNodeReference PersistentReference;

			public override PersistentScope ToPersistentScope(int id)
			{
				// With no File, the default path is used.
				return new PersistentScope(this.File?.FullPath ?? default(DravidorDevTools.Documents.DocumentPath), id, this.PersistentReference, new ReferencedNodeQuotingMode.Full())
				{
					Origin = new PersistentScopeOrigin.PromptTag
					{
						Tag = Tag
					}
				};
			}
		}
	}
}
