using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Building;
using DravidorDevTools.Parsing.BuildLog;

/// <summary>The messages of a build log and their changes, as the error list reads them.</summary>
public interface BuildLogBase
{
	event TypedEventHandler<BuildLogBase, MessageChangeEventArgs> MessagesChanged;
	BuildMessage2[] AllMessages { get; }
	ProjectFilterModel ProjectFilters { get; }
}

/// <summary>
/// Which projects' messages the error list shows: one entry per project (log) that reported
/// messages, each of which can be switched off.
/// </summary>
public class ProjectFilterModel
{
	/// <summary>
	/// An entry of a folder project's file filter (ProjectModels.FolderBasedProject.FilterSettings):
	/// a gitignore-style pattern and whether the files it matches are hidden or shown again.
	/// </summary>
	public struct FilterEntry
	{
		public string Pattern;
		public FilterAction Action;

		public FilterEntry(string pattern, FilterAction action)
		{
			Pattern = pattern;
			Action = action;
		}

		/// <summary>
		/// Reads a line of a .gitignore file: blank lines and comments (#) give no entry; a
		/// leading '!' makes the pattern show what earlier patterns hid; "\#" and "\!" escape
		/// a pattern that starts with those characters. Trailing spaces are dropped.
		/// </summary>
		public static bool TryParseGitignoreLine(string line, ref FilterEntry entry)
		{
			if (line == null)
				return false;
			var text = line.TrimEnd(' ', '\t', '\r', '\n');
			if (text.Length == 0 || text.StartsWith("#"))
				return false;
			var action = FilterAction.Hide;
			if (text.StartsWith("!"))
			{
				action = FilterAction.Show;
				text = text.Substring(1);
			}
			else if (text.StartsWith("\\#") || text.StartsWith("\\!"))
				text = text.Substring(1);
			if (text.Length == 0)
				return false;
			entry = new FilterEntry(text, action);
			return true;
		}

		public override string ToString() => (Action == FilterAction.Show ? "!" : "") + Pattern;
	}

	/// <summary>A project (build log) whose messages the error list can switch off.</summary>
	public class ProjectEntry
	{
		public string Name;
		public bool IsEnabled = true;

		public ProjectEntry(string name, bool isEnabled)
		{
			Name = name;
			IsEnabled = isEnabled;
		}
	}

	/// <summary>A snapshot of the enabled projects, for testing messages against.</summary>
	public class ProjectFilter
	{
		readonly HashSet<string> _Disabled;

