/*
 * Builds the pick list for prompt references: a fixed, title-sorted list of techniques that is
 * filtered locally by substring, merged with file and symbol references streamed in from a
 * background search. ApplyFilter starts a new SearchJob through SearchProvider and filters the
 * techniques. The job's discovery reports references into a locked queue and pokes a throttle. The
 * throttle's callback turns queued references into items, re-sorts them and raises ResultsChanged.
 * That event makes UpdateCombinedItems merge both lists and pick a selection, which Navigate then
 * moves up or down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;
using Dravidor.Core;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;
using DravidorDevTools.SymbolIndexes;
using ObroVex.Session;
using ObroVex.GUI.Models.Augmentations;
using DravidorDevTools.Parsing.SemanticOutline;

public partial class ReferenceSearchViewModel : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IDisposable
{
	AIEditingEngine _session;
	readonly DocumentSnapshot _snapshot;
	readonly DocumentPath _doc;
	string _projectAncestorPath;
	/// <summary>
	/// All techniques, built once in the constructor and kept sorted by title, case-insensitively.
	/// </summary>
	List<ISearchResult2> _techniques;
	/// <summary>
	/// The techniques that match _lastPattern, in the same order as _techniques, because filtering
	/// keeps order.
	/// </summary>
	ISearchResult2[] _allCombinedItembs;
	ISearchResult2[] _allItems;
	ISearchResult2 _selectedItem;
	readonly SearchProvider _asyncSearch;
	string _lastPattern;
	StatusReport _searchStatus;

	public ReferenceSearchViewModel(AIEditingEngine session, DocumentPath doc, string pattern, DocumentSnapshot snapshot)
	{
		_session = session;
		_snapshot = snapshot;
		_doc = doc;
		// The folder of the workspace: files below it are described relative to it.
		_projectAncestorPath = session.IdeHost.Cache.Workspace.GetLocation().RootPath;

		// The subscription lets every batch or status change from the background search rebuild
		// AllItems through UpdateCombinedItems.
		_asyncSearch = new SearchProvider(this);
		_asyncSearch.ResultsChanged += SearchUpdated;

		_techniques = (from s in session.DocumentRouter.BuildTechniqueIndex()
					   select (ISearchResult2)new TechniqueItem(s.Value, this)).ToList();

		// The merge in UpdateCombinedItems walks this list in ascending case-insensitive title
		// order, so it must stay sorted.
		_techniques.Sort((first, second) => StringComparer.InvariantCultureIgnoreCase.Compare(first.Title, second.Title));

		// ApplyFilter reads _techniques, so it can only run after the list is built.
		ApplyFilter(pattern);
	}

	public ISearchResult2[] AllItems
	{
		get { return _allItems; }
		private set { _allItems = value; OnPropertyChanged("AllItems"); }
	}

	public ISearchResult2 SelectedItem
	{
		get { return _selectedItem; }
		set { _selectedItem = value; OnPropertyChanged("SelectedItem"); }
	}

	private void SearchUpdated(object sender, EventArgs e)
	{
		UpdateCombinedItems();
	}

	public void ApplyFilter(string pattern)
	{
		var search = _asyncSearch;
		// Starting a new search replaces the provider's current job, and references from any
		// earlier job are ignored from then on.
		search.StartSearch(pattern);

		_lastPattern = pattern;

		// A null or empty pattern keeps every technique. Otherwise any title containing the
		// pattern is kept; for example, "ref" keeps both "Refactor" and "Prefer".
		if (string.IsNullOrEmpty(pattern))
			_allCombinedItembs = _techniques.ToArray();
		else
		{
			var list = _techniques.ArrayWhere(item => item.Title.IndexOf(pattern, StringComparison.InvariantCultureIgnoreCase) >= 0);
			_allCombinedItembs = list;
		}

		UpdateCombinedItems();
	}

	public StatusReport SearchStatus
	{
		get { return _searchStatus; }
		private set { _searchStatus = value; OnPropertyChanged("SearchStatus"); }
	}

	/// <summary>
	/// Merges the filtered techniques with the current search results into AllItems and, when a
	/// pattern is set, selects an item.
	/// </summary>
	private void UpdateCombinedItems()
	{
		var searchResults = _asyncSearch?.SearchResults;
		var localItems = _allCombinedItembs;

		SearchStatus = _asyncSearch?.Status;

		ISearchResult2 desiredSelection = _asyncSearch?.PrefixMatch;

		var pattern = _lastPattern;
		// True exactly when the pattern is non-empty; it gates the collection of exact matches and
		// the automatic selection.
		bool searchComplete = !string.IsNullOrEmpty(pattern);

		List<ISearchResult2> exactMatches = new List<ISearchResult2>();
		// When one side has nothing yet, the other side is shown as it is, with no merge.
		if (searchResults == null)
		{
			AllItems = localItems;
		}
		else if (localItems == null)
		{
			AllItems = searchResults;
		}
		else
		{
			List<ISearchResult2> allItems = new List<ISearchResult2>(localItems.Length + searchResults.Length);

			// Two-pointer merge on titles, ignoring case. Local ["Alpha","Delta"] with search
			// ["beta"] yields Alpha (Alpha < beta), then beta (Delta > beta), then Delta once the
			// search side is used up.
			int i = 0, j = 0;
			while (i < localItems.Length || j < searchResults.Length)
			{
				bool takeFromLocal;
				var strLocal = i < localItems.Length ? localItems[i]?.Title : null;
				var strSearch = j < searchResults.Length ? searchResults[j]?.Title : null;

				if (strLocal == null)
					takeFromLocal = false;
				else if (strSearch == null)
					takeFromLocal = true;
				else
					//IMPORTANT: take the local item if the items are equal to preserve OLD item references
					takeFromLocal = String.Compare(strLocal, strSearch, StringComparison.InvariantCultureIgnoreCase) <= 0;

				ISearchResult2 item;
				if (takeFromLocal)
				{
					item = localItems[i];
					i++;
					if(searchComplete)
					{
						if (item.Title?.IndexOf(pattern, StringComparison.InvariantCultureIgnoreCase) >= 0)
							exactMatches.Add(item);
					}
				}
				else
				{
					item = searchResults[j];
					j++;
				}

				// Unless the search already supplied a PrefixMatch, the first merged item whose
				// title starts with the pattern becomes the selection.
				if (desiredSelection == null && searchComplete)
				{
					if (item.Title?.StartsWith(pattern, StringComparison.InvariantCultureIgnoreCase) ?? false)
						desiredSelection = item;
				}

				allItems.Add(item);
			}

			// When the chosen item came from the search rather than the techniques, matching
			// techniques are taken out and reinserted just before it. This places them right ahead
			// of the selection.
			if (desiredSelection != null && !(desiredSelection is TechniqueItem) && exactMatches.Count > 0)
			{
				var set = exactMatches.ToHashSet2(null);
				allItems.RemoveAll(set.Contains);
				int pos = allItems.IndexOf(desiredSelection);
				if(pos >= 0)
					allItems.InsertRange(pos, exactMatches);
			}

			AllItems = allItems.ToArray();
		}

		if(searchComplete)
		{
			var selection = desiredSelection;
			// The fallback matters mainly when one side was null and the loop above did not run:
			// it takes the first item whose title starts with the pattern.
			if (selection == null)
				selection = AllItems?.FirstOrDefault(IsPrimaryMatch);

			if(selection != null)
			{
				SelectedItem = null; //To make sure that even if the new selection is value-equal to the old one, it is seen as a valid selection
				SelectedItem = selection;
			}
		}
	}

	public void Dispose()
	{
		// Cancels every job queued or running on this provider's scheduler.
		_asyncSearch.Cancel();
	}

	internal void Navigate(CompletionKey navigationKey)
	{
		var item = GetItemAfterSelection(navigationKey);
		if (item != null)
			SelectedItem = item;
	}

	private ISearchResult2 GetItemAfterSelection(CompletionKey navigationKey)
	{
		var selectedItem = SelectedItem;
		// Looks the selection up by reference. The position is -1 when nothing is selected or the
		// item is no longer in the list.
		int itemPos = selectedItem == null ? -1 : AllItems?.IndexOf(item => item == selectedItem) ?? -1;

		if (navigationKey == CompletionKey.Up)
		{
			// Up never goes below 0, so Up with no selection selects the first item. Down from -1
			// also lands on the first item.
			itemPos = Math.Max(0, itemPos - 1);
			ISearchResult2 previousItem = AllItems?.TryGet(itemPos);
			// A null from TryGet leaves the selection unchanged.
			if (previousItem != null)
				return previousItem;
		}
		else if (navigationKey == CompletionKey.Down)
		{
			itemPos++;
			ISearchResult2 nextItem = AllItems?.TryGet(itemPos);
			if (nextItem != null)
				return nextItem;
		}

		return null;
	}

	/// <summary>
	/// Case-insensitive prefix test against the last pattern; a null title never matches.
	/// </summary>
	private bool IsPrimaryMatch(ISearchResult2 item) => item.Title?.StartsWith(_lastPattern, StringComparison.InvariantCultureIgnoreCase) ?? false;

	/// <summary>
	/// Common base for list entries. Matches compares by reference, so ProcessPendingReferences
	/// finds the item built from the exact object the discovery returned as its result.
	/// </summary>
	public abstract class ResultItemBase : ISearchResult2
	{
		protected readonly ReferenceSearchViewModel owner;
		public readonly SymbolReferences reference;

		public abstract string Title { get; }
		public abstract string DetailText { get; }
		public abstract object Icon { get; }
		public abstract PromptBasedReference ToReference();

		public ResultItemBase(ReferenceSearchViewModel owner, SymbolReferences reference)
		{
			this.owner = owner;
			this.reference = reference;
		}

		public bool Matches(SymbolReferences other) => ReferenceEquals(reference, other);

		public virtual bool IsBold => false;

		public virtual string DisplayText => Title;
	}

	public class TechniqueItem : ResultItemBase
	{
		readonly AiDocumentFactory.TechniqueEntry _technique;

		/// <summary>
		/// Techniques carry no SymbolReferences, so the base reference is null.
		/// </summary>
		public TechniqueItem(AiDocumentFactory.TechniqueEntry technique, ReferenceSearchViewModel vm) : base(vm, null)
		{
			_technique = technique;
		}

		public override string ToString()
		{
			return "technique: " + Title;
		}

		public override string Title
		{
			get
			{
				string tagName = _technique.leaf.Body.TagName;
				// The tag name without leading '@' characters is used; "@review" gives "review".
				// The leaf name is used when there is no tag or trimming leaves nothing.
				return tagName?.TrimStart('@').NullIfEmpty() ?? _technique.leaf.Name;
			}
		}

		public override string DetailText
		{
			get
			{
				// The leaf name is shown as detail only when a tag supplies the title, so the name
				// is never shown twice.
				if (!string.IsNullOrEmpty(_technique.leaf.Body.TagName))
					return " " + _technique.leaf.Name;
				return null;
			}
		}

		public override object Icon => AISnippetIcons.Technique;

		public override PromptBasedReference ToReference() => new PromptBasedReference.TechniqueReference { Tag = Title };
	}

	public class FileItem2 : ResultItemBase
	{
		readonly SymbolReferences.DocumentTarget _target;
		readonly string _detailText;

		public FileItem2(SymbolReferences.DocumentTarget target, ReferenceSearchViewModel vm) : base(vm, target)
		{
			_target = target;
			string baseDir = vm._projectAncestorPath;
			string fileDir = target.Document.Parent().FullPath;
			// The folder is made relative to the workspace root. A file in "<root>/src" shows "in
			// src", and a file directly in the root (".") shows no detail.
			string relativeDir = NameSanitizer.GetRelativePath(baseDir, fileDir, NameSanitizer.PathRelation.Relative, PathSemanticsFlags.DefaultForPathArguments);
			if (relativeDir != null && relativeDir != ".")
				_detailText = "in " + relativeDir;
		}

		public override string Title => _target.Document.FileName;

		public override string DetailText => _detailText;

		/// <summary>
		/// Pinned files are bold, and ProcessPendingReferences sorts bold items before all others.
		/// </summary>
		public override bool IsBold => _target.IsPinned;

		public override object Icon => (GeneralizedSymbolType)16;

		public override PromptBasedReference ToReference() => new PromptBasedReference.FileReference { Tag = Title, FullPath = _target.Document };

		public override string ToString()
		{
			return "file: " + _target.Document.FileName;
		}
	}

	public class SymbolItem : ResultItemBase
	{
		SymbolReferences.SymbolReference2 _symbol;
		bool _isFunction;
		readonly string _detailText;

		public SymbolItem(SymbolReferences.SymbolReference2 symbol, ReferenceSearchViewModel vm) : base(vm, symbol)
		{
			_symbol = symbol;
			// The function check is done once here so that DisplayText can add "()" to function
			// names.
			_isFunction = _symbol.Scope.GetSubtype() == IndexableNameSubtype.Function;
			IndexableName parentName = _symbol.Scope.GetParentName();
			// The qualified parent name becomes the detail only when the symbol has a valid
			// parent.
			if (parentName.IsValid())
				_detailText = _symbol.Location.FormatName(parentName, NameFormat.Qualified);
		}

		public override string Title => _symbol.Scope.GetShortName();

		public override string DisplayText
		{
			get
			{
				if (!_isFunction)
					return Title;
				return Title + "()";
			}
		}

		public override string DetailText => _detailText;

		public override string ToString()
		{
			return "symbol: " + _symbol.Scope.GetShortName();
		}

		public override object Icon => SymbolIconMap.GetIcon(_symbol.Scope.GetSubtype());

		public override PromptBasedReference ToReference() => new PromptBasedReference.SymbolReference
		{
			Tag = Title,
			Icon = (int)_symbol.Scope.GetSubtype(),
			Token = _symbol.Scope.GetShortName(),
			CanonicalID = new CanonicalSymbolID(_symbol.Scope.GetCanonicalID()),
			LanguageID = _symbol.Label
		};
	}

	public class OutlineSymbolItem : ResultItemBase
	{
		SymbolReferences.SymbolEntry _entry;

		public OutlineSymbolItem(SymbolReferences.SymbolEntry entry, ReferenceSearchViewModel vm) : base(vm, entry)
		{
			_entry = entry;
		}

		public override bool IsBold => _entry.IsExported;

		public override string Title => _entry.SymbolId.PrimaryName;

		public override string DisplayText => _entry.Title;

		public override string DetailText => _entry.Signature;

		public override object Icon => _entry.SymbolType;

		public override PromptBasedReference ToReference()
		{
			// Unlike SymbolItem, this reference also carries its source file and a persistent node
			// reference built from the driver-specific id.
			var result = new PromptBasedReference.SymbolReference { Tag = Title, Icon = 0 };
			DriverSpecificSymbolID symbolId = _entry.SymbolId;
			result.CanonicalID = new CanonicalSymbolID(symbolId.ToCanonicalID());
			result.Token = _entry.SymbolId.PrimaryName;
			result.LanguageID = _entry.DisplayName;
			result.File = new PromptBasedReference.FileReference { FullPath = _entry.SourceDocument };
			result.PersistentReference = new VisitableNodeReference { DriverSpecificID = _entry.SymbolId };
			return result;
		}
	}

	private partial class SearchProvider
	{
		readonly ReferenceSearchViewModel _owner;
		JobScheduler _scheduler;
		ActionThrottle _throttle;
		/// <summary>
		/// Set by StartSearch. The old results are dropped only when the new job first delivers
		/// references or reports its final status.
		/// </summary>
		bool _clearOnNextBatch;
		SearchJob _currentJob;

		public ISearchResult2[] SearchResults { get; private set; }

		public ISearchResult2 PrefixMatch { get; private set; }

		public StatusReport Status { get; private set; }

		public event EventHandler ResultsChanged;

		/// <summary>
		/// The searches of the view run one at a time in the background; the references they find
		/// are shown at most every 200 ms (the first batch at once).
		/// </summary>
		public SearchProvider(ReferenceSearchViewModel owner)
		{
			_owner = owner;
			_scheduler = new JobScheduler(owner._session.Services);
			_throttle = new ActionThrottle(owner._session.Services, 200, 0, ProcessPendingReferences);
		}

		private void ProcessPendingReferences()
		{
			// Only the current job's queue is drained; queues of replaced jobs are left alone.
			SearchJob job = _currentJob;
			if (job == null)
				return;

			SymbolReferences target;
			// The target is the value of the discovery session's result. It is looked up among
			// results already shown, before this batch is added.
			SymbolReferences[] references = job.TakePendingReferences(out target);

			ISearchResult2 prefixMatch = null;
			if (target != null)
				prefixMatch = SearchResults?.FirstOrDefault(item => item.Matches(target));

			bool prefixMatchChanged = PrefixMatch != prefixMatch;
			PrefixMatch = prefixMatch;

			if (!references.IsNullOrEmpty())
			{
				// StartSearch sets this flag instead of clearing immediately, so the previous
				// results stay visible until the new job delivers its first batch or completes.
				if (_clearOnNextBatch)
				{
					SearchResults = null;
					_clearOnNextBatch = false;
				}

				ISearchResult2[] newItems = references.Select(CreateItem).WhereNotNull().ToArray();
				// Results are ordered bold first, then by title in natural order, so "file2" comes
				// before "file10".
				SearchResults = SearchResults.EnsureNotNull()
					.Concat(newItems)
					.OrderBy(item => item.IsBold ? 0 : 1)
					.ThenBy(item => item.Title, TextComparers.Natural)
					.ToArray();

				ResultsChanged?.Invoke(this, EventArgs.Empty);
				return;
			}

			// With no new references, listeners are told only when the prefix match moved.
			if (prefixMatchChanged)
				ResultsChanged?.Invoke(this, EventArgs.Empty);
		}

		private void UpdateJobStatus(SearchJob job, StatusReport status)
		{
			// Status from a replaced job is dropped so it cannot overwrite the current job's
			// state.
			if (_currentJob == job)
			{
				if (_clearOnNextBatch)
				{
					SearchResults = null;
					_clearOnNextBatch = false;
				}
				Status = status;
				ResultsChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		private ISearchResult2 CreateItem(SymbolReferences reference)
		{
			// Files that NameSanitizer does not support, and unknown reference kinds, become null.
			// WhereNotNull then removes them.
			if (reference is SymbolReferences.DocumentTarget target)
			{
				if (NameSanitizer.IsSupportedFile(target.Document.FullPath))
					return new FileItem2(target, _owner);
			}
			else if (reference is SymbolReferences.SymbolReference2 symbol)
				return new SymbolItem(symbol, _owner);
			else if (reference is SymbolReferences.SymbolEntry entry)
				return new OutlineSymbolItem(entry, _owner);

			return null;
		}

		public void StartSearch(string text)
		{
			_clearOnNextBatch = true;
			// The status shows "Loading..." until the job completes and UpdateJobStatus replaces
			// it.
			Status = new StatusReport("Loading...", -1);
			_currentJob = new SearchJob(this, text);
			_scheduler.AddJob(_currentJob, JobScheduler.JobPriority.Normal);
		}

		public void Cancel()
		{
			_scheduler.CancelAll();
		}

		private class SearchJob : BackgroundJob, IDisposable
		{
			readonly SearchProvider _provider;
			string _text;
			readonly IStateProvider _discovery;
			bool _moreResultsAvailable;
			ResultEntry _result;
			/// <summary>
			/// Written by the discovery callback and drained by the throttle callback, so every
			/// access takes a lock on the list.
			/// </summary>
			readonly List<SymbolReferences> _pendingReferences = new List<SymbolReferences>();

			/// <summary>
			/// Asks the scheduler to call CompleteFromGUIThread after Run.
			/// </summary>
			public bool NeedsGUIThreadCompletion => true;

			public SearchJob(SearchProvider provider, string text)
			{
				_provider = provider;
				_text = text;
				var fileInfo = new FileInfoEntry(_text, AccessKind.ReadWrite, provider._owner._doc, provider._owner._snapshot);
				_discovery = provider._owner._session.WorkspaceServices.CreatePromptSuggestionDiscovery(fileInfo);
			}

			public void Run(JobRunContext context)
			{
				// Subscribing before OpenSession captures references reported while the session is
				// opening.
				_discovery.StateChanged += OnReferenceDiscovered;
				ResultEntry result = _discovery.OpenSession(context);
				_result = result;
				// Triggers the throttle once more so that references still queued, and the result
				// target, get processed.
				_provider._throttle.Trigger(true);

				// A cancelled job never reports that more results are available.
				if (((CancelFlag)context).WasCancelled())
					return;

				// A result with a value marks the search as cut short, and CompleteFromGUIThread
				// then tells the user to refine the filter.
				if (result.HasValue)
					_moreResultsAvailable = true;
			}

			public void CompleteFromGUIThread()
			{
				if (_moreResultsAvailable)
				{
					_provider.UpdateJobStatus(this, new StatusReport((StatusReportType)2, "More results available. Refine the filter to view them.", null));
					return;
				}

				_provider.UpdateJobStatus(this, null);
			}

			internal SymbolReferences[] TakePendingReferences(out SymbolReferences target)
			{
				SymbolReferences[] references;
				lock (_pendingReferences)
				{
					references = _pendingReferences.ToArray();
					_pendingReferences.Clear();
				}

				target = _result.Value;
				return references;
			}

			public void Dispose()
			{
				_discovery?.Dispose();
			}

			private void OnReferenceDiscovered(SymbolReferences reference)
			{
				// Once StartSearch has replaced this job, anything it still discovers is
				// discarded.
				if (_provider._currentJob != this)
					return;

				lock (_pendingReferences)
					_pendingReferences.Add(reference);

				_provider._throttle.Trigger(false);
			}
		}
	}
}
