using DravidorDevTools.Documents;
using Xunit;

/// <summary>
/// The terminal's parts that run without the WPF shell: the documents that commands are shown in
/// before they run (MainController.RunTerminalCommand), and a serial port's settings.
/// </summary>
public class TerminalTests : System.IDisposable
{
	readonly IdeCore _Core = new IdeCore();

	public void Dispose() => _Core.Dispose();

	[Fact]
	public void CommandDocumentsOpenFromTheirLoaderAndKeepWhatIsSaved()
	{
		var documents = _Core.Start().documents;
		// As RunTerminalCommand names the document.
		var path = new DocumentPath("Debugger Snippet", "internal:TerminalCommands", false);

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
	public void LinesSetBeforeAnyReadAreTheOnesTheDocumentGivesBack()
	{
		var documents = _Core.Start().documents;
		var path = new DocumentPath("Debugger Snippet", "internal:TerminalCommands", false);

		using (var view = documents.OpenDocument(null, path, null, OpenOptions.Activate | OpenOptions.Hidden, new LinesDocumentView.LinesViewFactory()))
		{
			var lines = (LinesDocumentView)view.Document;
			lines.Lines = new[] { "print counter" };
			Assert.Equal(new[] { "print counter" }, lines.Lines);
		}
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
