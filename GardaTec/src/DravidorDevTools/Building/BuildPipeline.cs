using System;
using DravidorDevTools.Parsing.BuildLog;

namespace DravidorDevTools.Building
{
	public enum VirtualProjectBuildType
	{
		Build,
		Clean,
		Rebuild,
		NormalBuild = Build,
		CleanBuild = Clean,
	}

	/// <summary>The kind of build an operation runs, as its status shows it.</summary>
	public enum SimpleBuildOperationType
	{
		Normal,
		Clean,
		Rebuild,
		BuildSource,
	}

	public enum BuildResult
	{
		OK,
		FailedBuild,
		Cancelled,
	}

	/// <summary>Why a build could not run at all (as opposed to a build that ran and failed).</summary>
	public class BuildError
	{
		public readonly string Message;

		public BuildError(string message)
		{
			Message = message;
		}

		public override string ToString() => Message;
	}

	/// <summary>Where a line of build output came from.</summary>
	public enum OutputLineType
	{
		/// <summary>Standard output of the build tool.</summary>
		Output,
		/// <summary>Standard error of the build tool.</summary>
		Error,
		/// <summary>A line the IDE itself wrote, such as the command line it ran.</summary>
		CallerEcho,
	}

	/// <summary>The title of an extra build source, e.g. "Configuration: Debug".</summary>
	public struct BuildSourceName
	{
		public readonly string Type;
		public readonly string Name;

		public BuildSourceName(string type, string name = null)
		{
			Type = type;
			Name = name;
		}

		public string UserFriendlyType => string.IsNullOrEmpty(Name) ? Type : Type + ": " + Name;

		public override string ToString() => UserFriendlyType;
	}

	/// <summary>Called once a project build finished, with whether it succeeded.</summary>
	public delegate void BuildCallback(BuildRequest request, bool succeeded);

	/// <summary>A build that runs, or ran, and has a log.</summary>
	public interface BuildJob
	{
		string Title { get; }
		BuildLog2 BuildLogSource { get; }
		event EventHandler StateChanged;
	}

	/// <summary>A build log whose progress can be watched.</summary>
	public interface BuildLog2 : BuildLogBase
	{
		ObservableBuildStatus ObservableStatus { get; }
	}

	/// <summary>The part of a build (a project, a target) that following lines belong to.</summary>
	public class BuildScopeInfo
	{
		public readonly string Name;
		public readonly string TargetName;

		public BuildScopeInfo(string name, string targetName = null)
		{
			Name = name;
			TargetName = targetName;
		}
	}

	/// <summary>A build scope opened in a log; lines and messages can be filed under it.</summary>
	public interface ILogSink : IDisposable
	{
		BuildScopeInfo Scope { get; }
	}

	/// <summary>One line for a build log, with the scope and time it was written in.</summary>
	public class LogLine
	{
		public readonly BuildMessage Message;
		public readonly ILogSink BuildScope;
		public readonly DateTime? Timestamp;
		public readonly OutputLineType? Flags;

		public LogLine(BuildMessage message, ILogSink buildScope, DateTime? timestamp, OutputLineType? flags)
		{
			Message = message;
			BuildScope = buildScope;
			Timestamp = timestamp;
			Flags = flags;
		}
	}

	/// <summary>
	/// A message whose first line was seen but which may still take more lines; it becomes part
	/// of the log when completed, or is dropped when cancelled.
	/// </summary>
	public interface ITextBlockPendingMessage
	{
		void Complete(BuildMessageRecord message, int id);
		void Cancel();
	}
}

namespace DravidorDevTools.Building
{
	/// <summary>The icon of a source of build messages in the error list.</summary>
	public enum ErrorSourceIcon
	{
		Build,
		BuildSource,
		QuickCheck,
		BuildAndQuickCheck,
	}
}

namespace DravidorDevTools.Building
{
	/// <summary>
	/// A project that another project depends on, as the project file names it: by its path
	/// relative to the referencing project's folder, or by its short name (file name without
	/// extension). The build runner builds the referenced project first.
	/// </summary>
	public class SimplifiedProjectReference
	{
		public string RelativePath;
		public string ShortName;

		public override string ToString() => RelativePath ?? ShortName;
	}
}
