/*
 * Runs a queued set of project builds one after another on a background task. Projects are added
 * before Start. Start reorders them so that each comes after the projects it references, and Run
 * then builds them in that order, stopping at the first failure. Completion work is scheduled back
 * through the dispatcher whether the run succeeded, failed or threw. That work disposes the
 * builders, completes the log and raises BuildFinished and the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor;
using DravidorDevTools.Building;
using DravidorDevTools.Documents;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;

public class ProjectBuildRunner : BuildOperation
{ 
	private IRunningTask _Task;
	private readonly Action<bool> _OnFinished;
	public override string Title => "Build";

	public event TypedEventHandler<BuildOperation, EventArgs> BuildFinished;

	public ProjectBuildRunner(SystematicScope scope, UiDispatcher dispatcher, WorkspaceCommands2 commands, AdvancedBuildLog log, Action<bool> onFinished) : base(scope, dispatcher, log)
	{
        _OnFinished = onFinished;
	}

	private readonly List<ProjectBuildEntry> _Projects = new List<ProjectBuildEntry>();

	/// <summary>
	/// Set only by the cancel callback registered in Run, not on normal completion.
	/// </summary>
	public readonly ManualResetEvent completedEvent = new ManualResetEvent(false);

	public void AddProject(IProjectSelector project, IProjectLoader loader, BuildRequest request)
	{
		// _Task is assigned by Start, so projects can be added only before the build starts.
		if (_Task != null)
			throw new InvalidOperationException("Cannot add tasks after the build has started");

		var logService = OpenFile(request.ProjectFile);
		var prj = loader.CreateSession(request, logService);
		// A loader that returns no session causes the project to be skipped silently.
		if (prj == null)
			return;

		_Projects.Add(new ProjectBuildEntry(project, prj));
	}

	public void Start()
	{
		if (_Task != null)
			throw new Exception("The build is already running");

		if (_Projects.Count > 0)
			FixReferences();

		IsRunning = true;
		_Task = context.InvokeBackground(Run, null);
	}

	/// <summary>
	/// Resolves each project's references to other queued entries, first by relative path against
	/// the project's parent folder, then by short name ignoring case; references to projects not in
	/// the queue are dropped. Entries are then ordered in repeated passes, each placing every entry
	/// whose dependencies are already placed. If A references B and B references nothing, pass one
	/// places B and pass two places A. A pass that places nothing means a cycle, including a
	/// project referencing itself, and throws.
	/// </summary>
	void FixReferences()
	{
		Dictionary<CanonicalDocumentPath, ProjectBuildEntry> projectsByFullPath = new Dictionary<CanonicalDocumentPath, ProjectBuildEntry>();
		Dictionary<string, ProjectBuildEntry> projectsByShortName = new Dictionary<string, ProjectBuildEntry>(StringComparer.OrdinalIgnoreCase);

		foreach(var project in _Projects)
		{
			// Entries sharing a path or short name overwrite earlier ones, so lookups find the
			// last such entry.
			projectsByFullPath[CanonicalDocumentPath.Make(project.Project.Location)] = project;
			projectsByShortName[project.Project.Location.NameWithoutExtension] = project;
		}

		foreach(var project in _Projects)
		{
			var refs = project.Project.ProjectReferences;
			if(refs != null)
			{
				List<ProjectBuildEntry> newRefs = new List<ProjectBuildEntry>();
				foreach(var r in refs)
				{
					ProjectBuildEntry newRef = null;
					if(!string.IsNullOrEmpty(r.RelativePath))
						newRef = projectsByFullPath.GetOrDefault(CanonicalDocumentPath.Make(project.Project.Location.Parent().CombineWithComponent(r.RelativePath)));
					
					if(newRef == null && !string.IsNullOrEmpty(r.ShortName))
						projectsByShortName.TryGetValue(r.ShortName, out newRef);

					if(newRef != null)
						newRefs.Add(newRef);
				}

				// Projects whose reference list is null keep null dependencies and are placed in
				// the first pass.
				project.Dependencies = newRefs.ToArray();
			}
		}

		List<ProjectBuildEntry> sequence = new List<ProjectBuildEntry>();
		List<ProjectBuildEntry> itemsRemaining = new List<ProjectBuildEntry>(_Projects);
		var resolved = new HashSet<ProjectBuildEntry>();
		while(itemsRemaining.Count > 0)
		{
			int itemsCount = sequence.Count;
			for(int i = 0; i < itemsRemaining.Count; i++)
			{
				var item = itemsRemaining[i];
				if(item.Dependencies == null || !item.Dependencies.Any(x => !resolved.Contains(x)))
				{
					sequence.Add(item);
					resolved.Add(item);
					// i-- keeps the index on the next entry after removal; entries placed earlier
					// in the same pass already count as resolved for later ones.
					itemsRemaining.RemoveAt(i--);
				}
			}

			if (sequence.Count == itemsCount)
				throw new Exception("Circular references between projects: " + string.Join(", ", itemsRemaining.Select(x => x.Project.Location.NameWithoutExtension)));
			
		}

		_Projects.Clear();
		_Projects.AddRange(sequence);
	}

    bool _IsRunning;

    public bool IsRunning
    {
        get { return _IsRunning; }
        private set { _IsRunning = value; }
    }

    public override bool IsBuildable => _Projects.Count == 0;

    /// <summary>
    /// Cancels the task and, when wait is true, allows one second for it to stop before throwing.
    /// </summary>
    public override void SetRunning(bool wait)
	{
		_Task.Cancel();
		if (wait && !_Task.TryWait(1000))
			throw new Exception("Failed to stop the build task");
	}

   private void Run(TaskContext ctx)
    {
        bool success = true;
        ctx.RegisterCancelCallback(() => completedEvent.Set(), false);
        try
        {
            foreach (var p in _Projects)
            {
                var status = log.ObservableStatus.OnProjectBuildStarting(GetBuildType(p.Builder.Request.BuildType), p.Project.Location.NameWithoutExtension);
                status.OnBuildStarted();
                bool result = p.Builder.Build(ctx);
                status.OnProjectBuilt(result);
                // The first failed project ends the loop, so later projects in the order are not
                // built.
                if(!result)
                {
                    success = false;
                    break;
                }
            }

            // Returning here still runs the finally block, so completion is scheduled on success
            // too.
            return;
        }
        catch (Exception ex)
        {
            success = false;
            // Exceptions, including an unknown build type from GetBuildType, become one error line
            // with no source location.
            log.AppendLine(new BuildMessage(ex.Message, BuildMessageSeverity.Error, default(SourceLocation)), null, null, null, null);
        }
        finally
        {
            // Builder disposal errors are swallowed so that every builder gets disposed and the
            // log is completed before the events fire.
            context.Schedule(() =>
            {
                foreach(var project in _Projects)
                    try { project.Builder.Dispose(); } catch { };
                log.Complete(success ? BuildResult.OK : BuildResult.FailedBuild, null);
                _IsRunning = false;
                BuildFinished?.Invoke(this, EventArgs.Empty);
		 	    _OnFinished?.Invoke(success);
            }, DispatchPriority.Normal);

        }
    }

    private SimpleBuildOperationType GetBuildType(VirtualProjectBuildType buildType)
    {
        switch (buildType)
        {
            case VirtualProjectBuildType.NormalBuild:
                return SimpleBuildOperationType.Normal;
            case VirtualProjectBuildType.CleanBuild:
                return SimpleBuildOperationType.Clean;
            case VirtualProjectBuildType.Rebuild:
                return SimpleBuildOperationType.Rebuild;
            default:
                // Thrown inside Run's try block, where it is caught and logged as a failed build.
                throw new ArgumentOutOfRangeException(nameof(buildType), buildType, "invalid build type");
        }
    }

	public void LogMessage(string message)
	{
		// Appends an informational line with no source location.
		log.AppendLine(new BuildMessage(message, BuildMessageSeverity.Message, default(SourceLocation)), null, null, null, null);
	}

	/// <summary>
	/// Pairs a project with its build session and the queued entries it was found to reference.
	/// </summary>
	private class ProjectBuildEntry
	{
		public readonly IProjectSelector Project;
		public readonly CommandBase Builder;

		public ProjectBuildEntry[] Dependencies { get; set; }

		public ProjectBuildEntry(IProjectSelector project, CommandBase builder)
		{
			Project = project;
			Builder = builder;
		}
	}
}
