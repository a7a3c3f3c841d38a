using System;
using System.IO;
using Dravidor.IDE.Interfaces.GUI;
using DravidorDevTools.Documents;

/// <summary>
/// The folder project as New Project and Import a Project offer it. A new project is a new folder
/// with the chosen name in the chosen location; an import takes the chosen folder as it is. The
/// folder gets the folder project's settings file (named after the folder, ".sysproj"; an
/// existing one is kept), and the host opens that file as a project, which the workspace opens
/// as its folder.
/// </summary>
[ProjectTypeId("builtin:folder")]
public class FolderProjectWizard : IDocumentLookup
{
	public FolderProjectWizard(EmptyContext context)
	{
	}

	public string Title => "Folder Project";

	public Enum Kind => FileTreeIcons.FolderClosed;

	/// <summary>The name that new project folders are numbered from (Project1, Project2...).</summary>
	public string Subtitle => "Project";

	/// <summary>
	/// Any existing folder can be imported, under its own name, at the lowest priority. Nothing is
	/// written under the project name, so there is no file to confirm overwriting.
	/// </summary>
	public MenuEntry GetDocumentDetails(DocumentPath path) => Directory.Exists(path.FullPath) ? new MenuEntry(path.FileName, null, 0) : null;

	public void Apply(IDocumentHost3 host, DocumentOpenRequest request)
	{
		// Only an import sets the request's details.
		string folder = request.Details != null ? request.path.FullPath : Path.Combine(request.path.FullPath, request.title);
		Directory.CreateDirectory(folder);
		string projectFile = Path.Combine(folder, NameSanitizer.GetNoncollidingPathWithSameExtension(folder) + ".sysproj");
		if (!File.Exists(projectFile))
			ConfigSerializer.Save(new ProjectModels.FolderBasedProject(), projectFile, null);
		host.Rename(new DocumentPath(projectFile));
	}
}
