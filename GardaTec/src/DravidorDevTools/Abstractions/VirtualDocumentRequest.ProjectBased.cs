using DravidorDevTools.Documents;

namespace DravidorDevTools.Abstractions
{
	public abstract partial class VirtualDocumentRequest
	{
		/// <summary>
		/// A document that belongs to a project (its property pages): the project file that
		/// identifies the project and the kind of page. The open project whose location is
		/// Project creates it.
		/// </summary>
		public sealed class ProjectBased : VirtualDocumentRequest
		{
			/// <summary>The properties of the project itself or of one of its items.</summary>
			public const string ProjectOrItemProperties = "properties";

			public readonly DocumentPath Project;
			public readonly string Kind;

			public ProjectBased(DocumentPath project, string kind)
			{
				Project = project;
				Kind = kind;
			}

			public override string ToCanonicalString() => "project:" + Project + "/" + Kind;
		}
	}
}
