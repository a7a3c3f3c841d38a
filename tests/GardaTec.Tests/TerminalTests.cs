using System.IO;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.RegularExpressions;
using GardaTec.Terminal;
using Xunit;

/// <summary>
/// The terminal's parts that run without the WPF shell: the documents that commands are shown in
/// before they run (MainController.RunTerminalCommand), a serial port's settings, the pipe that
/// other programs send the IDE commands through (CommandServer), and the terminal window running
/// a command and summing up the messages in its output.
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

	/// <summary>
	/// gcc run in the terminal window, its output ending inside a multi-line message of the Build
	/// Message Regexes (from "In function" to "compilation terminated", which a plain error never
	/// prints), so the message is still open when the output is scanned: the exit note still gets
	/// the summary of the errors found before it.
	/// </summary>
	[Avalonia.Headless.XUnit.AvaloniaFact]
	public void ACommandWhoseOutputEndsInsideAMultiLineMessageIsSummedUp()
	{
		var ide = _Core.Start();
		static RegularExpressionSheet.Rule Rule(string schema, string regex, params string[] fields) => new RegularExpressionSheet.Rule
		{
			SchemaID = schema,
			RegularExpression = regex,
			Mappings = fields.Select((f, i) => new RegularExpressionSheet.FieldMapping { Field = f, GroupIndex = i + 1 }).ToArray(),
		};
		// As the Build Message Regexes page saves the global sheet.
		ide.WorkspaceCommands.RegexFilterFactory.SaveSheet(new RegularExpressionSheet { Items = new RegularExpressionSheet.Item[]
		{
			Rule("BuildMessage", @"^(.*):(\d+):(\d+): (error|warning): (.*)$", "FilePath", "StartingLine", "StartingColumn", "MessageType", "MessageText"),
			new RegularExpressionSheet.FixedRuleSet { FixedLayout = "MultiLineMessage", Rules = new[]
			{
				Rule("MultiLineMessage.Start", ": In function "),
				Rule("MultiLineMessage.LocationLine", @"^(.*):(\d+):(\d+):", "FilePath", "StartingLine", "StartingColumn"),
				Rule("MultiLineMessage.PrimaryMessage", @": (?:error|warning): (.*)$", "MessageText"),
				Rule("MultiLineMessage.End", "^compilation terminated"),
			} },
		} });
		var folder = Directory.CreateTempSubdirectory("terminal").FullName;
		try
		{
			File.WriteAllText(Path.Combine(folder, "main.c"), "int size = unknown;\n\nint main(void)\n{\n\treturn missing;\n}\n");
			var terminal = new SmartTerminalToolWindow.ModelImpl(new Terminal(ide), ErrorReporter.CreateChild(ide.SystematicNode, null), ide.Reporter);
			var window = new Avalonia.Controls.Window { Width = 800, Height = 400, Content = terminal.Control };
			ide.Reporter.SetActiveWindow(window);
			window.Show();

			terminal.StartCommand(new Executable("gcc -c main.c", new DocumentPath(folder), null));
			var output = (EditorDocument5)((SmartTerminalToolWindow)terminal.Control).txtTerminal.Document;
			var note = DebuggedFolder.WaitFor(() => output.GetTextBuffer().GetText().Split('\n').FirstOrDefault(l => l.Contains(" and produced ")));
			Assert.EndsWith("with code 1 and produced 1 error", note);
		}
		finally
		{
			Directory.Delete(folder, true);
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

	/// <summary>
	/// The terminal's connection to the IDE as TerminalIntegration makes it (it takes the WPF
	/// main window's controller) with no project open: commands run in a shell (through pipes: its
	/// pseudo-terminal helper is the IDE's own executable), their output is scanned with the
	/// global Build Message Regexes.
	/// </summary>
	class Terminal : IEditorHost
	{
		readonly MainWorkspace _Ide;
		public Terminal(MainWorkspace ide) => _Ide = ide;

		public IStreamPair CreateEditor(CommandTarget2 target)
		{
			var process = PtyFactory.Create(new PtyStartInfo { Executable = "sh", Arguments = new[] { "-c", target.Command.CommandLine }, WorkingDirectory = target.Command.WorkingDirectory.FullPath });
			process.Start();
			return new Command(process, new CommandLine2(target.Command, target.Command.CommandLine));
		}

		public IServices GetEditorSession(Executable executable, ILogService log)
		{
			var session = new IServices(log, null);
			_Ide.WorkspaceCommands.CollectRegexSheets(session);
			return session;
		}

		public ISmartTerminalHost[] ContentTypes => null;
		public PreferenceStore<GlobalSmartTerminalPreferences> TerminalPreferences => ((PreferenceProvider)_Ide.PreferencesFile).GetPreferences<GlobalSmartTerminalPreferences>();
		public event TypedEventHandler<IEditorHost, TerminalNotification> SelectionChanged { add { } remove { } }
		public void NavigateTo(DocumentPath path, DravidorDevTools.Editor.Coordinates.SourceCoordinates? position = null) { }
		public void RenameFile(string oldPath, string newPath) { }
		public IDocumentStatus GetDocumentState(DocumentPath path) => new DefaultDocumentStatus();
		public DocumentPath ActiveDocument => default;
		public void VisitDocuments(CommandSet filter, System.Action<LineRange> visitor) { }
		public void SetDiagnostics(IProjectContext context, System.Collections.Generic.List<EditAction> actions) { }
		public bool IsOpen(DocumentPath path) => false;
		public DocumentPath GetCanonicalPath(DocumentPath path) => path;
		public DocumentPath ResolveRelativePath(DocumentPath basePath, string relativePath, AppHost reporter) => default;
	}

	/// <summary>The command's process, as TerminalIntegration's session hands it to the terminal.</summary>
	sealed class Command : IStreamPair
	{
		readonly PtyProcess _Process;
		public Command(PtyProcess process, CommandLine2 data) => (_Process, Data) = (process, data);
		public CommandLine2 Data { get; }
		public Stream Input => _Process.InputStream;
		public Stream Output => _Process.OutputStream;
		public void Initialize(TerminalDimensions dimensions) => _Process.Resize(dimensions.Columns, dimensions.Rows);
		public int? ReadLength(int timeout) => _Process.WaitForExit(timeout) ? _Process.ExitCode : null;
		public void Dispose() => _Process.Dispose();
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
