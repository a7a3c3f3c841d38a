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
		Assert.False(((DocumentInfo2)host.Document).IsUnsaved);

		editor.GetView().SetCaret(new DravidorDevTools.Editor.Coordinates.SourceCoordinates(2, 0));
		editor.TypeChar(';');

		Assert.True(((DocumentInfo2)host.Document).IsUnsaved);
		ide.WorkspaceCommands.SaveAllDocuments();
		Assert.Equal("int main(void)\n{\n;}\n", File.ReadAllText(file));
		Assert.False(((DocumentInfo2)host.Document).IsUnsaved);
	}
}
