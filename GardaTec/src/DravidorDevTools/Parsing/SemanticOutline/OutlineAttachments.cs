using System;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// A provider of outline augmentations (the AI edit session, the annotations toggle), registered
	/// with the AugmentationRegistry; the registry asks it, as an IAttachmentFactory, for an attachment
	/// to every open source document.
	/// </summary>
	public interface IAiSessionHost
	{
	}

	public interface IAttachmentFactory<TTarget, TAttachment>
	{
		/// <summary>The attachment to the target, or null to leave the target alone.</summary>
		TAttachment CreateAttachment(TTarget target);
	}

	/// <summary>
	/// One provider's presence in one document (disposed with it): it makes the annotations of the
	/// document's outline nodes.
	/// </summary>
	public interface IAttachment
	{
		/// <summary>The annotation of the node, or null for none.</summary>
		ICodeAnnotation CreateScopeItem(RootedSemanticOutlineNode node);

		/// <summary>The document's outline was rebuilt (or the attachment was just made): the annotations are new.</summary>
		void Invalidate();
	}

	/// <summary>
	/// What an attachment may do in its document: highlight ranges, add navigation bar buttons,
	/// refresh its annotations and reach the annotation of a node.
	/// </summary>
	public interface IAttachmentTarget
	{
		DocumentPath DocumentPath { get; }

		/// <summary>Highlights the range until the result is disposed; null if the range cannot be shown.</summary>
		IDisposable CreateHighlight(SourceRange range, AdvancedTextHighlightKind kind, HighlightMode mode);

		IDisposable CreateNavigationBar(INavigationBarAttachment attachment);

		/// <summary>Rebuilds this attachment's annotations of every node and repaints the editor.</summary>
		void Refresh();

		/// <summary>This attachment's annotation of the node (as found in the current outline), made if createIfNecessary.</summary>
		ICodeAnnotation ResolveOutlineLink(RootedSemanticOutlineNode node, bool createIfNecessary);

		RootedSemanticOutlineNode GetOutlineNode(VisitableNodeReference reference);
	}
}
