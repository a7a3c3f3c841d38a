/*
 * Builds a symbol index for one language in the background. StartIndexing resolves the index and
 * starts a thread that opens a session and a writer, collects the documents that are not current,
 * and starts a pool of parse threads. These threads pull paths from a shared queue, compute
 * semantic outlines and push them to a second queue, which the indexing thread drains into the
 * writer. Errors are gathered as warnings under a lock, and a shared cancel flag stops collection,
 * parsing and the parser itself. Completion is posted to the index service's dispatcher, which
 * sets the final Status and raises IndexingCompleted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Dravidor.Core;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

internal class IndexBuilder : ISymbolSet {
    private readonly ParsedFileQueue<ParsedFile> parsedFiles;
    private readonly SymbolIndexService indexService;
    protected readonly DocumentLanguageService.ExtensionMatcher parserHost;
    private Thread[] parseThreads;
    private Thread indexingThread;
    /// <summary>
    /// Number of parse threads still running; the last one to finish completes parsedFiles so the
    /// consumer loop in UpdateIndex can end.
    /// </summary>
    private int activeParseThreads;
    /// <summary>
    /// Shared cancel flag, read by the indexing thread, by every parse thread and, through
    /// CancelCheck, by the outline parser.
    /// </summary>
    private bool cancelRequested;
    private bool isStarted;
    private IndexOperation operation;
    private readonly IndexSettings settings;
    /// <summary>
    /// Set when an error is reported without a valid document path; this turns the final status
    /// from a warning into an error.
    /// </summary>
    private bool hasFatalError;
    public INameFormatter Index => parserHost.Language.GetNameFormatter();
    protected bool CancelRequested { get => cancelRequested; private set => cancelRequested = value; }
    /// <summary>
    /// Sets the flag, notifies the operation if one is open, and cancels parsedFiles, so both the
    /// queue and the parser see the request.
    /// </summary>
    public void RequestCancel() {
        CancelRequested = true;
        operation?.NotifyCancelled();
        parsedFiles.Cancel();
    }
    public bool IsStarted { get => isStarted; private set => isStarted = value; }
    /// <summary>
    /// Requests cancellation, then waits up to the given time for the indexing thread. Returns true
    /// without waiting when milliseconds is zero or negative, or when no thread was started;
    /// otherwise returns the result of Join.
    /// </summary>
    public bool WaitForCompletion(int milliseconds) {
        IsStarted = true;
        RequestCancel();
        if (milliseconds > 0)
            return indexingThread?.Join(milliseconds) ?? true;
        return true;
    }
    private readonly DocumentQueue pendingDocuments = new DocumentQueue();
    private StatusReport status = new StatusReport("Starting...", -1);
    private List<IndexWarning> warnings = new List<IndexWarning>();
    public IndexBuilder(SymbolIndexService indexService, DocumentLanguageService.ExtensionMatcher parserHost, IndexSettings settings) {
        parsedFiles = new ParsedFileQueue<ParsedFile>(indexService.ParallelThreadCount);
        this.indexService = indexService;
        this.parserHost = parserHost;
        this.settings = settings;
    }
    /// <summary>
    /// Runs only once per instance: a second call throws while operation is set. If resolving the
    /// index or starting the thread fails, Status records the exception and the exception is
    /// rethrown.
    /// </summary>
    public void StartIndexing(string indexName) {
        if (operation != null)
            throw new Exception("The search operation has already been started");
        try {
            SymbolIndexService.DocumentLookup lookup;
            IDocumentContainer[] roots;
            operation = indexService.ResolveIndex(parserHost.Language.GetNameFormatter().GetLanguageKey(), out lookup, out roots, indexName);
            indexingThread = new Thread(() => RunIndexing(roots, lookup));
            indexingThread.Start();
        } catch (Exception ex) {
            Status = new StatusReport(ex);
            throw;
        }
    }
    public StatusReport Status {
        get => status;
        protected set => status = value;
    }
    public IndexSettings Settings => settings;
    public event System.Action<IndexBuilder, IndexContext> IndexingStateChanged;
    public event System.Action<IndexBuilder> IndexingCompleted;
    /// <summary>
    /// Runs on the indexing thread. IndexingStateChanged fires twice, first with isFinal false
    /// before the update and then with true after it. A null writer skips the update. An
    /// OperationCanceledException from UpdateIndex is reported like any other failure, with no
    /// path, and so marks the run as failed. The finally block posts OnIndexingFinished to the
    /// dispatcher in every case.
    /// </summary>
    private void RunIndexing(IDocumentContainer[] roots, SymbolIndexService.DocumentLookup lookup) {
        try {
            using (IndexSession session = operation.OpenSession()) {
                Status = new StatusReport("Loading index...", -1);
                IndexingStateChanged?.Invoke(this, new LoadingIndexContext(this, session, lookup, false));
                Status = new StatusReport("Updating index...", -1);
                using (IndexWriter writer = session.OpenWriter())
                    if (writer != null) {
                        UpdateIndex(writer, roots, lookup);
                        writer.RecordSettings(parserHost.Settings);
                    }
                Status = new StatusReport("Reading index...", -1);
                IndexingStateChanged?.Invoke(this, new LoadingIndexContext(this, session, lookup, true));
            }
        } catch (Exception e) {
            ReportError(e, default(DocumentPath));
        } finally {
            indexService.dispatcher.Async(OnIndexingFinished, default(DispatchPriority));
        }
    }
    /// <summary>
    /// Passed as a callback to the status report; each warning becomes a banner line with its path,
    /// followed by its exception chain.
    /// </summary>
    private string FormatWarnings() {
        lock (warnings) {
            StringBuilder sb = new StringBuilder();
            foreach (var item in warnings) {
                sb.AppendLine($"##########################{item.Path}##########################");
                sb.AppendLine(StatusReport.FormatExceptionChain(item.Error, null));
            }
            return sb.ToString();
        }
    }
    /// <summary>
    /// Runs on the dispatcher after the indexing thread ends and disposes the operation. Status
    /// becomes null when there are no warnings. It becomes a warning report when every warning had
    /// a valid path, and an error report when any warning lacked one.
    /// </summary>
    private void OnIndexingFinished() {
        DisposeHelper.Dispose(ref operation);
        try {
            int num;
            lock (warnings) {
                num = warnings.Count;
            }
            if (num == 0)
                Status = null;
            else if (!hasFatalError)
                Status = new StatusReport(StatusReportType.Warning, $"Indexing encountered {num} warnings", FormatWarnings);
            else
                Status = new StatusReport(StatusReportType.Error, "Indexing failed", FormatWarnings);
        } catch {
        }
        IndexingCompleted?.Invoke(this);
    }
    /// <summary>
    /// If the writer knows its documents, only those are rechecked against the lookup; otherwise
    /// the project roots are walked. A root that fails is reported and skipped.
    /// </summary>
    private void UpdateIndex(IndexWriter writer, IDocumentContainer[] roots, SymbolIndexService.DocumentLookup lookup) {
        Status = new StatusReport("Building source file list...", -1);
        DocumentPath[] documentPathArray = writer.GetKnownDocuments();
        if (documentPathArray != null) {
            for (int index = 0; index < documentPathArray.Length; ++index) {
                DocumentPath documentPath = documentPathArray[index];
                DocumentRecord record = lookup.GetFileInfo(documentPath);
                if (!writer.IsCurrent(record))
                    pendingDocuments.Enqueue(documentPath);
            }
        } else {
            for (int index = 0; index < roots.Length; ++index) {
                try {
                    CollectSourceFiles(roots[index].Output, writer, lookup);
                } catch (Exception ex) {
                    ReportError(ex, roots[index].Location);
                }
            }
        }
        if (CancelRequested)
            throw new OperationCanceledException();
        // Collection is over at this point, so the queue is closed before parsing starts; with
        // nothing pending, the method returns without starting any threads.
        pendingDocuments.MarkCompleted();
        int num = pendingDocuments.Count;
        if (num == 0)
            return;
        parseThreads = new Thread[indexService.ParallelThreadCount];
        for (int index = 0; index < parseThreads.Length; ++index) {
            parseThreads[index] = new Thread(() => ParseFiles(lookup));
            // The counter is raised before each Start, so a thread that finishes at once cannot
            // bring it to zero and complete parsedFiles while other threads have yet to start.
            Interlocked.Increment(ref activeParseThreads);
            parseThreads[index].Start();
        }
        int parsedCount = 0;
        // Drains parsed outlines on this thread. Workers only add entries with a non-null outline,
        // so an entry with a null Outline signals that parsedFiles has no more. Progress is shown
        // before each file: with 10 pending, the first file reports 0 of 10 and the last reports 9
        // of 10.
        while (true) {
            ParsedFile parsedFile = parsedFiles.Take(int.MaxValue);
            if (parsedFile.Outline == null)
                break;
            Status = new StatusReport("Parsing " + parsedFile.Document.Path.FileName + "...", parsedCount, num);
            using (FileIndex fileIndex = writer.BeginDocument(parsedFile.Document)) {
                if (fileIndex != null) {
                    // A failure while adding symbols is recorded as a warning, and the file is
                    // still committed with whatever was added.
                    try {
                        AddNodes(fileIndex, parsedFile.Outline.TopLevelNodes);
                    } catch (Exception ex) {
                        ReportError(ex, parsedFile.Document.Path);
                    }
                    fileIndex.Commit();
                }
            }
            parsedCount++;
        }
    }
    /// <summary>
    /// Adds every node whose name computes with at least one component, reusing one name value
    /// across iterations; children of nodes flagged StubOutline are not visited.
    /// </summary>
    private static void AddNodes(FileIndex fileIndex, ISemanticOutlineNode[] nodes) {
        if (nodes == null)
            return;
        IndexableName name = default(IndexableName);
        foreach (ISemanticOutlineNode semanticOutlineNode in nodes) {
            if (semanticOutlineNode.ComputeIndexableName(ref name) && name.UsedComponentCount > 0)
                fileIndex.AddSymbol(name, default(IndexEntryKind));
            if ((semanticOutlineNode.Flags & EditorExtensionFlags.StubOutline) == EditorExtensionFlags.None)
                AddNodes(fileIndex, semanticOutlineNode.ChildNodes);
        }
    }
    /// <summary>
    /// Parses text with the host language and passes a CancelCheck, so a pending cancellation
    /// reaches the parser; called from parse threads and from LoadingIndexContext.
    /// </summary>
    protected IReconstructedSemanticOutline ComputeOutline(string text) {
        return ((ISemanticOutlineParser)parserHost.Language).ComputeSemanticOutline(new ITraceSource(text, parserHost), new CancelCheck(this));
    }
    /// <summary>
    /// Parse thread body: takes paths until the queue yields none, and throws on cancellation,
    /// which is then reported without a path. A failure on one file is reported with that file's
    /// path and the loop continues. Null outlines are dropped.
    /// </summary>
    private void ParseFiles(SymbolIndexService.DocumentLookup lookup) {
        try {
            while (true) {
                DocumentPath documentPath;
                if (!pendingDocuments.TryDequeue(out documentPath))
                    break;
                if (CancelRequested)
                    throw new OperationCanceledException();
                try {
                    DocumentInfo documentInfo = lookup.GetDocument(documentPath);
                    IReconstructedSemanticOutline reconstructedSemanticOutline = ComputeOutline(documentInfo.Text);
                    if (reconstructedSemanticOutline != null)
                        parsedFiles.Add(new ParsedFile {
                            Document = documentInfo.Record,
                            Outline = reconstructedSemanticOutline
                        });
                } catch (Exception ex) {
                    ReportError(ex, documentPath);
                }
            }
        } catch (Exception ex) {
            ReportError(ex, default(DocumentPath));
        } finally {
            // The last thread to exit, by any route, completes parsedFiles.
            if (Interlocked.Decrement(ref activeParseThreads) == 0)
                parsedFiles.CompleteAdding();
        }
    }
    /// <summary>
    /// Appends under the lock because parse threads, the indexing thread and contexts all report
    /// here; every error is also sent to ErrorReporter.
    /// </summary>
    protected void ReportError(Exception error, DocumentPath path) {
        lock (warnings) {
            if (!path.IsValid)
                hasFatalError = true;
            warnings.Add(new IndexWarning(error, path));
        }
        ErrorReporter.ReportException(indexService, error, "failed to parse " + path.ToString());
    }
    /// <summary>
    /// Walks the tree recursively. A node with a valid path and IncludeHidden set counts as a file,
    /// and it is queued when its extension matches and the writer's record is not current.
    /// Otherwise, a node with Line set is descended into. Errors are reported per node and the walk
    /// goes on; cancellation stops it quietly.
    /// </summary>
    private void CollectSourceFiles(ITreeNode node, IndexWriter writer, SymbolIndexService.DocumentLookup lookup) {
        if (CancelRequested)
            return;
        DocumentPath path = node.Path;
        SearchFlags flags = node.Flags;
        if (path.IsValid && (flags & SearchFlags.IncludeHidden) != 0) {
            try {
                if (parserHost.MatchesExtension(path) && !writer.IsCurrent(lookup.GetFileInfo(path)))
                    pendingDocuments.Enqueue(path);
            } catch (Exception ex) {
                ReportError(ex, path);
            }
        } else if ((flags & SearchFlags.Line) != 0) {
            try {
                foreach (ITreeNode child in DataExtensions.EnsureNotNull<ITreeNode>(node.GetChildren(null))) {
                    if (CancelRequested)
                        return;
                    CollectSourceFiles(child, writer, lookup);
                }
            } catch (Exception ex) {
                ReportError(ex, path);
            }
        }
    }
    /// <summary>
    /// Passes the session and lookup to IndexingStateChanged listeners, and routes their status,
    /// errors and parsing back to the builder.
    /// </summary>
    private class LoadingIndexContext : IndexContext {
        private readonly IndexBuilder owner;

        public LoadingIndexContext(IndexBuilder owner, IndexSession session, SymbolIndexService.DocumentLookup lookup, bool isFinal)
            : base(session, lookup, isFinal) {
            this.owner = owner;
        }

        public override INameFormatter Index => owner.Index;

        public override IReconstructedSemanticOutline ComputeOutline(string text) => owner.ComputeOutline(text);

        public override void SetStatus(StatusReport report) => owner.Status = report;

        public override void ReportError(Exception error, DocumentPath path) => owner.ReportError(error, path);
    }

    private struct IndexWarning {
        public readonly Exception Error;
        public readonly DocumentPath Path;

        public IndexWarning(Exception error, DocumentPath path) {
            Error = error;
            Path = path;
        }
    }

    /// <summary>
    /// Lets the parser poll the builder's cancel flag.
    /// </summary>
    private class CancelCheck : CancelFlag {
        private IndexBuilder owner;

        public CancelCheck(IndexBuilder owner) {
            this.owner = owner;
        }

        public bool IsCancelled => owner.CancelRequested;

        public bool WasCancelled() => owner.CancelRequested;
    }

    /// <summary>
    /// Item of parsedFiles; a default instance has a null Outline.
    /// </summary>
    private struct ParsedFile {
        public DocumentRecord Document;
        public IReconstructedSemanticOutline Outline;
    }
}
