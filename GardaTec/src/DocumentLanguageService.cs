/*
 * Maps source documents to language drivers and keeps one SourceDocument session per path. At
 * construction it enumerates the registered driver factories, wraps each in a LanguageDriverEntry
 * that stores its position in the list, and ranks file extensions by probing-rule score; the
 * drivers themselves are created only when GetDriver is first called. CreateDocumentState builds a
 * session when the host opens an editor and picks a driver from hashed pre-parse metadata, or else
 * from the extension, the first line of text or project symbol resolution. It then attaches a
 * backend and stores the session by path, and GetOrOpenSession, RemoveSession and MoveSession keep
 * that map current. Parse and reparse jobs run on two RecordingTask queues and finish through the
 * UI dispatcher, while a dispatcher timer ticks adaptive reparsing of the active session.
 */
#nullable disable
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework;
using Dravidor.IDE.Framework.DocumentSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

public class DocumentLanguageService : SearchBase, ISourceResolver
{
    readonly DocumentManager documentManager;
    readonly ProjectWorkspace projectWorkspace;
    internal readonly MainWorkspace hostServices;
    public readonly PreferenceStore<LanguageSystemSettings> settingsProvider;
    readonly NodeStore nodeStore;
    /// <summary>
    /// Stays null until OnWorkspaceRefreshed first runs, which EnsureInitialized checks for; each
    /// workspace refresh replaces it.
    /// </summary>
    PollTimer refreshTimer;
    public readonly LanguageSettingsTracker semanticOutlineHost;
    /// <summary>
    /// Holds the most recently started parse job. StartParse releases the previous job when a new
    /// one arrives, and a completion callback clears this field only if it still refers to its own
    /// job.
    /// </summary>
    IReleasable pendingParse;
    /// <summary>
    /// Each GetFlags call on this listener raises SettingsChanged and reports Enabled.
    /// </summary>
    public readonly IFlagsProvider RefreshListener;

    /// <summary>
    /// The timer ticks adaptive reparsing on this session only; RemoveSession clears it when this
    /// session is removed.
    /// </summary>
    internal SourceDocument ActiveSession { get; set; }

    /// <summary>
    /// Returns the existing session for the path if there is one. Otherwise it opens the document
    /// only when the slot includes Primary, so PaneSlot.None (as OpenOutline passes) yields null
    /// for a path with no session.
    /// </summary>
    internal SourceDocument GetOrOpenSession(DocumentPath path, PaneSlot slot)
    {
        if (sessionsByPath.TryGetValue(path, out var session))
            return session;

        if ((slot & PaneSlot.Primary) != 0)
        {
            var kind = DocumentKind.Open;
            // Secondary together with Primary also activates the document; Secondary alone opens
            // nothing.
            if ((slot & PaneSlot.Secondary) != 0)
                kind |= DocumentKind.Activate;
            OpenDocumentSession(path, kind);
            // Opening is expected to register the session synchronously through
            // CreateDocumentState. If it is still missing afterwards, that is reported as an
            // exception.
            if (!sessionsByPath.TryGetValue(path, out session))
                throw new Exception(string.Format("The IDE did not open {0}", path));
        }
        return session;
    }

    internal IDockableDocumentView OpenDocumentSession(DocumentPath path, DocumentKind kind)
    {
        var args = new DocumentChangedEventArgs2(path, kind, null);
        // Falls back to the presenter carried by the args when there is no document service or
        // CreateDocument returns null.
        return hostServices.Documents?.CreateDocument(args) ?? args.Presenter;
    }

    /// <summary>
    /// An entry's index in this list equals the id it was built with, and that id is its slot in
    /// each project's components.
    /// </summary>
    readonly List<LanguageDriverEntry> driverEntries = new List<LanguageDriverEntry>();
    /// <summary>
    /// Keyed by metadata ID; a later factory with the same ID replaces the earlier one here, while
    /// both stay in driverEntries.
    /// </summary>
    Dictionary<string, LanguageDriverEntry> driversById = new Dictionary<string, LanguageDriverEntry>();
    RecordingTask reparseQueue = new RecordingTask(null);
    RecordingTask parseQueue = new RecordingTask(null);
    Dictionary<DocumentPath, SourceDocument> sessionsByPath = new Dictionary<DocumentPath, SourceDocument>();
    /// <summary>
    /// Keys are compared case-insensitively and can be whole file names as well as extensions,
    /// since GetFileHandler looks up both.
    /// </summary>
    Dictionary<string, ExtensionRank> extensionRanks = new Dictionary<string, ExtensionRank>(StringComparer.InvariantCultureIgnoreCase);

