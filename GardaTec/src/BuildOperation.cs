/*
 * Base for a build job that owns one AdvancedBuildLog and exposes it as its log source and,
 * through a single BuildProgressDocument, as both its progress and text document. Tool output
 * reaches that log through LogSink objects made by OpenFile. Each sink splits multi-line messages
 * into one log line per line and passes scope and pending-message creation to the shared log. When
 * a build completes, the sink formats a summary from the log's message counts and its own start
 * time. SetRunning here only raises StateChanged, leaving the rest to subclasses.
 */
using DravidorDevTools.Building;
using System;

public abstract class BuildOperation : DocumentHostBase, BuildJob
{
	protected readonly AdvancedBuildLog log;
	protected readonly UiDispatcher context;
	/// <summary>
	/// One object backs both ProgressTracker and TextDocument.
	/// </summary>
	private readonly BuildProgressDocument progressTracker;

	public abstract string Title { get; }

	public BuildLogDocument ProgressTracker => progressTracker;
	public BuildLogDocument TextDocument => progressTracker;

	public BuildLog2 BuildLogSource => log;

	public BuildOperation(SystematicScope scope, UiDispatcher context, AdvancedBuildLog log)
		: base(scope)
	{
		this.context = context;
		this.log = log;
		// Built in the constructor so both document properties are usable once construction ends;
		// it hangs off SystematicNode and reads the same log instance.
		progressTracker = new BuildProgressDocument(SystematicNode, null, log);
	}

	public virtual bool IsBuildable => false;

	/// <summary>The build has nothing to run: no project of it defines build commands (IsBuildable).</summary>
	public bool BuildSetupPending => IsBuildable;

	public ObservableBuildStatus Status => log.ObservableStatus;

	public event EventHandler StateChanged;

	/// <summary>
	/// The base ignores the flag and only notifies StateChanged listeners; overriding subclasses
	/// supply the actual behaviour.
	/// </summary>
	public virtual void SetRunning(bool running)
	{
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Stops the build (SetRunning), waiting for it to end when asked.</summary>
	public void Cancel(bool wait) => SetRunning(wait);

	/// <summary>
	/// Each call makes a new sink with its own start time, and every sink writes into this
	/// operation's single log.
	/// </summary>
	public ILogService OpenFile(string logName)
	{
		return new LogSink(this, logName);
	}

	protected class LogSink : ILogService, IProjectScope
	{
		private BuildOperation owner;
		private readonly string logName;
		private readonly DateTime startTime;

		public string LogName => logName;

		public LogSink(BuildOperation owner, string logName)
		{
			this.owner = owner;
			this.logName = logName;
			startTime = DateTime.Now;
		}

		public void StoreLogLine(LogLine line)
		{
			string text = line.Message.Text;
			// A null text counts as single-line and is appended unchanged.
			bool isMultiline = text != null && text.IndexOf('\n') >= 0;

			if (isMultiline)
			{
				// Example: "a\r\nb" splits into "a\r" and "b"; TrimEnd drops the carriage return
				// and trailing spaces, and each part keeps the original severity, location, scope,
				// timestamp and flags.
				foreach (string part in line.Message.Text.Split('\n'))
				{
					var message = new BuildMessage(part.TrimEnd(), line.Message.Severity, line.Message.Location);
					owner.log.AppendLine(message, this, line.BuildScope, line.Timestamp, line.Flags);
				}
				// Returning here keeps the unsplit message from being appended a second time.
				return;
			}

			owner.log.AppendLine(line.Message, this, line.BuildScope, line.Timestamp, line.Flags);
		}

		public ILogSink CreateBuildScope(BuildScopeInfo scope)
		{
			return owner.log.CreateBuildScope(scope);
		}

		public ITextBlockPendingMessage CreatePendingMessage(ILogSink sink)
		{
			return owner.log.CreatePendingMessage(sink, this);
		}

		public string MessageSummary { get; private set; }

		/// <summary>
		/// The type name is lower-cased, e.g. Rebuild becomes "rebuild"; MessageSummary stays null
		/// until this runs.
		/// </summary>
		public void OnBuildCompleted(VirtualProjectBuildType type, bool succeeded)
		{
			MessageSummary = owner.log.MessageCounts.FormatSummary(type.ToString().ToLower(), startTime, succeeded);
		}
	}
}
