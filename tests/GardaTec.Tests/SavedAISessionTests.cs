using System;
using System.IO;
using DravidorDevTools.Documents;
using ObroVex.Session;
using Xunit;

/// <summary>
/// A saved AI session (.ais) as the AI edit session writes it (AiEditSession2, paths relative to
/// the workspace's folder) and reads it back.
/// </summary>
public class SavedAISessionTests : IDisposable
{
	readonly string _Dir = Directory.CreateTempSubdirectory("sessions").FullName;

	public void Dispose() => Directory.Delete(_Dir, true);

	static SavedAISession.LinearAIEditingStep Step(string prompt, string editedFile = null) => new SavedAISession.LinearAIEditingStep
	{
		OriginalRequest = new ScopedAIEditingRequest { OriginalUserPrompt = prompt },
		EditedFiles = editedFile == null ? null : new[] { new SavedAISession.EditedFile(new DocumentPath(editedFile, null), true) },
	};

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
