/*
 * Declares how documents are opened as views, how an already-open document is found without
 * opening it, and how file change monitors are created.
 */
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;

namespace Dravidor.IDE.Interfaces.DocumentSystem
{
	public interface IDocumentManager : ISystematicCommandTarget, IDocumentHost2
	{
		IDocumentView OpenDocument(CommandContext2 context, DocumentPath path, IDocumentProvider provider = null, OpenOptions options = OpenOptions.None, IViewFactory viewFactory = null);
		IProjectDocument PeekDocumentIfOpen(DocumentPath path);
		ISnapshotQueue CreateFileChangeMonitor();
	}
}
