using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;
using Xunit;

public class TerminalTests
{
	[Fact]
	public void CommandDocumentsOpenFromTheirLoaderAndKeepWhatIsSaved()
	{
		var host = new CommandHost(new DiagnosticsLogger());
		var root = new ObjectNode(host, null, null, null);
		var projects = new FileSystemDocumentProvider(ErrorReporter.CreateChild(root, "Factories"));
		projects.Loaders.RegisterLoader(TerminalCommandDocuments.LoaderID, new TerminalCommandDocuments());
		var documents = new DocumentManager(ErrorReporter.CreateChild(root, "DocumentManager"), projects.Documents, projects.Loaders, null);
		var path = new DocumentPath("Debugger Snippet", TerminalCommandDocuments.LoaderID, false);

		using (var view = documents.OpenDocument(null, path, null, OpenOptions.Activate | OpenOptions.Hidden, new LinesDocumentView.LinesViewFactory()))
		{
			var lines = (LinesDocumentView)view.Document;
			Assert.Empty(lines.Lines);
			lines.Lines = new[] { "print counter", "info frame" };
			documents.PeekDocumentIfOpen(path).Save();
		}

		Assert.Null(documents.PeekDocumentIfOpen(path));
		using (var view = documents.OpenDocument(null, path, null, OpenOptions.ReadOnly, new LinesDocumentView.LinesViewFactory()))
			Assert.Equal(new[] { "print counter", "info frame" }, ((LinesDocumentView)view.Document).Lines);
	}
}