    public DocumentLanguageService(SystematicScope scope, DocumentManager dm, ProjectWorkspace workspace, MainWorkspace host, NodeStore store): base(scope)
    {
        documentManager = dm;
        projectWorkspace = workspace;
        hostServices = host;
        RefreshListener = new RefreshListener2(this);
        settingsProvider = host.SettingsFile.GetPreferences<LanguageSystemSettings>();
        nodeStore = store;
        hostServices.Refreshed += new EventHandler(OnWorkspaceRefreshed);
        projectWorkspace.StateChanged += OnProjectStateChanged;
        // Driver and extension tables are filled before the LanguageSettingsTracker is given this
        // instance.
        ParseEnvironment();
        semanticOutlineHost = new LanguageSettingsTracker(host.Projects.Loaders, this);
    }

    public ExtensionMatcher CreateExtensionMatcher(IndexSettings driver)
    {
        // Returns null when the driver is null or its outline parser is not an
        // OutlineLanguageParser.
        if (driver?.GetOutlineParser() is OutlineLanguageParser language)
            return new ExtensionMatcher(this, driver, language);
        return null;
    }

    /// <summary>
    /// Only ByExtension rules with a non-trivial extension list are ranked. An extension moves to a
    /// new entry only on a strictly higher score, so ties keep the first registration: ".xml" at
    /// score 10 from A, then 10 from B, stays with A, while 20 from B moves it to B.
    /// </summary>
    private void ParseEnvironment()
    {
        foreach (var handler in hostServices.Build.EnumerateComponents<NodeRegistration, IndexSettings>(true))
        {
            // Read before Add, so the id equals the entry's index in driverEntries.
            int id = driverEntries.Count;
            var newHandler = new LanguageDriverEntry(this, handler, id);
            driverEntries.Add(newHandler);
            driversById[handler.GetMetadata().ID] = newHandler;

            foreach (var rule in handler.GetMetadata().ProbingRules.EnsureNotNull())
                if (rule is ComponentRegistrySnapshot.ProbingRule.ByExtension p && p.Extensions.IsNonTrivial())
                {
                    foreach (var ext in p.Extensions.Split(';'))
                    {
                        if (!extensionRanks.TryGetValue(ext, out var oldHandler)
                            || oldHandler.Score < rule.Score)
                        {
                            extensionRanks[ext] = new ExtensionRank(newHandler, rule.Score);
                        }
                    }
                }
        }
    }

    public IPreferencesEngine Workspace { get => hostServices.PreferencesFile; }
    public ColorRegistry TokenColors { get; set; }
    /// <summary>
    /// Reads or creates the "Other" entry, the same key LoadLanguageMetadataFromFile falls back to
    /// when no driver is found.
    /// </summary>
    public LanguageSystemSettings.PerLanguageSettings DefaultLanguageSettings { get => settingsProvider.Value.LanguageSpecific.GetOrInsertNew("Other"); }

    private void OnRefreshTimeout(object sender, EventArgs e)
    {
        // Exceptions are reported rather than rethrown, so one failing reparse does not escape the
        // timer callback.
        try { ActiveSession?.TickAdaptiveReparse(); }
        catch (Exception ex) { ErrorReporter.ReportException(this, ex, "failed to reparse active document"); }
    }

    private void OnProjectStateChanged(ProjectWorkspace sender, SelectionEventArgs e)
    {
        // Only item-selected events rebuild backends, and each entry does so only if its driver
        // already exists.
        if (e is SelectionEventArgs.ItemSelectedEventArgs selected)
            foreach (var fhi in driverEntries)
                fhi.UpdateServiceBackend(selected.Item);
    }

