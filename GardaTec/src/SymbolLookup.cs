/*
 * Resolves test-case symbol lookups and snippet positions to source locations and outline nodes,
 * and runs a name search over open documents, project trees and a symbol index. ExecuteLookups
 * first runs builders over local symbol sets. It then handles each language group with either a
 * temporary searcher or a scheduled indexing task whose signal it polls. Cases still without
 * results go to the debugger, and the collected locations are finally matched to outline nodes.
 * Workspace access is marshalled through ProductVersion.Invoke or Async, while waiting and node
 * matching stay on the calling thread. SymbolSearch schedules a SymbolSearchListener on
 * construction, and OpenSession reports documents and then waits for the listener's matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

internal static class SymbolLookup
{
	/// <summary>
	/// Building the SymbolSearch already records the open documents and may schedule indexing, so
	/// this call has effects before OpenSession is ever called.
	/// </summary>
	internal static IStateProvider CreateSearch(MainWorkspace workspace, FileInfoEntry entry)
	{
		return new SymbolSearch(workspace, entry);
	}

	/// <summary>
	/// An empty selection returns before any work. Cancellation after the symbol-set step throws
	/// OperationCanceledException. Inside the per-language loop below, cancellation returns
	/// quietly, so the debugger and snippet steps are skipped.
	/// </summary>
	internal static void ExecuteLookups(MainWorkspace workspace, TaskContext context, TestSelection selection)
	{
		if (selection.IsEmpty)
			return;

		ProcessSymbolSets(workspace, context, selection.Files, selection.Sections);

		if (context.WasCancelled())
			throw new OperationCanceledException();

		TestCase[] cases = selection.GetMatchingCases();
		// Cases are grouped by their LanguageID key; each group is looked up with one StartLookup call,
		// and a null key yields an empty LookupResult, so that group is skipped.
		foreach (IGrouping<string, TestCase> group in cases.GroupBy(c => c.LanguageID))
		{
			if (context != null && context.WasCancelled())
				return;

			LookupResult result = StartLookup(workspace, group.Key, group.ToArray());
			DocumentLookupTask waiter = result.waiter;
			if (waiter != null)
			{
				// Waits in 500 ms slices so indexing progress can be forwarded and cancellation
				// noticed between slices; the loop ends normally when DocumentLookupTask.Handle
				// sets completedSignal on a final index context.
				while (!waiter.completedSignal.WaitOne(500))
				{
					if (context != null)
					{
						// When CurrentSymbols or its Status is null, no progress is reported for
						// that slice.
						StatusReport status = workspace.navigator.CurrentSymbols?.Status;
						if (status != null)
							context.ReportProgress(new StatusReport("Indexing sources for AI lookups: " + status.Text, status.Progress));
					}

					if (context != null && context.WasCancelled())
					{
						// On cancellation the navigator call is marshalled through
						// ProductVersion.Async at normal priority, and the wait loop is left without
						// the task having signalled completion.
						workspace.ProductVersion.Async(() => workspace.navigator.CurrentSymbols?.WaitForCompletion(0), DispatchPriority.Normal);
						break;
					}
				}
			}
			else
			{
				// Also reached for a default LookupResult (null key or unknown language); both
				// fields are then null and the group is passed over.
				ISymbolLookupSearcher searcher = result.searcher;
				if (searcher != null)
				{
					try
					{
						searcher.Search(group.ToArray(), context);
					}
					finally
					{
						// Disposal is posted through ProductVersion.Async even if Search throws, so the
						// searcher is always released.
						workspace.ProductVersion.Async(new Action(searcher.Dispose), DispatchPriority.Normal);
					}
				}
			}
		}

		// Only cases that neither the searcher nor the indexing task filled go to the debugger,
		// and only while a debug session is active.
		TestCase[] unresolved = cases.ArrayWhere(c => !c.HasResults());
		if (unresolved.Length != 0 && workspace.debugger.IsActive)
			ResolveViaDebugger(workspace.debugger, unresolved, workspace.ProductVersion, context);

		// Locations from sections, cases and tags are merged; the same IsValid/IsResolved filter is applied
		// again inside ApplyResolvedSnippets, so callers may pass unfiltered arrays.
		SourceLocation2[] locations = selection.Sections.EnsureNotNull().SelectMany(s => s.GetLocations())
			.Concat(selection.Cases.EnsureNotNull().SelectMany(c => c.GetResults()))
			.Concat(selection.Tags ?? Array.Empty<SourceLocation2>())
			.Where(l => l.IsValid() && !l.IsResolved())
			.ToArray();
		if (locations.Length != 0)
			ApplyResolvedSnippets(workspace, context, locations);
	}

	/// <summary>
	/// Address resolution is started on the dispatcher thread, and the calling thread blocks until
	/// every deferred result completes or the context is cancelled. Each Completed handler rechecks
	/// all pending results, so whichever finishes last sets doneEvent.
	/// </summary>
	private static void ResolveViaDebugger(DebugSessionManager debugger, TestCase[] lookups, UiDispatcher dispatcher, TaskContext context)
	{
		var pendingLookups = new Dictionary<TestCase, IDeferredResult<AddressInfo>>();
		var doneEvent = new ManualResetEvent(false);

		dispatcher.Invoke(() =>
		{
			foreach (TestCase lookup in lookups)
			{
				// QualifiedName is preferred and Name is the fallback; a null RegisterProvider
				// gives no result, so that case is not registered.
				IDeferredResult<AddressInfo> result = ((DebuggerEvaluator)debugger.RegisterProvider)?.ResolveAddress(new AddressExpression.AddressText(lookup.QualifiedName ?? lookup.Name), true);
				if (result != null)
				{
					pendingLookups[lookup] = result;
					result.Completed += (sender, args) =>
					{
						if (pendingLookups.Values.All(r => r.IsCompleted))
							doneEvent.Set();
					};
				}
			}

			// Covers results that completed before their handler was attached and the case where
			// nothing was registered, since no Completed event would then set doneEvent.
			if (pendingLookups.Count == 0 || pendingLookups.Values.All(r => r.IsCompleted))
				doneEvent.Set();
			return true;
		});

		// The cancel callback sets the same event so WaitOne returns; the check after it tells
		// cancellation apart from normal completion.
		using (context.RegisterCancelCallback(() => doneEvent.Set(), false))
			doneEvent.WaitOne();

		if (context.WasCancelled())
			throw new OperationCanceledException();

		foreach (KeyValuePair<TestCase, IDeferredResult<AddressInfo>> pair in pendingLookups)
		{
			// Only DisassemblyBlock results produce a location; any other result leaves that case
			// without results.
			DisassemblyBlock block = pair.Value.Result as DisassemblyBlock;
			if (block != null)
				// The outline node at the location is resolved later, with the other locations of the lookup.
				pair.Key.AddResult(new SourceLocation2(block.Location.File, new SourceCoordinates(block.Location.ZeroBasedLine, int.MaxValue), null));
		}
	}

	/// <summary>
	/// CollectSymbols runs on the dispatcher and fills groupsByOwner; the returned builders then
	/// run one by one on the calling thread. A failing builder is reported and the next one still
	/// runs, but cancellation between builders throws.
	/// </summary>
	private static void ProcessSymbolSets(MainWorkspace workspace, TaskContext context, CodeEdit[] sourceFiles, LocalSymbolSet[] symbolSets)
	{
		IGrouping<DocumentPath, LocalSymbolSet>[] documentGroups = symbolSets.EnsureNotNull().GroupBy(s => s.Document).ToArray();
		var groupsByOwner = new Dictionary<IBatchLookupParser, List<FileSymbolSets>>();
		if (documentGroups.Length == 0)
			return;

		foreach (ILookupBuilder builder in workspace.ProductVersion.Invoke<ILookupBuilder[]>(() => CollectSymbols(workspace, sourceFiles, documentGroups, groupsByOwner)))
		{
			if (context.WasCancelled())
				throw new OperationCanceledException();

			try
			{
				builder.Run(context);
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(workspace, ex, "failed to process symbol lookup");
			}
		}
	}

	/// <summary>
	/// Each document group is opened as a snapshot. Any failure, including an invalid path or a
	/// null snapshot, turns that group into a RejectedSnippet instead of aborting the whole
	/// collection.
	/// </summary>
	private static ILookupBuilder[] CollectSymbols(MainWorkspace workspace, CodeEdit[] sourceFiles, IGrouping<DocumentPath, LocalSymbolSet>[] documentGroups, Dictionary<IBatchLookupParser, List<FileSymbolSets>> groupsByOwner)
	{
		var builders = new List<ILookupBuilder>();
		var rejected = new List<RejectedSnippet>();
		var snapshots = new Dictionary<DocumentPath, FileSnapshot>();
		IndexSettings settings;

		foreach (IGrouping<DocumentPath, LocalSymbolSet> group in documentGroups)
		{
			try
			{
				if (!group.Key.IsValid)
					throw new Exception("Missing/invalid source file");

				FileSnapshot snapshot = workspace.LanguageSystem.OpenOutline(group.Key, true, default(DocumentPath), out settings, null);
				snapshots[group.Key] = snapshot;
				if (snapshot == null)
					throw new Exception("Could not get a snapshot for " + group.Key.ToString());

				// Snapshots whose Parser is a IBatchLookupParser are batched per owner; all others get a standalone
				// OutlineBuilder.
				IBatchLookupParser owner = snapshot.Parser as IBatchLookupParser;
				if (owner != null)
					groupsByOwner.GetOrInsertNew(owner).Add(new FileSymbolSets(group.Key, group.ToArray(), snapshot));
				else
				{
					ILookupBuilder builder = OutlineBuilder.Create(snapshot, group.ToArray());
					if (builder != null)
						builders.Add(builder);
				}
			}
			catch (Exception ex)
			{
				rejected.Add(new RejectedSnippet(group, ex));
			}
		}

		if (groupsByOwner.Count > 0)
		{
			// The size of the biggest owner batch picks which owner later receives the rejected
			// groups.
			int largestGroup = groupsByOwner.Max(p => p.Value.Count);
			var filesByPath = new Dictionary<DocumentPath, LookupFile>();
			// Edited source files get a LookupFile with their edit attached; a snapshot already
			// opened for the same path is reused and taken out of snapshots rather than opened
			// again.
			foreach (CodeEdit edit in sourceFiles ?? Array.Empty<CodeEdit>())
			{
				DocumentPath path = edit?.FilePath ?? default(DocumentPath);
				if (path.IsValid)
				{
					FileSnapshot snapshot;
					if (snapshots.TryGetValue(path, out snapshot))
						snapshots.Remove(path);
					else
						snapshot = workspace.LanguageSystem.OpenOutline(path, true, default(DocumentPath), out settings, null);
					filesByPath[path] = new LookupFile(snapshot, edit);
				}
			}

			// Snapshots not covered by an edit are added with a default CodeEdit, so every batched
			// parser sees the same complete file map.
			foreach (KeyValuePair<DocumentPath, FileSnapshot> pair in snapshots)
			{
				if (!filesByPath.ContainsKey(pair.Key))
					filesByPath[pair.Key] = new LookupFile(pair.Value, default(CodeEdit));
			}

			foreach (KeyValuePair<IBatchLookupParser, List<FileSymbolSets>> pair in groupsByOwner)
			{
				// Example: owner A has 3 files and owner B has 1, so the rejected groups are
				// appended to A with a default path and a null snapshot. Clear ensures they are
				// added only once, so with a tie only the first owner enumerated gets them. With
				// no owners at all, rejected groups are not passed on.
				if (rejected.Count > 0 && pair.Value.Count == largestGroup)
				{
					pair.Value.AddRange(rejected.Select(r => new FileSymbolSets(default(DocumentPath), r.Snippets.ToArray(), null)));
					rejected.Clear();
				}

				ILookupBuilder builder = pair.Key.CreateLookupBuilder(new BatchLookupFiles(filesByPath), pair.Value.ToArray());
				if (builder != null)
					builders.Add(builder);
			}
		}

		return builders.ToArray();
	}

	private static LookupResult StartLookup(MainWorkspace workspace, string name, TestCase[] sources)
	{
		// A case group with a null LanguageID yields an empty result without touching the
		// dispatcher.
		if (name == null)
			return default(LookupResult);
		return workspace.ProductVersion.Invoke<LookupResult>(() => Lookup(workspace, name, sources));
	}

	/// <summary>
	/// Runs on the dispatcher. Unknown language IDs give an empty result. Temporary settings that
	/// can create a searcher are searched directly; all others schedule a DocumentLookupTask whose
	/// signal ExecuteLookups waits on.
	/// </summary>
	private static LookupResult Lookup(MainWorkspace workspace, string name, TestCase[] sources)
	{
		IndexSettings settings = workspace.LanguageSystem.GetSourceByLanguageId(name);
		if (settings == null)
			return default(LookupResult);

		ITemporaryIndexSettings provider = settings as ITemporaryIndexSettings;
		if (provider != null)
		{
			ISymbolLookupSearcher searcher = provider.CreateSearcher();
			if (searcher != null)
				return new LookupResult { searcher = searcher };
		}

		var task = new DocumentLookupTask(workspace, sources);
		workspace.navigator.ScheduleIndexing(settings, task);
		return new LookupResult { waiter = task };
	}

	/// <summary>
	/// Also called at the end of ExecuteLookups with merged arrays. An empty or fully filtered
	/// input returns before any dispatcher call.
	/// </summary>
	public static void ApplyResolvedSnippets(MainWorkspace workspace, TaskContext context, SourceLocation2[] locations)
	{
		// Locations are grouped by Path so each document's outline is opened once, on the
		// dispatcher, while node matching runs on the calling thread.
		SourceLocationGroup[] groups = locations.Where(l => l.IsValid() && !l.IsResolved())
			.GroupBy(l => l.Path)
			.Select(g => new SourceLocationGroup(g.Key, g.ToArray()))
			.ToArray();
		if (groups.IsNullOrEmpty())
			return;

		// All outlines are opened in a single dispatcher call before any matching, so
		// AttachSymbols always finds its snapshot loaded.
		workspace.ProductVersion.Invoke(() =>
		{
			foreach (SourceLocationGroup group in groups)
				group.LoadSnapshot(workspace);
			return true;
		});

		foreach (SourceLocationGroup group in groups)
			group.AttachSymbols(context);
	}

	private record struct RejectedSnippet(IGrouping<DocumentPath, LocalSymbolSet> Snippets, Exception Exception);

	/// <summary>
	/// Receives index contexts from the navigator but acts only on the final one. It stores the
	/// index and the short-name matches and sets resultsReady, which OpenSession polls.
	/// </summary>
	private class SymbolSearchListener : IMessageSink, IDisposable
	{
		private SymbolSearch search;
		private bool closed;
		private readonly FileInfoEntry entry;
		public readonly ManualResetEvent resultsReady = new ManualResetEvent(false);

		public SymbolSearchListener(SymbolSearch search, FileInfoEntry entry)
		{
			this.search = search;
			this.entry = entry;
		}

		public event TypedEventHandler<IMessageSink, EventArgs> Closed;

		public INameFormatter Results { get; private set; }

		public ReferenceNode[] Matches { get; private set; }

		public void Dispose()
		{
		}

		public void Handle(IndexContext context)
		{
			if (!context.IsFinal)
				return;

			context.SetStatus(new StatusReport("Searching symbols...", -1d));
			Results = context.Index;
			// SearchByShortName is called with MaxResults as its limit, and OpenSession treats more than
			// MaxResults matches as truncated.
			Matches = context.operation.SearchByShortName(entry.Name, search.MaxResults);
			resultsReady.Set();
		}

		/// <summary>
		/// Called from both OpenSession's finally and SymbolSearch.Dispose, so Closed can be raised
		/// more than once.
		/// </summary>
		internal void RaiseFinished()
		{
			closed = true;
			Closed?.Invoke(this, EventArgs.Empty);
		}
	}

	private class SymbolSearch : IStateProvider, IDisposable
	{
		private MainWorkspace mainWorkspace;
		private FileInfoEntry entry;
		private IDocumentContainer[] containers;
		private readonly SymbolSearchListener listener;
		public readonly int MaxResults;
		private int reportedCount;
		private IndexSettings indexSettings;
		/// <summary>
		/// Captured once in the constructor; documents opened later are treated as closed by
		/// ScanNode and reported without the open flag.
		/// </summary>
		private HashSet<DocumentPath> openDocuments = new HashSet<DocumentPath>();

		public SymbolSearch(MainWorkspace workspace, FileInfoEntry entry)
		{
			mainWorkspace = workspace;
			this.entry = entry;
			MaxResults = mainWorkspace.navigator.MaxResultsPerQuery;
			containers = workspace.workspace.ProjectObjects;
			foreach (DocumentInfo2 doc in mainWorkspace.documents.AllUserVisibleDocuments)
				openDocuments.Add(doc.FullPath);

			// The listener exists only for Write access with a non-empty name, and only when the
			// active document's model is an IDocumentSession with non-null Context4. Otherwise
			// listener stays null and OpenSession skips the index wait.
			if (entry.IsSet(AccessKind.Write) && !string.IsNullOrEmpty(entry.Name))
			{
				IDocumentSession session = (mainWorkspace.activeDocument.Value as DocumentPresenter)?.DocumentModel as IDocumentSession;
				indexSettings = session?.Context4;
				if (indexSettings != null)
					workspace.navigator.ScheduleIndexing(indexSettings, listener = new SymbolSearchListener(this, entry));
			}
		}

		public event Action<SymbolReferences> StateChanged;

		/// <summary>
		/// HasValue marks a truncated result. It is true when reportedCount has reached MaxResults,
		/// or when the listener returned more matches than that. Example: with MaxResults 50 and 50
		/// documents already reported, HasValue is true before the index matches are added.
		/// </summary>
		public ResultEntry OpenSession(CancelFlag cancel)
		{
			ResultEntry result;
			try
			{
				if (entry.IsSet(AccessKind.Read))
				{
					// ReportDocument does not check the limit, so the open documents alone can
					// push reportedCount beyond MaxResults; ScanNode then stops right away.
					foreach (DocumentPath path in openDocuments)
						ReportDocument(path, true);

					if (!string.IsNullOrEmpty(entry.Name))
					{
						foreach (IDocumentContainer container in containers)
							ScanNode(container.Output, cancel);
					}
				}

				int limit = MaxResults;
				result = default(ResultEntry);
				result.HasValue = reportedCount >= limit;

				if (listener != null)
				{
					// Polls resultsReady in 100 ms slices; with a null cancel flag it waits until
					// the listener delivers, and on cancellation it leaves without reporting
					// matches.
					while (cancel == null || !cancel.WasCancelled())
					{
						if (listener.resultsReady.WaitOne(100))
						{
							ReferenceNode[] matches = listener.Matches ?? Array.Empty<ReferenceNode>();
							if (matches.Length > limit)
								result.HasValue = true;

							foreach (ReferenceNode match in matches)
							{
								StateChanged?.Invoke(new SymbolReferences.SymbolReference2(match.GetName(), listener.Results, indexSettings?.GetLanguageID()));
								reportedCount++;
							}
							break;
						}
					}
				}
			}
			finally
			{
				listener?.RaiseFinished();
			}
			return result;
		}

		/// <summary>
		/// Matching is a case-insensitive substring test on the file name, e.g. name "lookup"
		/// matches "SymbolLookup.cs". An empty name reports every valid path.
		/// </summary>
		private void ReportDocument(DocumentPath path, bool isOpen)
		{
			if (!path.IsValid)
				return;

			if (!string.IsNullOrEmpty(entry.Name) && path.FileName.IndexOf(entry.Name, StringComparison.OrdinalIgnoreCase) < 0)
				return;

			StateChanged?.Invoke(new SymbolReferences.DocumentTarget(path, isOpen));
			reportedCount++;
		}

		/// <summary>
		/// Depth-first walk over a project tree. A node with a valid path and the IncludeHidden
		/// flag that is not an open document is reported as closed and not descended. Children are
		/// visited only for nodes with the Line flag. An exception while enumerating or scanning
		/// children ends that subtree silently.
		/// </summary>
		private void ScanNode(ITreeNode node, CancelFlag cancel)
		{
			if (ShouldStop(cancel))
				return;

			DocumentPath path = node.Path;
			SearchFlags flags = node.Flags;
			if (path.IsValid && (flags & SearchFlags.IncludeHidden) != 0 && !openDocuments.Contains(path))
			{
				ReportDocument(path, false);
				return;
			}

			if ((flags & SearchFlags.Line) != 0)
			{
				try
				{
					foreach (ITreeNode child in node.GetChildren(null).EnsureNotNull())
					{
						if (ShouldStop(cancel))
							return;
						ScanNode(child, cancel);
					}
				}
				catch
				{
				}
			}
		}

		private bool ShouldStop(CancelFlag cancel)
		{
			return cancel.WasCancelled() || reportedCount >= MaxResults;
		}

		public void Dispose()
		{
			listener?.RaiseFinished();
		}
	}

	/// <summary>
	/// Scheduled by Lookup for languages without a temporary searcher. Handle runs when indexing
	/// delivers a context and fills results directly into the TestCase objects that ExecuteLookups
	/// later reads.
	/// </summary>
	private class DocumentLookupTask : IMessageSink, IDisposable
	{
		private const int SkipChildrenFlag = 4;

		private MainWorkspace workspace;
		private TestCase[] lookups;
		public ManualResetEvent completedSignal = new ManualResetEvent(false);

		public DocumentLookupTask(MainWorkspace workspace, TestCase[] lookups)
		{
			this.workspace = workspace;
			this.lookups = lookups;
		}

		public event TypedEventHandler<IMessageSink, EventArgs> Closed;

		public void Dispose()
		{
		}

		public void Handle(IndexContext context)
		{
			if (!context.IsFinal)
				return;

			// Only Symbol and Type lookups are handled here; other kinds stay without results and
			// may fall through to the debugger.
			foreach (TestCase lookup in lookups)
			{
				if (lookup.GetKind() == SymbolLookupKind.Symbol || lookup.GetKind() == SymbolLookupKind.Type)
				{
					IndexableName name;
					// A valid symbol ID is used directly; otherwise the short name must resolve to
					// a single candidate.
					if (lookup.GetSymbolID().IsValid)
						name = IndexableName.FromKey(lookup.GetSymbolID());
					else
					{
						string symbolName = lookup.Name;
						if (symbolName == null)
							continue;

						ReferenceItem[] candidates = context.operation.FindByShortName(symbolName, int.MaxValue);
						// With several candidates, those whose name passes IsNamespace are dropped; the
						// name is used only if exactly one remains.
						if (candidates != null && candidates.Length > 1)
							candidates = candidates.ArrayWhere(c => !((ReferenceNode)c).GetName().IsNamespace());
						if (candidates == null || candidates.Length != 1)
							continue;

						name = ((ReferenceNode)candidates[0]).GetName();
					}

					// The files the index lists for the name are tried in order; the first one
					// whose outline has a matching node adds one result and ends the search. A
					// failing file is reported and the next one is tried.
					foreach (DocumentPath path in context.operation.GetSymbolFiles(name) ?? Array.Empty<DocumentPath>())
					{
						try
						{
							DocumentInfo info = context.Options.GetDocument(path);
							WrappedSemanticOutline outline = WrappedSemanticOutline.Wrap(context.ComputeOutline(info.Text));
							RootedSemanticOutlineNode node = FindNode(outline.TopLevelNodes, name);
							if (node != null)
							{
								DocumentPath actualPath = context.Options.GetCanonicalPath(path);
								lookup.AddResult(new SourceLocation2(actualPath, node.PrimaryLocation, node.ToLookup()));
								break;
							}
						}
						catch (Exception ex)
						{
							ErrorReporter.ReportException(workspace, ex, "failed to lookup " + name.ToString());
						}
					}
				}
			}

			// Set only after every case was handled, which releases the wait loop in
			// ExecuteLookups; non-final contexts return above without setting it.
			completedSignal.Set();
		}

		/// <summary>
		/// Pre-order depth-first search returning the first node whose computed name has the same
		/// components as name. Children are skipped for nodes whose flags contain the
		/// SkipChildrenFlag bit. nodeName is reused through ref for each node.
		/// </summary>
		private RootedSemanticOutlineNode FindNode(RootedOutlineNodeCollection nodes, IndexableName name)
		{
			if (nodes == null)
				return null;

			IndexableName nodeName = default(IndexableName);
			foreach (RootedSemanticOutlineNode node in nodes.AllNodes)
			{
				// Names with a zero UsedComponentCount are never matched.
				if (node.ComputeIndexableName(ref nodeName) && nodeName.UsedComponentCount > 0 && IndexableName.HaveSameComponents(nodeName, name))
					return node;

				if (((int)node.Flags & SkipChildrenFlag) == 0)
				{
					RootedSemanticOutlineNode found = FindNode(node.ChildNodes, name);
					if (found != null)
						return found;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Holds one document's unresolved locations. LoadSnapshot must run first, on the dispatcher,
	/// because AttachSymbols reads the snapshot field on the calling thread.
	/// </summary>
	public class SourceLocationGroup
	{
		private DocumentPath path;
		private SourceLocation2[] locations;
		private FileSnapshot snapshot;

		public SourceLocationGroup(DocumentPath path, SourceLocation2[] locations)
		{
			this.path = path;
			this.locations = locations;
		}

		internal void LoadSnapshot(MainWorkspace workspace)
		{
			IndexSettings settings;
			snapshot = workspace.LanguageSystem.OpenOutline(path, true, default(DocumentPath), out settings, null);
		}

		internal void AttachSymbols(CancelFlag cancel)
		{
			WrappedSemanticOutline outline = snapshot.GetOutline(cancel);
			foreach (SourceLocation2 location in locations)
			{
				// A location with no covering node stays unresolved; only a debug log line is
				// written.
				RootedSemanticOutlineNode node = outline.LocateInnermostCoveringNode(location.Position);
				if (node != null)
				{
					ResolvedReference2 reference = new ResolvedReference2(path, node.ToLookup());
					location.SetResolved(reference);
				}
				else
					DebugLog.Write("Maybe, attach errors like 'nearest node is xxx'");
			}
		}
	}

	/// <summary>
	/// Lookup sets at most one field; a default value has both null, and ExecuteLookups then does
	/// nothing for that group.
	/// </summary>
	private struct LookupResult
	{
		public ISymbolLookupSearcher searcher;
		public DocumentLookupTask waiter;
	}
}
