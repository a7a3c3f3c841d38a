using System;
using System.ComponentModel;
using System.Linq;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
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
			var path = session.Documents?.BrowseForFile("Locate " + FileNameOnly, FileNameOnly + "|" + FileNameOnly, null, null) ?? default(DocumentPath);
			if (path.IsValid)
				_location?.SetResolvedPath(path);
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
		location.SetResolvedPath(match.GetPath());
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
