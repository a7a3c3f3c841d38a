using System;
using System.IO;
using DravidorDevTools.Documents;
using ObroVex.Session;
using Xunit;

/// <summary>
/// A saved AI session (.ais, as the session history writes it) opens in the IDE by its extension.
/// The view is registered as EntryPoint registers it; its control (the WPF SavedAISessionViewer
/// in the IDE) is here the session read from the file, which is what the viewer is built from.
/// </summary>
public class SavedAISessionTests : IDisposable
{
	readonly IdeCore _Ide = new IdeCore();
	readonly string _Dir = Directory.CreateTempSubdirectory("sessions").FullName;

	public void Dispose()
	{
		_Ide.Dispose();
		Directory.Delete(_Dir, true);
	}

	MainWorkspace StartWithSessionViews()
	{
		var core = _Ide.Start();
		DocumentViewExtensions.RegisterDocumentView<SavedAISession>(core.Projects.Documents, ".ais", (session, path) => session);
		return core;
	}

	static DockableContent Open(MainWorkspace core, string file)
	{
		var view = core.documents.OpenDocument(null, new DocumentPath(file, null), null, OpenOptions.None, null);
		return (DockableContent)core.Projects.Documents.CreatePresenter(view);
	}

	static SavedAISession.LinearAIEditingStep Step(string prompt, string editedFile = null) => new SavedAISession.LinearAIEditingStep
	{
		OriginalRequest = new ScopedAIEditingRequest { OriginalUserPrompt = prompt },
		EditedFiles = editedFile == null ? null : new[] { new SavedAISession.EditedFile(new DocumentPath(editedFile, null), true) },
	};

	[Fact]
	public void ASavedSessionOpensByItsExtension()
	{
		var file = Path.Combine(_Dir, "14-05-00.ais");
		ConfigSerializer.Save(new SavedAISession { Steps = new[] { Step("Add a retry to the UART driver"), Step("Log the retries") } }, file, new Type[0]);

		var tab = Open(StartWithSessionViews(), file);

		Assert.Equal("14-05-00.ais", tab.TabText);
		var session = Assert.IsType<SavedAISession>(tab.Control);
		Assert.Equal(new[] { "Add a retry to the UART driver", "Log the retries" }, Array.ConvertAll(session.Steps, s => s.OriginalRequest.OriginalUserPrompt));
	}

	[Fact]
	public void OnlyItsExtensionOpensAsASessionAndADamagedSessionStillOpens()
	{
		var core = StartWithSessionViews();
		var text = Path.Combine(_Dir, "notes.txt");
		File.WriteAllText(text, "<SavedAISession/>");
		Assert.IsType<TextDocumentView>(core.documents.OpenDocument(null, new DocumentPath(text, null), null, OpenOptions.None, null).Document);

		var damaged = Path.Combine(_Dir, "damaged.ais");
		File.WriteAllText(damaged, "<SavedAISession><Steps>");
		var tab = Open(core, damaged);
		Assert.Equal("damaged.ais", tab.TabText);
		Assert.Null(tab.Control);
	}

	[Fact]
	public void PathsSavedRelativeToTheWorkspaceAreReadBackUnderItsFolder()
	{
		var workspace = Path.Combine(_Dir, "blinky", "blinky.sysproj");
		var source = Path.Combine(_Dir, "blinky", "src", "main.c");
		var session = new SavedAISession
		{
			Steps = new[] { Step("Blink faster", source) },
			Context = new SavedAISession.SavedAISessionContext { RelatedWorkspace = workspace },
		};
		var file = Path.Combine(_Dir, "history.ais");
		ConfigSerializer.Save(session.WithPathTransformation(new AiEditSession2.PathRebaser(Path.GetDirectoryName(workspace)).Rebase), file, new Type[0]);
		Assert.DoesNotContain(_Dir, File.ReadAllText(file).Replace(workspace, ""));

		Assert.Equal(source, SavedAISession.Load(file).Steps[0].EditedFiles[0].FullPath.FullPath);
	}
}
