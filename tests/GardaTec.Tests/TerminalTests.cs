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

	[Fact]
	public void APortsSettingsEditedInTheTerminalBarAreCommittedAndSaved()
	{
		var file = System.IO.Path.GetTempFileName();
		try
		{
			var port = new EndpointRegistry(file).GetAccessorForSerialPort("ttyUSB0");
			port.UncommittedBaudRate = "57600";
			Assert.Equal(115200, port.BaudRate);
			port.CommitBaudRate();
			port.UncommittedBaudRate = "fast";
			port.CommitBaudRate();
			Assert.Equal("57600", port.UncommittedBaudRate);

			port.IsEditing = true;
			port.MutableSettings.DataBits = 7;
			port.IsEditing = false;

			var saved = new EndpointRegistry(file).GetAccessorForSerialPort("ttyUSB0");
			Assert.Equal(57600, saved.BaudRate);
			Assert.Equal(7, saved.DataBits);
		}
		finally
		{
			System.IO.File.Delete(file);
		}
	}
}
