using System;
using Dravidor.IDE.Interfaces.DataStructures;
using DravidorDevTools.Documents;

/// <summary>
/// A project of the workspace that could not be loaded (its type is unknown, or loading it
/// failed). It stays in the workspace under the type and path of its reference, so saving the
/// workspace keeps the reference, and its tree node shows the path with the error. It holds no
/// documents and claims none.
/// </summary>
public class UnresolvedReferenceItem : IDocumentContainer, ITreeNode
{
	readonly ProjectBuildContext _Context;
	readonly Exception _Error;

	public UnresolvedReferenceItem(ProjectBuildContext context, Exception error)
	{
		_Context = context;
		_Error = error;
	}

	/// <summary>Makes the placeholder under the type of the reference that failed to load.</summary>
	public class UnresolvedReferenceFactory : IFactory<ProjectBuildContext, IDocumentContainer>
	{
		readonly WorkspaceSnapshot.ProjectReference.ResolvedReference _Reference;
		readonly Exception _Error;

		public UnresolvedReferenceFactory(WorkspaceSnapshot.ProjectReference.ResolvedReference reference, Exception error)
		{
			_Reference = reference;
			_Error = error;
		}

		public ComponentMetadata GetMetadata() => new ComponentMetadata { ID = _Reference.Type, UserFriendlyName = "Unresolved project reference" };

		public IDocumentContainer Create(ProjectBuildContext model) => new UnresolvedReferenceItem(model, _Error);
	}

	public ITreeNode Output => this;
	public IEditorCommands Navigation => _Context.Sources;
	public IProjectOwner Preferences => null;
	public IEditorHost2 Toolbar => null;
	public DocumentPath Location => _Context.Location;

	public int GetDocumentIndex(DocumentPath path) => -1;
	public StringList GetDocumentStatus(DocumentPath path) => default;

	/// <summary>A project that did not load shows no documents, so the sources it is given have nothing to list.</summary>
	public void RegisterSource(ItemSourceBase source)
	{
	}

	public void Dispose()
	{
	}

	public string Label => Location.FileName + " (failed to load: " + _Error?.Message + ")";
	public SearchFlags Flags => SearchFlags.None;
	public DocumentPath Path => Location;
	public ObjectPair Kind => default(ObjectPair);
	public IFocusAware Owner => null;
	public ITreeNode[] GetChildren(IProjectTree tree) => Array.Empty<ITreeNode>();
}
