using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using DravidorDevTools.Abstractions;

/// <summary>
/// The state of a project's model that a value provider computes from (the files, settings and
/// build outputs at one moment). A source is reset with a new snapshot when the model changed.
/// </summary>
public class ModelSnapshot
{
	public ModelSnapshot(int revision, object state)
	{
		Revision = revision;
		State = state;
	}

	/// <summary>Increases with each change of the model.</summary>
	public int Revision { get; }

	/// <summary>What the provider reads (its own type); null when the model is not loaded yet.</summary>
	public object State { get; }
}

/// <summary>
/// Computes a full value of type T1 from a snapshot of the project model (on the background
/// task of the model hub); T2 is the type of the incremental changes pushed after it.
/// </summary>
public interface IValueProvider<T1, T2>
{
	T1 ComputeValue(ModelSnapshot snapshot);
}

/// <summary>Receives a source's full values (OnValue) and the changes pushed after each (OnChange), on the UI thread.</summary>
public interface IValueObserver<T1, T2>
{
	void OnValue(T1 value);
	void OnChange(T2 change);
}

/// <summary>A source its observers subscribe to; disposing the subscription ends it.</summary>
public interface IPullSource<T1, T2>
{
	IDisposable Observe(IValueObserver<T1, T2> observer);
}

/// <summary>
/// A source its owner feeds: ResetValue makes the provider compute a new full value from the
/// snapshot, PushValue hands a change to the observers (after the pending full value).
/// </summary>
public interface IPushSource<T1, T2> : IPullSource<T1, T2>
{
	void PushValue(T2 value);
	void ResetValue(ModelSnapshot snapshot);
}

/// <summary>What a project's build gets to publish model values (its configurations, targets...).</summary>
public interface BuildOptions
{
	IPushSource<T1, T2> CreateSource<T1, T2>(IValueProvider<T1, T2> provider);
}

/// <summary>What a project's language backend gets to find the model values the build published.</summary>
public interface IModelSourceLookup
{
	IPullSource<T1, T2> FindSource<T1, T2>();
}

/// <summary>
/// A per-project part of a service (the language service's backend for the project), kept by
/// the project's context in the slot of the service and disposed with the project.
/// </summary>
public interface IProjectItem : IDisposable
{
}

/// <summary>The settings object a project keeps of its own (null when the project has none).</summary>
public interface IProjectOwner
{
}

/// <summary>A project with the score it gave a document (how well it claims the document).</summary>
public class ProjectScore<TProject, TScore>
{
	public ProjectScore(TProject project, TScore score)
	{
		Project = project;
		Score = score;
	}

	public TProject Project { get; }
	public TScore Score { get; }
}

/// <summary>What a new workspace is made from: the folder it is created in and the tutorial it belongs to, if any.</summary>
public class WorkspaceImportSnapshot
{
	public string WorkspaceDir;
	public TutorialSummary Tutorial;
}

/// <summary>
/// The workspace's commands: where the workspace is, the workspace events raised on it, and
/// the workspace-level preference stores.
/// </summary>
public interface IWorkspaceCommandSource
{
	PromptLookupOptions Location { get; }
	event TypedEventHandler<IWorkspaceCommandSource, WorkspaceEvent> CommandRaised;
	void Dispatch(WorkspaceEvent e);
}

/// <summary>Gives the workspace-level preference store of a type.</summary>
public interface IPreferenceProvider
{
	IPageCollectionSource<T1> GetCommandHandler<T1>() where T1 : class, new();
}

/// <summary>
/// A build description found in a folder that is opened as a workspace: the project model that
/// can be reconstructed from it (its model ID, matched against the ByReconstructedModel probing
/// rules of the project engines) and the file it was found in.
/// </summary>
public class OutputTarget
{
	public OutputTarget(string modelId, string descriptionFile)
	{
		ModelId = modelId;
		DescriptionFile = descriptionFile;
	}

	public string ModelId { get; }
	public string DescriptionFile { get; }

	public string GetModelId() => ModelId;

	public override string ToString() => ModelId + " (" + DescriptionFile + ")";
}

/// <summary>
/// Probes a folder that is opened as a workspace through the probing rules of the registered
/// project engines: a file at the top of the folder that an engine claims by its extension names
/// the project model that engine reconstructs (its ByReconstructedModel rule); the highest score
/// wins. A folder that no engine claims gives null and is opened as a plain folder.
/// </summary>
public class FileOpenHandler
{
	readonly MainWorkspace _Workspace;

	public FileOpenHandler(MainWorkspace workspace)
	{
		_Workspace = workspace;
	}

	/// <param name="folder">The folder being opened.</param>
	/// <param name="prompt">Whether the user opened it (and may be asked); probing itself asks nothing.</param>
	public OutputTarget TryOpenFile(string folder, bool prompt)
	{
		if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
			return null;
		OutputTarget best = null;
		int bestScore = 0;
		foreach (var engine in _Workspace.Build.EnumerateComponents<ProjectBuildContext, IDocumentContainer>(true))
		{
			var rules = engine.GetMetadata().ProbingRules ?? Array.Empty<ComponentRegistrySnapshot.ProbingRule>();
			var model = rules.OfType<ComponentRegistrySnapshot.ProbingRule.ByReconstructedModel>().FirstOrDefault();
			if (model == null)
				continue;
			foreach (var rule in rules.OfType<ComponentRegistrySnapshot.ProbingRule.ByExtension>())
			{
				var extensions = rule.Extensions?.Split(';') ?? Array.Empty<string>();
				var file = Directory.EnumerateFiles(folder).FirstOrDefault(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));
				if (file != null && rule.Score > bestScore)
				{
					best = new OutputTarget(model.ModelID, file);
					bestScore = rule.Score;
				}
			}
		}
		return best;
	}
}
