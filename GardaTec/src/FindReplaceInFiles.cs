/*
 * Runs a FindQuery over one file or over many files. DocumentFindTask searches a single file's
 * content on a background task and raises Completed with the ranges or the error. WorkspaceSearch
 * queues the provider's files and starts worker threads that take files from _Queue and append
 * MatchRecords to _Matches under its lock. For the entire workspace, a further thread walks
 * container trees to queue more files before it closes the queue. The last worker to finish posts
 * OnSearchCompleted, which sets Status and raises SearchCompleted. In single-step mode, StepNext
 * hands out matches one at a time and parks its handler in _PendingStepHandler until a match or
 * completion arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.Core.Tasks;
using Dravidor.IDE.Framework;
using Dravidor.IDE.Framework.Search;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Documents;

internal class DocumentFindTask : ISingleFileSearch, ISearchOperation
{
	public readonly FindQuery Query;
	string _FileContent;
	IRunningTask _BackgroundTask;
	DocumentPath _Path;
	internal int? SelectedIndex;
	SourceRange[] _Results;
	Exception _Error;
	bool _IsApplied;
	public readonly bool keepOpen;
	public readonly bool showMessages;

	public void Cancel()
	{
		_BackgroundTask.Cancel();
	}

	public SourceRange[] Results
	{
		get => _Results;
		private set => _Results = value;
	}

	public event EventHandler Completed;
	internal int LastIndex = -1;

	public DocumentFindTask(FindQuery query, string fileContent, DocumentPath path, bool keepOpen, bool showMessages)
	{
		Query = query;
		_FileContent = fileContent;
		_Path = path;
		this.keepOpen = keepOpen;
		this.showMessages = showMessages;
	}

	internal void Start(UiDispatcher dispatcher)
	{
		_BackgroundTask = dispatcher.RunBackgroundTaskWithInvokedCompleter<SourceRange[]>(FindMatches, OnComplete, null);
	}

	public Exception Error
	{
		get => _Error;
		private set => _Error = value;
	}

	public string Title => Query.DisplayName;
	public DocumentPath DocumentPath => _Path;

	public bool IsApplied
	{
		get => _IsApplied;
		internal set => _IsApplied = value;
	}

	void OnComplete(TaskContext context, SourceRange[] results, Exception e)
	{
		Results = results;
		Error = e;
		Completed?.Invoke(this, EventArgs.Empty);
	}

	public SearchMatch[] GetChanges()
	{
		return SearchMatch.FromRanges(_FileContent, Results, 0);
	}

	SourceRange[] FindMatches(TaskContext context) => Query.FindMatches(_FileContent);
}

public class WorkspaceSearch : IMultiFileSearch, ISearchOperation
{
	DocumentSearchProvider _Provider;
	readonly DocumentPath _Root;
	TextSearchScope _Scope;
	public readonly FindQuery query;
	readonly int _ThreadCount;
	int _FinishedThreads;
	readonly ParsedFileQueue<DocumentInfo> _Queue;
	Thread[] _Threads;
	Thread _EnumerationThread;
	StatusReport _Status;
	bool _Canceled;
	bool _IsSingleStepping;
	/// <summary>
	/// _NextMatch is the index in _Matches of the next match to give to a step handler.
	/// </summary>
	int _NextMatch;
	EventHandler<StepEventArgs> _PendingStepHandler;

	public event EventHandler SearchCompleted;

	public StatusReport Status
	{
		get => _Status;
		private set => _Status = value;
	}

	List<MatchRecord> _Matches = new List<MatchRecord>();
	List<SearchError> _Errors = new List<SearchError>();

	public WorkspaceSearch(DocumentSearchProvider provider, DocumentPath root, TextSearchScope scope, FindQuery query, SearchSettings settings)
	{
		_Provider = provider;
		_Root = root;
		_Scope = scope;
		this.query = query;
		// The worker count is the smaller of the processor count and the configured maximum, so 8
		// processors with a maximum of 4 give 4 threads.
		_ThreadCount = Math.Min(Environment.ProcessorCount, settings.MaximumThreadCount);
		_Queue = new ParsedFileQueue<DocumentInfo>(_ThreadCount);
	}

	public string Title => query.DisplayName;

	public bool HasMoreThreads => _FinishedThreads < _ThreadCount;

	public MatchRecord[] Matches
	{
		get
		{
			lock (_Matches)
				return _Matches.ToArray();
		}
	}

	public SearchError[] Errors
	{
		get
		{
			lock (_Errors)
				return _Errors.ToArray();
		}
	}

	public void Cancel()
	{
		// EnqueueFiles polls _Canceled between nodes, and the queue is cancelled as well.
		_Canceled = true;
		_Queue.Cancel();
	}

	public bool IsSingleStepping
	{
		get => _IsSingleStepping;
		private set => _IsSingleStepping = value;
	}

	public void Start3(bool singleStep = false)
	{
		if (_Threads != null)
			throw new Exception("The search has already started");

		DocumentInfo[] files = _Provider.GetFileParts(_Root);
		foreach (DocumentInfo file in files)
			_Queue.Enqueue(file);

		Status = new StatusReport("Starting...", -1);
		if (singleStep)
			IsSingleStepping = true;

		_Threads = new Thread[_ThreadCount];
		for (int i = 0; i < _Threads.Length; i++)
		{
			_Threads[i] = new Thread(SearchThreadBody);
			_Threads[i].Start();
		}

		// For the whole workspace, a separate thread walks each container's tree. The initial
		// files go into visitedPaths so they are not queued twice, and that thread calls
		// CompleteAdding in a finally block, so the queue is closed even after an error.
		if (_Scope == TextSearchScope.EntireWorkspace)
		{
			var containers = _Provider.GetSourceFiles();
			var visitedPaths = files.Select(f => f.GetPath()).ToHashSet();
			_EnumerationThread = new Thread(() => EnumerateContainers(containers, visitedPaths));
			_EnumerationThread.Start();
			return;
		}

		// No more files follow for other scopes, so the queue is closed right after the initial
		// files.
		_Queue.CompleteAdding();
	}

	void EnumerateContainers(IDocumentContainer[] containers, HashSet<DocumentPath> visitedPaths)
	{
		try
		{
			foreach (IDocumentContainer container in containers)
			{
				try
				{
					EnqueueFiles(visitedPaths, container.Output);
				}
				catch (Exception ex)
				{
					ReportError(ex, container.Location);
				}
			}
		}
		catch (Exception ex)
		{
			ReportError(ex, default(DocumentPath));
		}
		finally
		{
			_Queue.CompleteAdding();
		}
	}

	void EnqueueFiles(HashSet<DocumentPath> visitedPaths, ITreeNode node)
	{
		if (_Canceled)
			return;

		DocumentPath path = node.Path;
		SearchFlags flags = node.Flags;
		// A node is queued only if its path is valid, its flags include IncludeHidden, it was not
		// among the initial files and the provider returns text for it. Its children are visited
		// only when its flags include Line, whether or not the node itself was queued.
		if (path.IsValid && (flags & SearchFlags.IncludeHidden) != 0 && !visitedPaths.Contains(path))
		{
			try
			{
				DocumentInfo file = _Provider.GetFile(path);
				if (file.Text != null)
				{
					_Queue.Add(file);
					Status = new StatusReport("Searching " + path.FullPath + "...", -1);
				}
			}
			catch (Exception ex)
			{
				ReportError(ex, path);
			}
		}

		if ((flags & SearchFlags.Line) != 0)
		{
			foreach (ITreeNode child in node.GetChildren(null).EnsureNotNull())
			{
				if (_Canceled)
					return;
				EnqueueFiles(visitedPaths, child);
			}
		}
	}

	void ReportError(Exception ex, DocumentPath path)
	{
		lock (_Errors)
			_Errors.Add(new SearchError { Exception = ex, Path = path });
	}

	void SearchThreadBody()
	{
		try
		{
			int lineLengthLimit = _Provider.LineLengthLimit;
			for (;;)
			{
				DocumentInfo file = _Queue.Take(int.MaxValue);
				if (file.Text == null)
					break;

				MatchRecord record = new MatchRecord { Path = file.GetPath() };
				try
				{
					SourceRange[] ranges = query.FindMatches(file.Text);
					if (!ranges.IsNullOrEmpty())
					{
						record.Ranges = ranges;
						// In single-step mode only ranges are kept, and SearchMatch lines are not
						// built.
						if (!IsSingleStepping)
							record.Matches = SearchMatch.FromRanges(file.Text, ranges, lineLengthLimit);

						MatchRecord matchToReport = null;
						EventHandler<StepEventArgs> handler = null;
						lock (_Matches)
						{
							_Matches.Add(record);
							// If a StepNext call is waiting and an unreported match now exists,
							// the match is claimed and the handler detached under the lock, then
							// invoked through the dispatcher outside it.
							if (_NextMatch < _Matches.Count && _PendingStepHandler != null)
							{
								matchToReport = _Matches[_NextMatch++];
								handler = _PendingStepHandler;
								_PendingStepHandler = null;
							}
						}

						if (handler != null && matchToReport != null)
							_Provider.Dispatcher.Async(() => handler(this, new StepEventArgs { DocumentPath = matchToReport.Path }), DispatchPriority.Normal);
					}
				}
				catch (Exception ex)
				{
					ReportError(ex, file.GetPath());
				}
			}
		}
		catch (Exception ex)
		{
			ReportError(ex, default(DocumentPath));
		}
		finally
		{
			// Interlocked.Increment lets exactly one thread, the last to finish, post
			// OnSearchCompleted, whether it ended normally or through an exception.
			if (Interlocked.Increment(ref _FinishedThreads) == _ThreadCount)
				_Provider.Dispatcher.Async(OnSearchCompleted, DispatchPriority.Normal);
		}
	}

	public void StepNext(DocumentPath currentPath, EventHandler<StepEventArgs> handler)
	{
		if (!IsSingleStepping)
			throw new Exception("This search operation is not configured for single-stepping");

		MatchRecord next = null;
		bool finished;
		lock (_Matches)
		{
			finished = !HasMoreThreads;
			next = _Matches.TryGet(_NextMatch);
			if (next != null)
				_NextMatch++;

			// The match for the file the caller is already on is skipped. With matches for A and
			// B, _NextMatch at 0 and currentPath A, both are taken, _NextMatch becomes 2 and B is
			// reported.
			if (next != null && next.Path == currentPath)
			{
				next = _Matches.TryGet(_NextMatch);
				if (next != null)
					_NextMatch++;
			}

			// With no match ready and workers still running, the handler waits for the next worker
			// match or for completion.
			if (next == null && !finished)
				_PendingStepHandler += handler;
		}

		if (next != null)
		{
			handler?.Invoke(this, new StepEventArgs { DocumentPath = next.Path });
		}
		else if (finished)
		{
			// Once all workers are done and the matches are used up, stepping wraps back to the
			// first match and marks it IsLast.
			_NextMatch = 0;
			handler?.Invoke(this, new StepEventArgs { DocumentPath = _Matches.TryGet(0)?.Path ?? default(DocumentPath), IsLast = true });
		}
	}

	void OnSearchCompleted()
	{
		// In single-step mode Matches is never filled in, so the count shown here is taken from
		// Ranges instead.
		if (_Canceled)
			Status = new StatusReport(StatusReportType.Warning, "The search has been canceled. Displaying incomplete results.", null);
		else
		{
			int errorCount, matchCount;
			lock (_Errors)
				errorCount = _Errors.Count;
			lock (_Matches)
				matchCount = _Matches.Sum(m => m.Matches?.Length ?? m.Ranges?.Length ?? 0);

			if (errorCount > 0)
				Status = new StatusReport(StatusReportType.Warning, string.Format("Found {0} matches. Some files could not be read.", matchCount), null);
			else if (matchCount == 0)
				Status = new StatusReport(StatusReportType.Success, "Could not find any matches.", null);
			else
				Status = new StatusReport(StatusReportType.Success, string.Format("Found {0} matches.", matchCount), null);
		}

		// A step handler still waiting is released with an empty path and IsLast set before
		// SearchCompleted is raised.
		EventHandler<StepEventArgs> pendingHandler = _PendingStepHandler;
		_PendingStepHandler = null;
		pendingHandler?.Invoke(this, new StepEventArgs { DocumentPath = default(DocumentPath), IsLast = true });

		SearchCompleted?.Invoke(this, EventArgs.Empty);
	}

	public class StepEventArgs : EventArgs
	{
		public DocumentPath DocumentPath;
		public bool IsLast;
	}
}
