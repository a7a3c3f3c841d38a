using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Services;
using DravidorDevTools.Documents;
using GardaTec.Debugging.FallbackDocuments;

public partial class SourceLocationViewModel : DebugViewModelBase, UnmappedSourceModel
{
	MissingSourceModel _missingSource;
	DebugLocationBase _location;
	readonly string _rawPath;
	readonly DocumentPath _documentPath;
	readonly bool _canAlwaysExecute;
	readonly IRunningTask _loadingTask;

	SourceMatch[] _suggestedMatches;

	bool _showFileList;
	string _fallbackText;

	const int MaxSuggestedMatches = 50;

	/// <summary>
	/// The page for a place the debugger stopped at (<paramref name="block"/>) in <paramref name="path"/>,
	/// a file that is not found or not in the projects: it looks for files of the same name under the
	/// workspace in the background, and shows where the program stopped through
	/// <paramref name="disassembly"/> (null when the page was opened for a file rather than for a stop;
	/// such a page may be replaced at any time).
	/// </summary>
	public SourceLocationViewModel(MainWorkspace session, DisassemblyBlock block, DocumentPath path, DisassemblyViewModel disassembly)
		: base(session, block)
	{
		_documentPath = path;
		_rawPath = path.FullPath ?? block?.Location.File.FullPath;
		_location = block as DebugLocationBase;
		_missingSource = disassembly;
		_canAlwaysExecute = disassembly == null;
		FileNameOnly = Path.GetFileName(_rawPath ?? "");
		ExpectedMappedPath = block?.Location.File.FullPath ?? _rawPath;
		if (_missingSource is INotifyPropertyChanged summary)
			summary.PropertyChanged += OnSummaryPropertyChanged;

		string root = session.workspace.GetLocation().RootPath;
		_loadingTask = session.ProductVersion.RunBackgroundTaskWithInvokedCompleter<SourceMatch[]>(context => FindMatches(context, root), OnMatchesLoaded, new StatusReport("Looking for " + FileNameOnly + "...", -1));
	}

	/// <summary>
	/// The files under the workspace folder named like the missing file, best first: the more of the
	/// trailing folders of the debugger's path a file shares, the better.
	/// </summary>
	SourceMatch[] FindMatches(TaskContext context, string root)
	{
		if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(FileNameOnly) || !Directory.Exists(root))
			return Array.Empty<SourceMatch>();

		var wanted = (_rawPath ?? "").Split('/', '\\').Where(p => p.Length > 0).Reverse().ToArray();
		var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
		var matches = new List<SourceMatch>();
		foreach (var file in Directory.EnumerateFiles(root, FileNameOnly, options))
		{
			if (context.WasCancelled())
				break;
			var parts = file.Split('/', '\\').Where(p => p.Length > 0).Reverse().ToArray();
			int score = 0;
			while (score < parts.Length && score < wanted.Length && string.Equals(parts[score], wanted[score], StringComparison.OrdinalIgnoreCase))
				score++;
			matches.Add(new SourceMatch(new DocumentPath(file), score));
		}
		return matches.OrderByDescending(m => m.Score).Take(MaxSuggestedMatches).ToArray();
	}

	public LocationSummary DebugLocationSummary => _missingSource?.GetSummary() ?? default(LocationSummary);

	public override bool CanExecute(bool isDefault, bool isTerminating)
	{
		if (_canAlwaysExecute)
			return true;
		return base.CanExecute(isDefault, isTerminating);
	}

	public string FileNameOnly { get; }
	public string RawPath => _rawPath;
	public string ExpectedMappedPath { get; }

	/// <summary>
	/// A non-empty list opens the file list; an empty one leaves it as it was.
	/// </summary>
	public SourceMatch[] SuggestedMatches
	{
		get { return _suggestedMatches; }
		private set
		{
			_suggestedMatches = value;
			OnPropertyChanged("SuggestedMatches");
			if (!value.IsNullOrEmpty())
				ShowFileList = true;
		}
	}

	public bool ShowFileList
	{
		get { return _showFileList; }
		set
		{
			_showFileList = value;
			OnPropertyChanged("ShowFileList");
		}
	}

	public IRunningTask LoadingTask => _loadingTask;

	public string FallbackText
	{
		get { return _fallbackText; }
		set
		{
			_fallbackText = value;
			OnPropertyChanged("FallbackText");
		}
	}

	public void RunCommand(UnmappedSourceCommand command)
	{
		if (command == UnmappedSourceCommand.LocateFile)
		{
			// The file dialog filter holds only this file name, so only files of that exact name
			// are offered.
			string chosen = session.Services?.Host?.Services.QueryFileName(new FileDialogOptions(FileDialogType.Open, "Locate " + FileNameOnly, FileNameOnly + "|" + FileNameOnly));
			if (!string.IsNullOrEmpty(chosen))
				_location?.UpdatePath(new DocumentPath(chosen));
			return;
		}
		if (command == UnmappedSourceCommand.ConfigurePathMappings)
		{
			session.debugger.Frames.OfType<IGdbSessionService>().FirstOrDefault()?.ConfigurePathMappings();
			return;
		}
		if (command == UnmappedSourceCommand.ShowDisassembly)
			ExecuteAction(SessionCommand.ShowDisassembly);
	}

	/// <summary>
	/// With no location the call does nothing, even for a null match; with a location a null match
	/// throws.
	/// </summary>
	public void ViewSuggestionInSourceCodeActivityLog(SourceMatch match)
	{
		var location = _location;
		if (location == null)
			return;
		if (match == null)
			throw new Exception("Please select a valid path");
		location.UpdatePath(match.GetPath());
	}

	private void OnSummaryPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == "Summary")
			OnPropertyChanged("DebugLocationSummary");
	}

	/// <summary>
	/// A null or empty result sets the fallback text.
	/// </summary>
	void OnMatchesLoaded(TaskContext context, SourceMatch[] matches, Exception ex)
	{
		SuggestedMatches = matches;
		if (matches.IsNullOrEmpty())
			FallbackText = "Could not find " + FileNameOnly + " among the loaded projects";
	}
}