		public ProjectFilter(IEnumerable<string> disabled)
		{
			_Disabled = new HashSet<string>(disabled ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>True when no project is switched off, so nothing is filtered out.</summary>
		public bool IsTrivialNamespaceFilter() => _Disabled.Count == 0;

		/// <summary>Messages with no project are always shown.</summary>
		public bool SatisfiesFilter(IProjectScope scope) => scope == null || !_Disabled.Contains(scope.GetDisplayNameForScope() ?? "");
	}

	readonly List<ProjectEntry> _Entries = new List<ProjectEntry>();
	event EventHandler _ItemChanged;

	public ProjectEntry[] Entries => _Entries.ToArray();

	public void AddItemChangedHandler(EventHandler handler) => _ItemChanged += handler;
	public void RemoveItemChangedHandler(EventHandler handler) => _ItemChanged -= handler;

	/// <summary>Adds an enabled entry for a project seen for the first time.</summary>
	public void EnsureProject(string name)
	{
		if (name == null || _Entries.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
			return;
		_Entries.Add(new ProjectEntry(name, true));
		_ItemChanged?.Invoke(this, EventArgs.Empty);
	}

	public void SetEnabled(string name, bool enabled)
	{
		var entry = _Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
		if (entry == null || entry.IsEnabled == enabled)
			return;
		entry.IsEnabled = enabled;
		_ItemChanged?.Invoke(this, EventArgs.Empty);
	}

	public ProjectFilter ToProjectScopeFilter() => new ProjectFilter(_Entries.Where(e => !e.IsEnabled).Select(e => e.Name));
}

/// <summary>
/// The log of one build run: every output line with its project and time, and the messages
/// parsed from the output. Lines and messages may be added from the build thread; changes are
/// announced on the UI dispatcher.
/// </summary>
public class AdvancedBuildLog : BuildLog2
{
	/// <summary>A line of the log.</summary>
	public class Line
	{
		public readonly BuildMessage Message;
		public readonly IProjectScope Project;
		public readonly ILogSink Scope;
		public readonly DateTime Timestamp;
		public readonly OutputLineType? Type;

		/// <summary>The parsed message this line is part of, once the message is complete.</summary>
		public BuildMessageRecord MessageRecord { get; internal set; }

		public Line(BuildMessage message, IProjectScope project, ILogSink scope, DateTime timestamp, OutputLineType? type)
		{
			Message = message;
			Project = project;
			Scope = scope;
			Timestamp = timestamp;
			Type = type;
		}

		public string GetText() => Message.Text ?? "";

		public override string ToString() => GetText();
	}

	/// <summary>The number of errors and warnings the log holds.</summary>
	public class Counts
	{
		public int Errors, Warnings;

		/// <summary>E.g. "build succeeded: 0 errors, 2 warnings (3.2 s)".</summary>
		public string FormatSummary(string buildType, DateTime start, bool succeeded)
		{
			var elapsed = DateTime.Now - start;
			return string.Format("{0} {1}: {2}, {3} ({4:f1} s)", buildType, succeeded ? "succeeded" : "failed",
				Pluralizer.Pluralize(Errors, "error", Pluralizer.CountFormat.Default),
				Pluralizer.Pluralize(Warnings, "warning", Pluralizer.CountFormat.Default),
				elapsed.TotalSeconds);
		}
	}

	class OpenScope : ILogSink
	{
		public OpenScope(BuildScopeInfo info) => this.info = info;
		readonly BuildScopeInfo info;
		public BuildScopeInfo Scope => info;
		public void Dispose()
		{
		}
	}

	class Message : BuildMessage2, BuildMessage3
	{
		public Message(BuildMessageRecord record, IProjectScope scope, string targetName)
		{
			Record = record;
			ProjectScope = scope;
			TargetName = targetName;
		}

		public BuildMessageRecord Record { get; }
		public IProjectScope ProjectScope { get; }
		/// <summary>The message itself is what the log's document finds its lines by (BuildLogDocument.GoToMessage).</summary>
		public BuildMessage3 AttachableMessage => this;
		public string TargetName { get; }
		public string TranslationUnitHint => Record.Location.File.IsValid ? Record.Location.File.FullPath : null;
	}

	class Pending : ITextBlockPendingMessage
	{
		readonly AdvancedBuildLog _Log;
		readonly IProjectScope _Project;
		readonly ILogSink _Scope;

		public readonly List<Line> Lines = new List<Line>();

		public Pending(AdvancedBuildLog log, ILogSink scope, IProjectScope project)
		{
			_Log = log;
			_Scope = scope;
			_Project = project;
		}

		public void Complete(BuildMessageRecord message, int id)
		{
			_Log.Close(this);
			foreach (var line in Lines)
				line.MessageRecord = message;
			_Log.AddMessage(new Message(message, _Project, _Scope?.Scope?.TargetName));
		}

		public void Cancel() => _Log.Close(this);
	}

	readonly UiDispatcher _Dispatcher;
	readonly object _Lock = new object();
	readonly List<Line> _Lines = new List<Line>();
	readonly List<BuildMessage2> _Messages = new List<BuildMessage2>();
	readonly ProjectFilterModel _ProjectFilters = new ProjectFilterModel();
	readonly bool _QuickCheck;
	/// <summary>The message of each project whose lines are still coming in; the lines written meanwhile belong to it.</summary>
	readonly Dictionary<IProjectScope, Pending> _Open = new Dictionary<IProjectScope, Pending>();
	static readonly IProjectScope NoProject = new NoScope();

	class NoScope : IProjectScope
	{
		public string LogName => null;
		public string GetDisplayNameForScope() => null;
	}

	public AdvancedBuildLog(UiDispatcher dispatcher, ObservableBuildStatus status, BuildLogCategory category, string title, bool quickCheck)
	{
		_Dispatcher = dispatcher;
		ObservableStatus = status;
		Category = category;
		Title = title;
		_QuickCheck = quickCheck;
	}

	public ObservableBuildStatus ObservableStatus { get; }
	public BuildLogCategory Category { get; }
	public string Title { get; }
	public Counts MessageCounts { get; } = new Counts();
	public BuildResult? Result { get; private set; }
	public BuildError Error { get; private set; }

	public event TypedEventHandler<BuildLogBase, MessageChangeEventArgs> MessagesChanged;
	/// <summary>Raised with the index of the first new line each time lines are added.</summary>
	public event Action<AdvancedBuildLog, int> LinesAdded;
	public event EventHandler Completed;

	public BuildMessage2[] AllMessages
	{
		get
		{
			lock (_Lock)
				return _Messages.ToArray();
		}
	}

	public Line[] Lines
	{
		get
		{
			lock (_Lock)
				return _Lines.ToArray();
		}
	}

	public ProjectFilterModel ProjectFilters => _ProjectFilters;

	public void AppendLine(BuildMessage message, IProjectScope project, ILogSink scope, DateTime? timestamp, OutputLineType? type)
	{
		int index;
		lock (_Lock)
		{
			index = _Lines.Count;
			var line = new Line(message, project, scope, timestamp ?? DateTime.Now, type);
			_Lines.Add(line);
			if (_Open.TryGetValue(project ?? NoProject, out var pending))
				pending.Lines.Add(line);
		}
		Post(() => LinesAdded?.Invoke(this, index));
	}

	public ILogSink CreateBuildScope(BuildScopeInfo scope) => new OpenScope(scope);

	public ITextBlockPendingMessage CreatePendingMessage(ILogSink scope, IProjectScope project)
	{
		var pending = new Pending(this, scope, project);
		lock (_Lock)
			_Open[project ?? NoProject] = pending;
		return pending;
	}

	void Close(Pending pending)
	{
		lock (_Lock)
		{
			foreach (var kv in _Open.Where(kv => kv.Value == pending).ToArray())
				_Open.Remove(kv.Key);
		}
	}

	void AddMessage(BuildMessage2 message)
	{
		if (_QuickCheck)
			message.Record.Flags |= ParsedBuildMessageFlag.QuickCheckOnly;
		int index;
		lock (_Lock)
		{
			index = _Messages.Count;
			_Messages.Add(message);
			if (message.Record.Type == ParsedBuildMessageType.Error)
				MessageCounts.Errors++;
			else if (message.Record.Type == ParsedBuildMessageType.Warning)
				MessageCounts.Warnings++;
		}
		Post(() =>
		{
			_ProjectFilters.EnsureProject(message.ProjectScope?.GetDisplayNameForScope());
			MessagesChanged?.Invoke(this, new MessageChangeEventArgs.MessagesAddedArgs(index, new[] { message }));
		});
	}

	public void Complete(BuildResult result, BuildError error)
	{
		Result = result;
		Error = error;
		ObservableStatus?.OnCompleted(result);
		if (error != null)
			AppendLine(new BuildMessage(error.Message, BuildMessageSeverity.Error, default(SourceLocation)), null, null, null, null);
		Post(() => Completed?.Invoke(this, EventArgs.Empty));
	}

	void Post(Action action)
	{
		if (_Dispatcher == null)
			action();
		else
			_Dispatcher.Schedule(action);
	}
}