    public override void Dispose()
    {
        // Entries are disposed first so that their drivers are released before the timer and
        // reparse queue are torn down.
        DisposeHelper.DisposeAll(driverEntries);
        refreshTimer?.Stop();
        DisposeHelper.Dispose(ref reparseQueue);
        semanticOutlineHost.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Files with no hashable underlying file are matched by extension and first line, then by the
    /// owning project's symbol resolution. Hashable files load pre-parse metadata from the hash,
    /// and any failure there is reported and yields a default value whose fields are all null.
    /// </summary>
    DriverInstantiation LoadLanguageMetadataFromFile(SourceDocument doc, IProjectDocument file, EditorDocument2 editor)
    {
        if (!((file as IFileBacked)?.UnderlyingFile is IHashableFile usf))
        {
            var fileType = GetFileHandler(new BufferLookupRequest(doc, editor.GetModel()));
            if (fileType == null)
                if (file.OwningProject is IDocumentIndex p)
                {
                    var r = p.ResolveSymbol(file);
                    if (r.Id != null)
                        fileType = driversById.GetOrDefault(r.Id);
                }

            // With no handler, the language id is null and the settings key is "Other".
            return new DriverInstantiation(fileType, fileType?.LanguageId, fileType?.DisplayName ?? "Other");
        }

        try
        {
            var metadata = TokenizationBuilder.LoadFromBytes(usf.ComputeHash(), out var mapping);
            // A language id with no registered driver throws here and ends in the catch below.
            var handler = driversById.GetOrDefault(metadata.LanguageId) ?? throw new Exception("Missing language driver: " + metadata.LanguageId);
            var compileSettings = handler.GetCompileSettings();
            var symbols = TokenizationBuilder.CreateSymbolTable(mapping, compileSettings);
            // The settings key comes from the loaded metadata here, not from the driver's display
            // name.
            return new DriverInstantiation(new HighlightingSource(metadata, symbols, handler.GetDriver()), metadata.LanguageId, metadata.SettingsKey);
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(this, ex, "failed to load pre-parse metadata for " + file.FullPath.ToString());
            return default(DriverInstantiation);
        }
    }

    /// <summary>
    /// Only hosts that implement IDocumentHost get a session; any other host returns null.
    /// </summary>
    public IDocumentStateStore CreateDocumentState(IDockableDocumentHost host, EditorDocument2 editor, IDockableDocumentView view, EditorCapabilities capabilities, IEditingParametersSink dataSource)
    {
        if (host is IDocumentHost te)
        {
            var path = host.Document.FullPath;
            var newDoc = new SourceDocument(this, te, editor, view, capabilities);
            // The context is attached before any language setup, so the session is reachable from
            // the host even if setup fails.
            te.AttachContext(newDoc);
            try
            {
                var languageMetadata = LoadLanguageMetadataFromFile(newDoc, host.Document, editor);
                var settings = settingsProvider.Value.LanguageSpecific.GetOrInsertNew(languageMetadata.SettingsKey);
                // No backend is attached when there is no driver or the driver returns none, but
                // the language settings are still applied.
                if (languageMetadata.Driver != null)
                {
                    var backend = languageMetadata.Driver.CreateBackend(newDoc);
                    if (backend != null)
                        newDoc.AttachBackend(languageMetadata, settings, backend);
                }
                dataSource.ApplyLanguageSettings(settings);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(this, ex, "failed to register a source backend");
            }

            // Stored even when setup threw, because the catch only reports. GetOrOpenSession
            // relies on this entry existing once the host has opened the document.
            sessionsByPath[path] = newDoc;
            return newDoc;
        }
        return null;
    }

    /// <summary>
    /// Returns the text from the last dot onward, so "a.tar.gz" gives ".gz". A name with no dot is
    /// returned whole, so "Makefile" gives "Makefile".
    /// </summary>
    private static string GetFileExtension(string filePath)
    {
        var idx = filePath.LastIndexOf('.');
        if (idx >= 0)
            return filePath.Substring(idx);
        return filePath;
    }

    /// <summary>
    /// Tries the extension, then the whole file name, then ".xml" if the first line starts with
    /// "&lt;?xml ". A missing key yields a default ExtensionRank whose Entry is null, so each step
    /// falls through to the next.
    /// </summary>
    private LanguageDriverEntry GetFileHandler(IPathSource file)
    {
        var extension = GetFileExtension(file.Location.FileName);
        var handler = extensionRanks.GetOrDefault(extension).Entry;
        if (handler == null)
            handler = extensionRanks.GetOrDefault(file.Location.FileName).Entry;
        if (handler == null)
            if (file.GetText()?.StartsWith("<?xml ") == true)
                handler = extensionRanks.GetOrDefault(".xml").Entry;
        return handler;
    }

    /// <summary>
    /// Only one parse is tracked at a time: starting a new one releases the previous job. The
    /// queued work runs the job and then posts completion to the UI dispatcher, where a cancelled
    /// job is only released. Otherwise the outcome goes through Fail, which receives null when Run
    /// succeeded.
    /// </summary>
    internal void StartParse<T1>(TrackedOperation<T1> job)
    {
        pendingParse?.Release();
        pendingParse = job;
        parseQueue.Enqueue(() =>
        {
            Exception error = null;
            try
            {
                if (job.IsCancelled)
                {
                    hostServices.ProductVersion.Async(() =>
                    {
                        // The identity check keeps a newer job that was stored in the meantime
                        // from being cleared.
                        if (ReferenceEquals(pendingParse, job))
                            pendingParse = null;
                        using (job)
                            job.Release();
                    }, DispatchPriority.Normal);
                    return;
                }
                job.Run();
            }
            catch (Exception ex)
            {
                error = ex;
                ErrorReporter.ReportException(this, ex, "failed to parse " + job.Host?.FilePath);
            }

            hostServices.ProductVersion.Async(() =>
            {
                if (ReferenceEquals(pendingParse, job))
                    pendingParse = null;
                using (job)
                    job.Fail(error);
                job.Dispose();
            }, DispatchPriority.Normal);
        });
    }

    internal UiDispatcher TaskRunner => hostServices.ProductVersion;

    /// <summary>
    /// Reparse jobs are not tracked in pendingParse. A job whose host has no focus is released
    /// without running, and the outer catch reports failures in the visibility check or the posting
    /// itself.
    /// </summary>
    internal void StartReparse(TrackedOperation<DocumentParsing.ParseResult> job)
    {
        reparseQueue.Enqueue(() =>
        {
            try
            {
                if (job.Host.Visibility == FocusState.None)
                {
                    hostServices.ProductVersion.Async(() =>
                    {
                        using (job)
                            job.Release();
                    }, DispatchPriority.Normal);
                }
                else
                {
                    Exception error = null;
                    try
                    {
                        job.Run();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        ErrorReporter.ReportException(this, ex, "failed to reparse " + job.Host?.FilePath);
                    }

                    hostServices.ProductVersion.Async(() =>
                    {
                        using (job)
                            job.Fail(error);
                    }, DispatchPriority.Normal);
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(this, ex, "failed to reparse " + job.Host?.FilePath + " (outer)");
            }
        });
    }

    public StructuredEditingContext CreateOutlineView(RootedSemanticOutlineNode outline = null, ConfigurationState state = null)
    {
        return new EditableDocument(this, outline, state);
    }

    internal void RemoveSession(SourceDocument doc)
    {
        // Clears the active session so the timer stops ticking a removed document.
        if (ActiveSession == doc)
            ActiveSession = null;
        // Removes the map entry only if it is this document, so a newer session already registered
        // at the same path stays.
        if (sessionsByPath.TryGetValue(doc.FilePath, out var current) && current == doc)
            sessionsByPath.Remove(doc.FilePath);
    }

    /// <summary>
    /// Re-keys only when the old path maps to this document; any session already stored under the
    /// new path is overwritten.
    /// </summary>
    internal void MoveSession(SourceDocument doc, DocumentRenamedEventArgs e)
    {
        if (sessionsByPath.TryGetValue(e.OldPath, out var current) && current == doc)
        {
            sessionsByPath.Remove(e.OldPath);
            sessionsByPath[e.NewPath] = current;
        }
    }

    /// <summary>
    /// Opens the file through the document manager, takes its whole text, and disposes the opened
    /// document when the using block ends.
    /// </summary>
    private string ReadFileContentsFromDiskForAnalysis(DocumentPath filePath)
    {
        using (var tdo = documentManager.OpenDocument(null, filePath, null, OpenOptions.None, null))
        {
            var editor = tdo.Document as IDockableDocumentHost ?? throw new Exception($"Failed to open {filePath} as a text file");

            string fileText = TextExtractor.GetText(editor.Metadata, SourceRange.EntireDocument);

            ProcessFileContentsForAnalysis(filePath, fileText, editor.Document.IsUnsaved);

            return fileText;
        }
    }

    private void ProcessFileContentsForAnalysis(DocumentPath filePath, string contents, bool isUnsaved)
    { }

    /// <summary>
    /// With a valid project path and forceLoad, the parser is taken from the project session, then
    /// from languageID, then from the project file's handler, then from the document's own handler.
    /// A result is returned only if that parser has an outline parser; otherwise it falls through
    /// to the general path, which uses the existing session's cached outline and parser, or a
    /// handler picked from the file's text.
    /// </summary>
    public FileSnapshot OpenOutline(DocumentPath path, bool forceLoad, DocumentPath projectFilePath, out IndexSettings parser, string languageID = null)
    {
        if (projectFilePath.IsValid & forceLoad)
        {
            var projectDoc = GetOrOpenSession(projectFilePath, PaneSlot.None);
            // This holds the text of path itself; the project file is read separately only for the
            // handler lookup below.
            string projContents = ReadFileContentsFromDiskForAnalysis(path);
            parser = projectDoc?.Context4;

            if (parser == null && languageID != null)
                parser = driversById.GetOrDefault(languageID)?.GetDriver();

            if (parser == null)
            {
                var projHandler = GetFileHandler(new TextLookupRequest(projectFilePath, ReadFileContentsFromDiskForAnalysis(projectFilePath)));
                parser = projHandler?.GetDriver();
            }

            if (parser == null)
            {
                var docHandler = GetFileHandler(new TextLookupRequest(path, projContents));
                parser = docHandler?.GetDriver();
            }

            var parserProvider = parser?.GetOutlineParser();
            if (parserProvider != null)
            {
                var tempDoc = new ParseSourceInfo(path, projectDoc?.ParseOutput, projectFilePath);
                return new ParsedDocument(projContents, parserProvider, tempDoc, null);
            }
        }

        // PaneSlot.None never opens an editor, so doc is null unless a session already exists.
        var doc = GetOrOpenSession(path, PaneSlot.None);
        // The cached outline is requested for the session's current edit version and passed into
        // the result, so it is not recomputed.
        var outline = doc?.Context3?.GetOutline(doc.EditVersion);

        using (var tdo = documentManager.OpenDocument(null, path, null, OpenOptions.None, null))
        {
            var editor = tdo.Document as IDockableDocumentHost ?? throw new Exception($"Failed to open {path} as a text file");

            string text = TextExtractor.GetText(editor.Metadata, SourceRange.EntireDocument);
            var proc = new ParseSourceInfo(path, doc?.ParseOutput, new DocumentPath());
            parser = doc?.Context4;
            if (parser == null)
            {
                var handler = GetFileHandler(new TextLookupRequest(path, text));
                parser = handler?.GetDriver();
            }
            var outlineParser = parser?.GetOutlineParser();
            ProcessFileContentsForAnalysis(path, text, editor.Document.IsUnsaved);
            return new ParsedDocument(text, outlineParser, proc, outline);
        }
    }

    public DocumentPath ResolvePath(string path, DocumentPath filePath)
    {
        return hostServices.ResolvePath(path, filePath);
    }

    public ExpressionOptions GetNodeAt(DocumentPath filePath, SourceCoordinates position)
    {
        // Returns null when no session exists for the path.
        return sessionsByPath.GetOrDefault(filePath)?.GetHoverContent(position);
    }

    /// <summary>
    /// Forces every driver to be created, which also registers its token colors and builds its
    /// service backends for each loaded project.
    /// </summary>
    public void RefreshAllDrivers()
    {
        foreach (var fhi in driverEntries)
        {
            fhi.GetDriver();
        }
    }

    private void RaiseSettingsChanged()
    {
        SettingsChanged?.Invoke(this, new SettingsChangedEventArgs.General());
    }

    /// <summary>
    /// A null language id, or a driver that does not implement IHighlightingLanguage, yields null.
    /// </summary>
    IHighlightProvider ISourceResolver.GetHighlightProvider(string lst, IHighlightTarget rtp) => lst == null
            ? null : (GetSourceByLanguageId(lst) as IHighlightingLanguage)?.CreateHighlightProvider(rtp);

    /// <summary>
    /// Builds one option per registered id from metadata alone, without creating any driver.
    /// </summary>
    public LanguageOption[] GetAllDriverInfos() => driversById.Select(r => new LanguageOption(r.Key, r.Value.DisplayName) { SupportsOutline = r.Value.ProvidesGlobalSymbols }).ToArray();

    /// <summary>
    /// Creates the driver on first use through its entry.
    /// </summary>
    public IndexSettings GetSourceByLanguageId(string id) => id == null ? null : driversById.GetOrDefault(id)?.GetDriver();

    internal event EventHandler<SettingsChangedEventArgs> SettingsChanged;

    /// <summary>
    /// Makes sure the timer that drives the adaptive reparsing of the active document runs: a
    /// document can be parsed before the workspace was first refreshed.
    /// </summary>
    protected internal override void EnsureInitialized()
    {
        base.EnsureInitialized();
        // Calls the refresh handler directly; later workspace refreshes replace the timer it
        // creates.
        if (refreshTimer == null)
            OnWorkspaceRefreshed(this, EventArgs.Empty);
    }

    private void OnWorkspaceRefreshed(object sender, EventArgs e)
    {
        // The old timer is stopped first so that only one timer ticks the active session.
        refreshTimer?.Stop();
        refreshTimer = hostServices.ProductVersion.CreateTimer(100d, new EventHandler(OnRefreshTimeout), true);
        refreshTimer.Start();
    }

    /// <summary>
    /// The default value has a null Entry and score 0, which the GetOrDefault lookups in
    /// GetFileHandler depend on.
    /// </summary>
    struct ExtensionRank
    {
        public readonly LanguageDriverEntry Entry;
        public readonly int Score;
        public ExtensionRank(LanguageDriverEntry entry, int score) { Entry = entry; Score = score; }
    }

    /// <summary>
    /// Takes a snapshot at construction of the extensions whose winning entry holds this exact
    /// driver instance. An entry whose driver has not been created yet contributes no extensions.
    /// </summary>
    public class ExtensionMatcher
    {
        public readonly OutlineLanguageParser Language;
        readonly ParserSettings settings;
        HashSet<string> extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ExtensionMatcher(DocumentLanguageService owner, IndexSettings driver, OutlineLanguageParser language)
        {
            foreach (var kv in owner.extensionRanks)
            {
                if (kv.Value.Entry.OwnsDriver(driver))
                    extensions.Add(kv.Key);
            }
            Language = language;
            settings = language.CreateSettings();
        }

        public ParserSettings Settings => settings;

        public bool MatchesExtension(DocumentPath path)
        {
            lock (extensions)
            {
                // The set ignores case, so ".CS" and ".cs" match the same entry.
                return extensions.Contains(path.Extension);
            }
        }
    }

    /// <summary>
    /// Compares by value over its three fields. The default value, with every field null, is what a
    /// failed metadata load returns.
    /// </summary>
    public struct DriverInstantiation : IEquatable<DriverInstantiation>
    {
        ILanguageDriverHandle driver;
        string languageId;
        string settingsKey;

        public DriverInstantiation(ILanguageDriverHandle driver, string id, string settingsKey)
        {
            this.driver = driver;
            languageId = id;
            this.settingsKey = settingsKey;
        }

        public ILanguageDriverHandle Driver { get => driver; set => driver = value; }
        public string LanguageId { get => languageId; set => languageId = value; }
        public string SettingsKey { get => settingsKey; set => settingsKey = value; }

        /// <summary>
        /// Produces, for example, "LanguageDriverInstantiationResult { Driver = X, LanguageID = id,
        /// SettingsKey = key }"; PrintMembers returns true, so a space comes before the closing
        /// brace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("LanguageDriverInstantiationResult");
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Driver = ");
            builder.Append(Driver);
            builder.Append(", LanguageID = ");
            builder.Append(LanguageId);
            builder.Append(", SettingsKey = ");
            builder.Append(SettingsKey);
            return true;
        }
        public static bool operator !=(DriverInstantiation left, DriverInstantiation right)
        {
            return !(left == right);
        }
        public static bool operator ==(DriverInstantiation left, DriverInstantiation right)
        {
            return left.Equals(right);
        }
        /// <summary>
        /// Combines the hashes of the three fields in field order; null fields hash through the
        /// default comparers.
        /// </summary>
        public override int GetHashCode()
        {
            return ((EqualityComparer<ILanguageDriverHandle>.Default.GetHashCode(driver)
                * -1521134295 + EqualityComparer<string>.Default.GetHashCode(languageId)) * -1521134295)
                + EqualityComparer<string>.Default.GetHashCode(settingsKey);
        }

        public override bool Equals(object obj)
        {
            return obj is DriverInstantiation && Equals((DriverInstantiation)obj);
        }
        /// <summary>
        /// String fields are compared ordinally, so ids that differ only in case are unequal.
        /// </summary>
        public bool Equals(DriverInstantiation other)
        {
            return EqualityComparer<ILanguageDriverHandle>.Default.Equals(driver, other.driver) &&
                EqualityComparer<string>.Default.Equals(languageId, other.languageId) &&
                EqualityComparer<string>.Default.Equals(settingsKey, other.settingsKey);
        }
        public void Deconstruct(out ILanguageDriverHandle driver, out string languageID, out string settingsKey)
        {
            driver = Driver;
            languageID = LanguageId;
            settingsKey = SettingsKey;
        }
    }

    /// <summary>
    /// Creates its driver lazily and uses index as its slot in every project's component table.
    /// </summary>
    class LanguageDriverEntry : ILanguageDriverHandle, IDisposable
    {
        readonly DocumentLanguageService owner;
        readonly IFactory<NodeRegistration, IndexSettings> factory;
        readonly int index;
        IndexSettings driver;

        public LanguageDriverEntry(DocumentLanguageService s, IFactory<NodeRegistration, IndexSettings> factory, int id)
        {
            owner = s; this.factory = factory; index = id;
        }

        /// <summary>
        /// Throws when the metadata gives no node name, which GetDriver needs to add its child
        /// node.
        /// </summary>
        string NodeName => factory.GetMetadata().NodeName ?? throw new Exception(factory.GetMetadata().ID + " did not specify the node name");
        /// <summary>
        /// Falls back to the metadata ID when there is no user-friendly name.
        /// </summary>
        public string DisplayName => factory.GetMetadata().UserFriendlyName ?? factory.GetMetadata().ID;
        public string LanguageId => factory.GetMetadata().ID;
        public bool ProvidesGlobalSymbols
        {
            get
            {
                // Without any reported capabilities, the entry counts as not providing global
                // symbols.
                var caps = factory.GetMetadata().ReportedCapabilities;
                if (caps == null)
                    return false;
                return caps.Contains("ProvidesGlobalSymbolTree");
            }
        }

        /// <summary>
        /// The first call builds a registration under a new child node, using the factory's
        /// language override or else the debugger's default language. If creation throws, driver
        /// stays null and the next call tries again. After creation it registers a custom token
        /// enum's colors and builds a service backend for every project.
        /// </summary>
        public IndexSettings GetDriver()
        {
            if (driver == null)
            {
                var registration = new NodeRegistration(owner.hostServices, owner.SystematicNode.AddChild(NodeName, null), owner.nodeStore,
                    factory.GetLanguageOverride() ?? owner.hostServices.Debugger.DefaultLanguage, owner, owner.hostServices.workspace, index);
                driver = factory.Create(registration) ?? throw new Exception("Failed to create a language driver");
                var type = driver.GetTokenTypeEnum();
                // Colors are registered only at creation, so a driver created while TokenColors is
                // null never gets them. The built-in TokenKind is skipped.
                if (type != null && type != typeof(TokenKind) && owner.TokenColors != null)
                    ((ISettingsRegistrar)typeof(EnumSettingRegistrar<>).MakeGenericType(new Type[] { type }).GetConstructor(Array.Empty<Type>()).Invoke(Array.Empty<object>())).ApplySetting(owner.TokenColors, driver.GetSettingsPrefix());
                foreach (var context in owner.projectWorkspace.ProjectList)
                    UpdateBackend(context);
            }
            return driver;
        }

        void UpdateBackend(ProjectWorkspace.ProjectContext context)
        {
            try
            {
                // The backend already in this slot is disposed before it is replaced.
                DisposeHelper.Dispose(ref context.components.ProvideSlot(index));
                context.components[index] = driver.CreateServiceBackend(context, context.Session);
            }
            catch (Exception ex)
            {
                // Failures are reported per project, so one project's failure does not stop the
                // loop in GetDriver.
                ErrorReporter.ReportException(owner, ex, "failed to create a language service backend for " + context.Path.ToString());
            }
        }

        public CompileSettings GetCompileSettings()
        {
            return GetDriver().GetCompileSettings();
        }

        /// <summary>
        /// Finds the project's service backend through the document's owning project. If there is
        /// none, the driver receives null.
        /// </summary>
        public LanguageBackend CreateBackend(IBackendHost host)
        {
            var languageDriver = GetDriver();
            ServiceBackend backend = null;
            if (((host.Document as IProjectDocument)?.OwningProject as IDocumentContainer)?.Navigation is ProjectWorkspace.ProjectContext context)
                backend = context.components.TryGet(index);
            return languageDriver.CreateBackend(host, backend);
        }

        public void Dispose()
        {
            // Drivers that hold resources (a code model's process) are disposable.
            (driver as IDisposable)?.Dispose();
            // Clearing the field means a later GetDriver call creates a new driver.
            driver = null;
        }

        public void UpdateServiceBackend(ProjectWorkspace.ProjectContext context)
        {
            // Projects are skipped before the driver exists because GetDriver builds backends for
            // all projects when it creates the driver.
            if (driver == null)
                return;
            UpdateBackend(context);
        }

        public bool OwnsDriver(IndexSettings other)
        {
            // Compares references, so it is false before creation unless other is also null.
            return other == driver;
        }

        class EnumSettingRegistrar<T1> : ISettingsRegistrar where T1 : struct, Enum
        {
            /// <summary>
            /// A SettingsPrefixAttribute on the enum takes precedence and registers as Explicit;
            /// otherwise the driver's prefix is used and registers as Default.
            /// </summary>
            public void ApplySetting(ColorRegistry store, string prefix)
            {
                var attribute = typeof(T1).GetCustomAttribute<SettingsPrefixAttribute>();
                if (attribute != null)
                {
                    store.Register<T1>(attribute.Prefix, SettingRegistrationKind.Explicit);
                    return;
                }
                store.Register<T1>(prefix, SettingRegistrationKind.Default);
            }
        }

        interface ISettingsRegistrar
        {
            void ApplySetting(ColorRegistry store, string prefix);
        }
    }

    /// <summary>
    /// Reads the first line of the live editor model rather than the file on disk.
    /// </summary>
    class BufferLookupRequest : IPathSource
    {
        SourceDocument session;
        readonly DocumentModel model;
        public BufferLookupRequest(SourceDocument session, DocumentModel model)
        {
            this.session = session;
            this.model = model;
        }
        public DocumentPath Location => session.FilePath;
        public string GetText() => model.GetLine(0).Text;
    }

    /// <summary>
    /// GetText returns text up to the first '\n', or all of it when there is none; a trailing '\r'
    /// stays, so "&lt;?xml a?&gt;\r\n" gives "&lt;?xml a?&gt;\r". Null text gives null, which skips
    /// the XML fallback.
    /// </summary>
    class TextLookupRequest : IPathSource
    {
        readonly string text;
        readonly DocumentPath path;
        public TextLookupRequest(DocumentPath path, string text)
        {
            this.path = path;
            this.text = text;
        }
        public DocumentPath Location => path;
        public string GetText()
        {
            if (text == null)
                return null;
            int end = text.IndexOf('\n');
            if (end < 0)
                end = text.Length;
            return text.Substring(0, end);
        }
    }

    /// <summary>
    /// Holds text with a parser and computes the outline lazily.
    /// </summary>
    public class ParsedDocument : FileSnapshot
    {
        readonly ISemanticOutlineParser parser;
        readonly ParseSourceInfo sourceInfo;
        WrappedSemanticOutline outline;
        readonly string text;
        public ISemanticOutlineParser Parser => parser;
        public ParseSourceInfo SourceInfo => sourceInfo;
        public string Text => text;

        public WrappedSemanticOutline GetOutline(CancelFlag cancel)
        {
            // The outline is computed on first request and cached. If Wrap returns null, the next
            // call computes it again, and only the cancel flag of the computing call is used.
            return outline ?? (outline = WrappedSemanticOutline.Wrap(Parser?.ComputeSemanticOutline(CreateInput(), cancel)));
        }

        ITraceSource CreateInput()
        {
            return new ITraceSource(Text, -1, SourceInfo);
        }

        public ParsedDocument(string text, ISemanticOutlineParser p, ParseSourceInfo source, WrappedSemanticOutline outline = null)
        {
            this.text = text;
            parser = p;
            sourceInfo = source;
            this.outline = outline;
        }
    }

    /// <summary>
    /// Ignores force and raises SettingsChanged each time flags are queried.
    /// </summary>
    class RefreshListener2 : IFlagsProvider
    {
        DocumentLanguageService owner;
        public RefreshListener2(DocumentLanguageService s)
        {
            owner = s;
        }
        public DisplayFlags GetFlags(bool force)
        {
            owner.RaiseSettingsChanged();
            return DisplayFlags.Enabled;
        }
    }

    /// <summary>
    /// Implemented by LanguageDriverEntry; DriverInstantiation.Driver can also hold the
    /// HighlightingSource built from pre-parse metadata.
    /// </summary>
    public interface ILanguageDriverHandle
    {
        IndexSettings GetDriver();
        LanguageBackend CreateBackend(IBackendHost host);
    }
}
