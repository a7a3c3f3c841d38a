using System;
using System.IO;
using DravidorDevTools.Documents;
using Xunit;

/// <summary>
/// Editing a file opened in the IDE's core: what is typed marks the document unsaved, and saving
/// the unsaved documents (as Save All, a build and Start Debugging do) writes it.
/// </summary>
public class EditingTests : IDisposable
{
	readonly IdeCore _Core = new IdeCore();
	readonly string _Folder = Directory.CreateTempSubdirectory("editing").FullName;

	public void Dispose()
	{
		_Core.Dispose();
		Directory.Delete(_Folder, true);
	}

	[Fact]
	public void TypingMarksTheDocumentUnsavedAndSavingWritesIt()
	{
		string file = Path.Combine(_Folder, "main.c");
		File.WriteAllText(file, "int main(void)\n{\n}\n");
		var ide = _Core.Start();
		var host = (TextDocumentView)ide.documents.OpenDocument(null, new DocumentPath(file, null), null, OpenOptions.Activate, null).Document;
		// As the IDE's document presenter shows the text in its editor.
		var editor = new EditorDocument5(host, host.Metadata, true, null, null);
		Assert.False(host.Document.IsUnsaved);

		editor.GetView().SetCaret(new DravidorDevTools.Editor.Coordinates.SourceCoordinates(2, 0));
		editor.TypeChar(';');

		Assert.True(host.Document.IsUnsaved);
		ide.WorkspaceCommands.SaveAllDocuments();
		Assert.Equal("int main(void)\n{\n;}\n", File.ReadAllText(file));
		Assert.False(host.Document.IsUnsaved);
	}

	/// <summary>
	/// While debugging, the lines of the file as built are followed through the edits: three lines
	/// typed at line 10, then the last of them and the two built lines after it deleted. The two
	/// deleted built lines have no line in the edited text, and the typed lines none in the build.
	/// </summary>
	[Fact]
	public void BuiltLinesDeletedAfterTypedLinesHaveNoLineInTheEditedText()
	{
		string file = Path.Combine(_Folder, "main.c");
		File.WriteAllText(file, "int main(void)\n{\n}\n");
		var locator = _Core.Start().debugger.DocumentLocator;
		// As the start of a debug session turns the tracking on.
		locator.SetEnabledFromState(DisplayMode.Normal);
		var document = locator.GetDocument(new DocumentPath(file), true, true);

		document.ShiftLines(10, 3);
		document.ShiftLines(12, -3);

		Assert.Equal((-1, -1, 12), (document.ToCurrentLine(10), document.ToCurrentLine(11), document.ToCurrentLine(12)));
		Assert.Equal((-1, -1, 12), (document.ToOriginalLine(10), document.ToOriginalLine(11), document.ToOriginalLine(12)));
	}

	/// <summary>
	/// A link underlined in an editor line is followed on a left click only: a right click (which
	/// opens the editor's context menu) or a middle click over it leaves it alone.
	/// </summary>
	[Avalonia.Headless.XUnit.AvaloniaFact]
	public void ALinkIsFollowedOnALeftClickOnly()
	{
		var links = new CountingLinks();
		var segments = new System.Collections.Generic.List<LinkHighlighter.LinkSegment2> { new LinkHighlighter.LinkSegment2(0, 50, 0, 20, new Link(), Avalonia.Media.Brushes.Blue) };
		var window = new Avalonia.Controls.Window { Width = 100, Height = 40, Content = new LinkHighlighter.LinkLayerElement(links, null, segments).Control };
		window.Show();
		Avalonia.Threading.Dispatcher.UIThread.RunJobs();

		foreach (var button in new[] { Avalonia.Input.MouseButton.Right, Avalonia.Input.MouseButton.Middle, Avalonia.Input.MouseButton.Left })
		{
			Avalonia.Headless.HeadlessWindowExtensions.MouseDown(window, new Avalonia.Point(10, 10), button);
			Avalonia.Headless.HeadlessWindowExtensions.MouseUp(window, new Avalonia.Point(10, 10), button);
		}

		Assert.Equal(1, links.Activated);
	}

