using DravidorDevTools.Documents;
using Xunit;

/// <summary>
/// The terminal's parts that run without the WPF shell: the documents that commands are shown in
/// before they run (MainController.RunTerminalCommand), a serial port's settings, and the pipe
/// that other programs send the IDE commands through (CommandServer).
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

	/// <summary>
	/// Another program asks the IDE's command pipe for something the main thread answers, and the
	/// IDE closes (disposing the server) before the main thread gets to it: the waiting command is
	/// dropped instead of failing on the closed pipe.
	/// </summary>
	[Avalonia.Headless.XUnit.AvaloniaFact]
	public void ACommandStillWaitingWhenTheServerIsDisposedIsDropped()
	{
		var name = "CodeVROOM-tests-" + System.Guid.NewGuid().ToString("N");
		var server = new CommandServer(new Host(_Core.Start()), name);
		server.RegisterCommand("ping", _ => "pong", true);
		using (var client = Connect(name))
		using (var other = Connect(name))
		{
			// ping is answered on the pipe's own thread; getpid, on the main thread, has been posted
			// once the ping after it is answered. The second client's answer shows that the server
			// has gone on to wait for the next client.
			Assert.Equal("+pong", Ask(other, "ping\n"));
			Assert.Equal("+pong", Ask(client, "getpid\nping\n"));

			server.Dispose();
			Assert.Null(Record.Exception(() => Avalonia.Threading.Dispatcher.UIThread.RunJobs()));
		}
	}

	static System.IO.Stream Connect(string name)
	{
		var pipe = new System.IO.Pipes.NamedPipeClientStream(".", name + "_" + System.Environment.ProcessId, System.IO.Pipes.PipeDirection.InOut);
		pipe.Connect(5000);
		return pipe;
	}

	static string Ask(System.IO.Stream pipe, string lines)
	{
		new System.IO.StreamWriter(pipe) { AutoFlush = true }.Write(lines);
		return new System.IO.StreamReader(pipe).ReadLine();
	}

	class Host : IHostService
	{
		public Host(MainWorkspace status) => Status = status;
		public MainWorkspace Status { get; }
		public System.Version HostVersion => new System.Version(1, 0);
		public void Start() { }
		public IDockableDocumentView OpenDocument2(DocumentPath path, IDocumentContainer container, OpenOptions options = OpenOptions.None) => null;
		public void Stop2() { }
	}
}
