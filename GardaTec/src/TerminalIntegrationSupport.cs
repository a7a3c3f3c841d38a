using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DravidorDevTools.Building;
using DravidorDevTools.Commands;
using DravidorDevTools.Parsing.BuildLog;
using GardaTec.Terminal;

namespace DravidorDevTools.Terminal
{
	/// <summary>The terminal settings shared by everyone working on a workspace: its environment presets.</summary>
	public class CommonTerminalSettings
	{
		public NamedEnvironment[] Environments;

		public void CopyTo(CommonTerminalSettings target)
		{
			if (target != null)
				target.Environments = Environments;
		}
	}
}

/// <summary>Opens the virtual documents of one kind by name.</summary>
public interface IDocumentFactory
{
	IDocument OpenDocument(DocumentHost host, string name);
}

/// <summary>
/// Opens the virtual documents described by a request of the given kind: the provider of virtual
/// documents that the shell opens them through (a folder project's own documents).
/// </summary>
public interface IDocumentFactory<T> : IVirtualDocumentProvider<T>
{
	IDocument CreateDocument(T request);
}

/// <summary>An action of a menu or action list: a title that runs something when chosen.</summary>
public class MenuAction : EditAction
{
	public readonly string Title;
	public readonly Action Action;
	public readonly string ToolTip;

	public MenuAction(string title, Action action, string toolTip)
	{
		Title = title;
		Action = action;
		ToolTip = toolTip;
	}

	public GardaTec.CommonActionIcons Icon { get; set; }

	public void Invoke() => Action?.Invoke();

	public override string ToString() => Title;
}

/// <summary>
/// What the terminal's directory panel and completion read from the file system: the entries of
/// a directory and, for the first word of a command line, the programs on PATH. Names compare
/// case-insensitively on Windows only.
/// </summary>
public class DefaultDocumentStatus : IDocumentStatus
{
	static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

	/// <summary>Names are matched case-sensitively (the file system is).</summary>
	public bool IsReadOnly => !IsWindows;

	/// <summary>Paths use Windows conventions ('\' separators, quoting).</summary>
	public bool IsDirty => IsWindows;

	public SmartTerminalSuggestion[] GetSymbols(CommandContext context)
	{
		var result = new List<SmartTerminalSuggestion>();
		string dir = context.Directory.FullPath;
		bool directoriesOnly = (context.Terminal & ExportFlags.Comments) != 0;
		bool commands = (context.Terminal & ExportFlags.Headers) != 0;
		bool hideExtensions = (context.Terminal & ExportFlags.Metadata) != 0;
		if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
		{
			foreach (var d in Directory.EnumerateDirectories(dir))
				result.Add(new SmartTerminalSuggestion(Path.GetFileName(d), SmartTerminalSuggestionKind.Directory, d));
			if (!directoriesOnly)
				foreach (var f in Directory.EnumerateFiles(dir))
					result.Add(new SmartTerminalSuggestion(Path.GetFileName(f), SmartTerminalSuggestionKind.File, f));
		}

		if (commands && !directoriesOnly)
		{
			var seen = new HashSet<string>(IsWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
			foreach (var pathDir in GetPath(context.Environment))
			{
				if (!Directory.Exists(pathDir))
					continue;
				IEnumerable<string> files;
				try
				{
					files = Directory.EnumerateFiles(pathDir).ToArray();
				}
				catch (Exception)
				{
					continue;
				}
				foreach (var file in files)
				{
					if (!IsExecutable(file))
						continue;
					string name = Path.GetFileName(file);
					if (hideExtensions && IsWindows)
						name = Path.GetFileNameWithoutExtension(file);
					if (seen.Add(name))
						result.Add(new SmartTerminalSuggestion(name, SmartTerminalSuggestionKind.Command, file));
				}
			}
		}
		return result.ToArray();
	}

	/// <summary>The PATH directories, with the command's environment applied when it sets PATH.</summary>
	static IEnumerable<string> GetPath(ModifiedEnvirionment environment)
	{
		string path = Environment.GetEnvironmentVariable("PATH") ?? "";
		foreach (var r in environment?.Records ?? new List<ModifiedEnvirionment.Record>())
			if (string.Equals(r.VariableName, "PATH", IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
				path = (r.Value ?? "").Replace("%PATH%", path).Replace("$PATH", path);
		return path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
	}

	static bool IsExecutable(string file)
	{
		if (IsWindows)
		{
			var ext = Path.GetExtension(file).ToLowerInvariant();
			return ext == ".exe" || ext == ".bat" || ext == ".cmd" || ext == ".com";
		}
		try
		{
			return (File.GetUnixFileMode(file) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
		}
		catch (Exception)
		{
			return false;
		}
	}
}

/// <summary>
/// Puts the messages found in a command's output into the error list. Choosing one of them there
/// hands its output lines to the callback (the terminal highlights them).
/// </summary>
public class CommandSetRunner
{
	readonly CommandSet _Commands;
	readonly Action<LineRange> _Callback;

	public CommandSetRunner(CommandSet commands, Action<LineRange> callback)
	{
		_Commands = commands;
		_Callback = callback;
	}

	class Message : BuildMessage2, BuildMessage3
	{
		public Message(ParsedMessageWithLocation source) => Source = source;
		public readonly ParsedMessageWithLocation Source;
		public BuildMessageRecord Record => Source.Message;
		public IProjectScope ProjectScope => null;
		public BuildMessage3 AttachableMessage => this;
		public string TargetName => null;
		public string TranslationUnitHint => null;
	}

	class Log : BuildLogBase
	{
		public Log(BuildMessage2[] messages) => AllMessages = messages;
		public event TypedEventHandler<BuildLogBase, MessageChangeEventArgs> MessagesChanged;
		public BuildMessage2[] AllMessages { get; }
		public ProjectFilterModel ProjectFilters => null;
	}

	class Source : PresentableBuildMessagesSource
	{
		readonly CommandSetRunner _Runner;
		readonly Log _Log;

		public Source(CommandSetRunner runner)
			: base(new BuildSourceName("Command output"), null, default(ErrorSourceIcon))
		{
			_Runner = runner;
			_Log = new Log((runner._Commands?.Messages ?? Array.Empty<ParsedMessageWithLocation>()).Select(m => (BuildMessage2)new Message(m)).ToArray());
		}

		public override BuildLogBase GetBuildLog() => _Log;

		public override BuildJob GetActiveBuild() => null;

		public override void HandleCommand(BuildMessage3 message)
		{
			if (message is Message m)
				_Runner._Callback?.Invoke(m.Source.Lines);
		}
	}

	public PresentableBuildMessagesSource CreateSource() => new Source(this);
}