	/// <summary>
	/// A build error on a line the quick check also reported; once the quick check no longer
	/// reports it, the build's message is shown again where the build logged it.
	/// </summary>
	[Avalonia.Headless.XUnit.AvaloniaFact]
	public void ABuildMessageTheQuickCheckNoLongerReportsFallsBackToItsLoggedStart()
	{
		var file = new DocumentPath(Path.Combine(_Folder, "main.c"));
		var tracker = _Core.Start().WorkspaceCommands.CommandRunner;
		var quickCheck = new QuickCheck(file, new SourceMessage(file, DravidorDevTools.Editor.Coordinates.SourceRange.MakeSingleLine(3, 4, 5), BuildMessageKind.Error, "'x' undeclared"));
		var log = new AdvancedBuildLog(null, new DravidorDevTools.Building.ObservableBuildStatus(DravidorDevTools.Building.SimpleBuildOperationType.Normal, false, false), DravidorDevTools.Parsing.BuildLog.BuildLogCategory.Build, "Build", false);
		log.CreatePendingMessage(null, null).Complete(new DravidorDevTools.Parsing.BuildLog.BuildMessageRecord { PrimaryLocation = new SourceLocation(file, null, 3, 4), Text = "'x' undeclared", Type = DravidorDevTools.Parsing.BuildLog.ParsedBuildMessageType.Error }, 0);
		tracker.Source = quickCheck;
		tracker.Log = log;

		quickCheck.Messages = Array.Empty<SourceMessage>();

		var message = (IEditorMessage)Assert.Single(tracker.AllMessages);
		Assert.Equal(DravidorDevTools.Editor.Coordinates.SourceRange.MakeEmpty(new DravidorDevTools.Editor.Coordinates.SourceCoordinates(3, 4)), message.Range);
	}

	/// <summary>A disposed tracker lets go of its build log: a message the log gets afterwards is not taken in.</summary>
	[Avalonia.Headless.XUnit.AvaloniaFact]
	public void ADisposedTrackerTakesNoMoreMessagesFromItsBuildLog()
	{
		var tracker = _Core.Start().WorkspaceCommands.CommandRunner;
		var log = new AdvancedBuildLog(null, new DravidorDevTools.Building.ObservableBuildStatus(DravidorDevTools.Building.SimpleBuildOperationType.Normal, false, false), DravidorDevTools.Parsing.BuildLog.BuildLogCategory.Build, "Build", false);
		tracker.Log = log;

		tracker.Dispose();
		log.CreatePendingMessage(null, null).Complete(new DravidorDevTools.Parsing.BuildLog.BuildMessageRecord { PrimaryLocation = new SourceLocation(new DocumentPath(Path.Combine(_Folder, "main.c")), null, 3, 4), Text = "'x' undeclared", Type = DravidorDevTools.Parsing.BuildLog.ParsedBuildMessageType.Error }, 0);

		Assert.Empty(tracker.AllMessages);
	}

	/// <summary>The messages of a document's quick check, as SourceDocument gives them to the tracker.</summary>
	class QuickCheck : MessageTracker.IMessageSource
	{
		SourceMessage[] _Messages;

		public QuickCheck(DocumentPath path, params SourceMessage[] messages)
		{
			DocumentPath = path;
			_Messages = messages;
		}

		public DocumentPath DocumentPath { get; }

		public SourceMessage[] Messages
		{
			get => _Messages;
			set
			{
				_Messages = value;
				SourceChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public void SetMessages(IEditorMessage[] messages)
		{
		}

		public event EventHandler SourceChanged;
	}

	class CountingLinks : LinkHighlighter
	{
		public int Activated;

		protected override void OnLinkActivated(ReferenceArgs reference) => Activated++;
	}

	class Link : ReferenceArgs
	{
		public LineSegment3 Start => null;
		public LineSegment3 End => null;
		public ChunkSource Tag => null;
	}
}
