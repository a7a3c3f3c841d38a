/*
 * Plans the context for the next step of an AI editing session: it picks the outline scopes (file
 * regions) the prompt should quote and computes the prompt text with a size summary. The
 * constructor captures session state and, from the lookup origin or the selected error set,
 * decides which files need outlines. Run parses those outlines once and fills several scope
 * dictionaries in a fixed order, with later steps reading what earlier ones left. CommitRequest
 * then pushes the scopes, prompt text and metrics back into the session, so it must follow a
 * completed Run. Failures from single scope lookups are collected in a list so that a prompt is
 * still produced.
 */
using ObroVex.Session;
using ObroVex.GUI.Models;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Parsing.SemanticOutline.Patcher;
using Dravidor.Core.Tools;
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;

internal class ScopedEditPlanner
{
    readonly AiEditSession agent;
    readonly PersistentScope PrimaryScopeOverride;
    readonly AuxiliaryScopeItem.SemanticScope[] The_other_scopes;
    readonly EditCursor cursor;
    readonly int stepIndex;
    readonly CodeMergingStrategy mergingStrategy;
    readonly bool resolveAllReferencedScopes;
    readonly SavedAISession.EditedFile[] editedFiles;
    readonly SymbolLookup2 origin;
    readonly ScopedAIEditingRequest RequestTemplate;
    readonly ErrorSetFilter errorFilter;
    /// <summary>
    /// Holds every scope of the request summary, captured before an invalid primary scope is
    /// replaced by a whole-file scope, so that invalid entry is still here and Run filters it out.
    /// </summary>
    readonly PersistentScope[] scopesForFullResolution;
    OutlineSourceFile[] outlineSources;
    DocumentContextItem[] primaryScopes;
    DocumentContextItem editingScope;
    /// <summary>
    /// Set by ComputePrompt at the end of Run and read by CommitRequest, which dereferences it
    /// without a null check.
    /// </summary>
    ErrorDetails computationResult;
    string promptText;
    /// <summary>
    /// Collects exceptions from outline parsing (passed as the error callback), primary-scope
    /// resolution and scope collection; ComputePrompt folds them into the format errors.
    /// </summary>
    readonly List<Exception> failedScopes = new List<Exception>();
    /// <summary>
    /// Built lazily by InterpretChanges from scopesForFullResolution, mapping each scope key to its
    /// quoting mode.
    /// </summary>
    Dictionary<ResolvedReference2, ReferencedNodeQuotingMode> requiredScopes;
    readonly Dictionary<ResolvedReference2, RootedSemanticOutlineNode> auxiliaryScopeNodes = new Dictionary<ResolvedReference2, RootedSemanticOutlineNode>();
    /// <summary>
    /// Null until something registers into it; a key that is already present keeps its first entry.
    /// ResolvePrimaryScopes may take one entry out as the primary scope.
    /// </summary>
    Dictionary<ResolvedReference2, ContextScopeViewModel.ScopeNodePair> automaticallyAdjustedScopes;
    /// <summary>
    /// Filled by RegisterPreexistingScope with Brief versions of every collected scope except the
    /// editing one.
    /// </summary>
    readonly Dictionary<ResolvedReference2, ContextScopeViewModel.ScopeNodePair> precomputedScopes = new Dictionary<ResolvedReference2, ContextScopeViewModel.ScopeNodePair>();
    readonly Dictionary<ResolvedReference2, ContextScopeViewModel.ScopeNodePair> createdSymbolScopes = new Dictionary<ResolvedReference2, ContextScopeViewModel.ScopeNodePair>();
    /// <summary>
    /// Set only for a ScopeList origin, and only when the error filter names no affected files; the
    /// lists are grouped by file.
    /// </summary>
    Dictionary<DocumentPath, PersistentScope[]> importedScopes;
    DocumentPath[] seedFiles;
    bool hasPendingEdits;

    public bool HasEditedFiles
    {
        get
        {
            return !editedFiles.IsNullOrEmpty();
        }
    }

    public ScopedEditPlanner(AiEditSession session, PersistentScope primaryScope, AuxiliaryScopeItem.SemanticScope[] auxiliaryScopes, EditCursor cursor, bool resolveAllReferencedScopes, SavedAISession.EditedFile[] editedFiles, SymbolLookup2 origin)
    {
        agent = session;
        PrimaryScopeOverride = primaryScope;
        The_other_scopes = auxiliaryScopes;
        this.cursor = cursor;
        stepIndex = session.CurrentStepIndex;
        mergingStrategy = session.GetMergingStrategy();
        this.resolveAllReferencedScopes = resolveAllReferencedScopes;
        this.editedFiles = editedFiles;
        this.origin = origin;
        // The request template is prepared once here, so later settings changes do not affect this
        // run's prompt.
        RequestTemplate = session.PrepareRequest(AiEditSession.StepAction.Continue, false);
        errorFilter = ErrorSetFilter.Create(session.PromptModel.SelectedErrorSet);
        hasPendingEdits = agent.HasPendingEdits;
        var scopeSummary = new ScopedAIEditingRequest.RequestScopeSummary { PrimaryScope = PrimaryScopeOverride, SecondaryScopes = The_other_scopes.ArraySelect(x => x.GetScope()) };
        scopesForFullResolution = scopeSummary.AllScopes.ToArray();
        // With no valid primary scope, the cursor's file stands in as a whole-file scope, so that
        // file still gets an outline.
        if (!scopeSummary.PrimaryScope.IsValid)
            scopeSummary.PrimaryScope = new PersistentScope { FilePath = this.cursor.GetFilePath() };

        var allFiles = new HashSet<DocumentPath>() { scopeSummary.PrimaryScope.FilePath };
        // The origin checks are an else-chain, so at most one source seeds the files. A non-empty
        // error set wins over a ScopeList origin, which leaves importedScopes null in that case.
        if (origin is SymbolLookup2.LocationSet locationSet && locationSet.Locations != null)
        {
            for (int i = 0; i < locationSet.Locations.Length; i++)
            {
                allFiles.Add(locationSet.Locations[i].Path);
                var snapshot = session.host.WorkspaceServices.ProvideFileSnapshot(locationSet.Locations[i].Path, false, default(DocumentPath));
                // The current snapshot text is stored as UTF-8 bytes on the location. A missing
                // snapshot gives empty contents, so later offset-to-coordinate conversion runs
                // against empty text.
                locationSet.Locations[i].ResolvedFileContents = new FileContents(System.Text.Encoding.UTF8.GetBytes(snapshot?.Text ?? ""));
            }
        }
        else if (origin is SymbolLookup2.PathList pathList)
            seedFiles = pathList.Paths;
        else if (errorFilter?.AffectedFiles?.Any() ?? false)
            seedFiles = errorFilter.AffectedFiles.ToArray();
        else if (origin is SymbolLookup2.ScopeList scopeList)
        {
            importedScopes = scopeList.Scopes.GroupBy(x => x.FilePath).ToOverridingDictionary(x => x.Key, x => x.ToArray(), null);
            seedFiles = importedScopes.Keys.ToArray();
        }

        foreach (var file in seedFiles ?? new DocumentPath[0])
            allFiles.Add(file);

        // Every file in allFiles becomes a merge target here; Run can only find outlines for the
        // files passed in.
        outlineSources = session.host.BuildMergeTargets(scopeSummary.AllScopes, mergingStrategy, allFiles, null, null);
    }

    /// <summary>
    /// Runs on the updater's worker thread: parses the files of the request, finds the scopes the
    /// next step quotes (the auxiliary ones, those of the edited files, of the looked-up locations
    /// and of the files with errors, the primary one at the cursor, and the nodes they refer to)
    /// and computes the prompt. CommitRequest hands the result to the session on the UI thread.
    /// </summary>
    public void Run(TaskContext context)
    {
        var filePath = cursor.GetFilePath();
        var primaryKey = PrimaryScopeOverride.ComputeKey();
        // The outline set is disposed when the block ends, so every node lookup and the prompt
        // computation must happen inside it.
        using (var outlines = new SemanticOutlineSet(agent.host, outlineSources, context, failedScopes.Add, mergingStrategy))
        {
            LoadAuxiliaryScopeNodes(outlines);
            RegisterScopesOfEditedFiles(outlines);
            if (origin is SymbolLookup2.LocationSet locationSet && locationSet.Locations != null)
                foreach (var location in locationSet.Locations)
                    RegisterOutlineScopesForDiffLinesInKnownFiles(outlines, location);
            foreach (var file in seedFiles ?? new DocumentPath[0])
                ResolveRequestScopesFromFilesContainingActionableErrors(outlines, file);
            // Runs after the location and seed-file steps because it may take the first
            // automatically adjusted scope as the primary one.
            ResolvePrimaryScopes(filePath, primaryKey, outlines, context);

            var relevantScopes = scopesForFullResolution.Where(s => s.IsValid).ToList();
            // The editing scope is quoted in Full, even though RegisterPreexistingScope stores the
            // other collected scopes as Brief.
            if (editingScope != null)
                relevantScopes.Add(editingScope.ToPersistentScope(new ReferencedNodeQuotingMode.Full(), stepIndex));
            relevantScopes.AddRange((automaticallyAdjustedScopes?.Values).EnsureNotNull().Select(p => p.Scope));
            relevantScopes.AddRange(createdSymbolScopes.Values.Select(p => p.Scope));
            // The key excluded here is the editing scope's key, or the requested primary key when
            // none was resolved, so the scope being edited is not also listed as precomputed.
            RegisterPreexistingScope(filePath, editingScope?.GenerateKey() ?? primaryKey, outlines, relevantScopes);
            // Precomputed scopes are added only after RegisterPreexistingScope has filled them, so
            // the prompt also covers the collected scopes.
            relevantScopes.AddRange(precomputedScopes.Values.Select(p => p.Scope));
            if (context.WasCancelled())
                throw new OperationCanceledException();
            computationResult = ComputePrompt(context, outlines, relevantScopes);
        }
    }

    public void CommitRequest()
    {
        // Drops the editing scope from the precomputed set before reconciling, so it is not
        // reported twice.
        if (editingScope != null)
            precomputedScopes.Remove(editingScope.GenerateKey());
        // A Placeholder origin leaves the session's auxiliary scopes untouched; only the prompt
        // metrics are updated.
        if (!(origin is SymbolLookup2.Placeholder))
            agent.RequestContext.ReconcileAuxiliaryScopes(auxiliaryScopeNodes, precomputedScopes, createdSymbolScopes, automaticallyAdjustedScopes);
        agent.RequestContext.SetPromptMetrics(computationResult, promptText);
        agent.PromptModel.SetIncludedErrorCount(computationResult.Code);
    }

    public void NoOperation()
    {
    }

    /// <summary>
    /// Returns the file-level item first, then impactful nodes from outermost to innermost around
    /// the cursor, then the override node if it lies outside that chain. Example: cursor in method
    /// M of class C gives [M, C], then [M, C, file], reversed to [file, C, M]; an override naming
    /// another method N gives [file, C, M, N]. Any exception yields an empty array.
    /// </summary>
    DocumentContextItem[] ResolveRequestScopesFromPrimaryFile(WrappedSemanticOutline wrappedPrimaryFileOutline)
    {
        try
        {
            var scope = cursor;
            var innermostPointcutNode = wrappedPrimaryFileOutline.LocateInnermostCoveringNode(scope.GetPointcutLocation());
            var scopeNode = PrimaryScopeOverride.Node;
            var scopeNodes = new List<DocumentContextItem>();
            if (innermostPointcutNode != null)
            {
                for (var rootedSemanticOutlineNode = innermostPointcutNode; rootedSemanticOutlineNode != null; rootedSemanticOutlineNode = rootedSemanticOutlineNode.Parent)
                {
                    if ((rootedSemanticOutlineNode.Flags & SemanticOutlineFlags.Impactful) != 0)
                    {
                        var scopeInfo = new DocumentContextItem(scope.GetFilePath(), rootedSemanticOutlineNode);
                        scopeNodes.Add(scopeInfo);
                        // When the override is already on the cursor's chain, clearing scopeNode
                        // keeps it from being appended a second time below.
                        if (scopeInfo.OutlineNode.ToLookup().Equals(scopeNode))
                            scopeNode = default;
                    }
                }
            }
            // The null-node item stands for the whole file and ends up first after the reverse.
            scopeNodes.Add(new DocumentContextItem(scope.GetFilePath(), null));
            scopeNodes.Reverse();
            if (scopeNode.IsValid)
            {
                var loadedScopeNode = PrimaryScopeOverride.Node;
                if (loadedScopeNode.IsValid && wrappedPrimaryFileOutline != null)
                {
                    var node = wrappedPrimaryFileOutline.LookupNode(PrimaryScopeOverride.Node);
                    if (node != null)
                        scopeNodes.Add(new DocumentContextItem(scope.GetFilePath(), node));
                }
            }

            return scopeNodes.ToArray();
        }
        catch
        {
            return new DocumentContextItem[0];
        }
    }

    /// <summary>
    /// Registers two kinds of scope for one seed file: the innermost node covering each error
    /// reference, quoted in Full, and each imported scope found in the outline, which keeps its own
    /// mode. The outline is fetched at most once.
    /// </summary>
    void ResolveRequestScopesFromFilesContainingActionableErrors(SemanticOutlineSet outlines, DocumentPath filePath)
    {
        WrappedSemanticOutline wrappedOutline = null;
        var pendingScopes = errorFilter?.GetReferencesForFile(filePath);
        if (pendingScopes != null)
        {
            if (wrappedOutline == null)
                wrappedOutline = outlines.FindOutline(filePath);
            foreach (var actionableReference in pendingScopes)
            {
                var impactfulNode = wrappedOutline?.LocateInnermostCoveringNode(actionableReference.Location);
                // TryRegisterOutlineScope ignores a null node, so an error outside every node, or
                // a file without an outline, adds nothing.
                TryRegisterOutlineScope(impactfulNode, new ReferencedNodeQuotingMode.Full(), new PersistentScopeOrigin.ActionableReference(), ref filePath);
            }
        }

        var importedRef = importedScopes?.GetOrDefault(filePath);
        if (importedRef != null)
        {
            if (wrappedOutline == null)
                wrappedOutline = outlines.FindOutline(filePath);
            foreach (var scope in importedRef)
            {
                var node = wrappedOutline?.LookupNode(scope.Node);
                TryRegisterOutlineScope(node, scope.Mode, new PersistentScopeOrigin.ImportedScope(), ref filePath);
            }
        }
    }

    /// <summary>
    /// Maps each location's offsets and coordinates to the innermost covering outline node and
    /// registers that node once, quoted in Full. Each offset becomes a zero-length range that is
    /// converted against the contents captured in the constructor.
    /// </summary>
    void RegisterOutlineScopesForDiffLinesInKnownFiles(SemanticOutlineSet outlines, SymbolLookup2.LocationSet.SymbolLocation location)
    {
        WrappedSemanticOutline wrappedOutline = outlines.FindOutline(location.Path);
        if (wrappedOutline != null)
        {
            List<SourceCoordinates> originalCodeHunks = new List<SourceCoordinates>();
            if (location.Offsets != null)
            {
                var offsets = new List<FileContents.TextPair<int, int>>();
                foreach (var offset in location.Offsets)
                    offsets.Add(new FileContents.TextPair<int, int>(offset, 0));
                foreach (var span in location.ResolvedFileContents.ConvertOffsetRangesToCoordinates<int>(offsets, MatchMode.Exact, null))
                    originalCodeHunks.Add(span.Item1.Span);
            }
            if (location.Coordinates != null)
                originalCodeHunks.AddRange(location.Coordinates);

            foreach (var range in originalCodeHunks)
            {
                var innermostNode = wrappedOutline.LocateInnermostCoveringNode(range);
                if (innermostNode != null)
                {
                    var key = new ResolvedReference2(location.Path, innermostNode.ToLookup());
                    if (automaticallyAdjustedScopes == null)
                        automaticallyAdjustedScopes = new Dictionary<ResolvedReference2, ContextScopeViewModel.ScopeNodePair>();
                    // The first registration for a node wins, so several hunks inside one method
                    // yield one scope.
                    if (!automaticallyAdjustedScopes.ContainsKey(key))
                    {
                        var effectiveScope = key.ToPersistentScope(stepIndex, new ReferencedNodeQuotingMode.Full(), new PersistentScopeOrigin.OffsetBasedRequest());
                        automaticallyAdjustedScopes[key] = new ContextScopeViewModel.ScopeNodePair(effectiveScope, innermostNode);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Merges the relevant scopes into edits, attaches errors when an error set is selected, and
    /// renders the initial prompt. The size text comes from the prompt string's length: 800 gives
    /// "Full prompt: 800 bytes", and 2560 gives "Full prompt: 2.5 KB". Any exception becomes a
    /// "Prompt computation failed" result with zero references.
    /// </summary>
    ErrorDetails ComputePrompt(TaskContext context, SemanticOutlineSet outlines, List<PersistentScope> relevantScopesToBeIncorporated)
    {
        try
        {
            var template = agent.host.GetPromptTemplate(RequestTemplate);
            var mergedEdits = outlines.MergeEdits(mergingStrategy, relevantScopesToBeIncorporated.ToArray());
            int referenceCount = 0;

            if (origin is SymbolLookup2.ValueList)
            {
                var lookupCommands = new List<SymbolLookupCommand>();
                LocalSymbolSet[] symbolSets = lookupCommands.ToArray();
                var selection = new TestSelection(mergedEdits.Edits, symbolSets);
                agent.host.WorkspaceServices.ResolveSymbolsFromWorkerThread(context, selection);
                lookupCommands.SelectMany(x => x.GetLocations()).ToArray();
            }

            if (errorFilter != null)
            {
                var annotator = new ErrorAnnotator(agent.host, template, errorFilter);
                annotator.AttachErrors(mergedEdits.Edits);
                // Only when an error filter exists is the reference count non-zero; CommitRequest
                // reads it as the included error count.
                referenceCount = annotator.References.Length;
            }

            var strategy = agent.host.MergingStrategyTemplates.Find(RequestTemplate.MergingStrategy?.GetMergingStrategyReference());
            var promptContext = new EditPromptContext(RequestTemplate, mergedEdits.Edits, strategy != null ? strategy.GetValue() : null, Path.Combine(agent.host.StorageFolder, "Chunks"), null);
            var s = template.ComputeInitialPrompt(promptContext);
            promptText = s;
            var contractedSize = s?.Length ?? 0;
            string description;
            if (contractedSize == 0)
                description = null;
            else if (contractedSize < 1024)
                description = $"Full prompt: {contractedSize} bytes";
            else
                description = $"Full prompt: {contractedSize / 1024.0:f1} KB";
            if (mergedEdits.TrimmedCount > 0)
                description += $" ({Pluralizer.Pluralize(mergedEdits.TrimmedCount, "item", Pluralizer.CountFormat.Default)} trimmed)";
            return new ErrorDetails(description, AiEditSession2.CollectFormatErrors(mergedEdits.Edits, failedScopes), referenceCount);
        }
        catch (Exception ex)
        {
            return new ErrorDetails("Prompt computation failed", new StatusReport(ex), 0);
        }
    }

    /// <summary>
    /// Resolves auxiliary scopes that name a node, not a whole file, into outline nodes keyed by
    /// the item's key. Grouping by document looks each outline up once, and nodes that no longer
    /// exist are dropped.
    /// </summary>
    void LoadAuxiliaryScopeNodes(SemanticOutlineSet outlines)
    {
        foreach (var file in The_other_scopes.Where(x => !x.GetScope().IsEntireFile).GroupBy(x => x.Document))
        {
            var outline = outlines.FindOutline(file.Key);
            if (outline != null)
            {
                foreach (var item in file)
                {
                    var node = outline.LookupNode(item.GetScope().Node);
                    if (node != null)
                        auxiliaryScopeNodes[item.Key] = node;
                }
            }
        }
    }

    /// <summary>
    /// For each edited file, maps line numbers to the tagged kind of each inserted line, then marks
    /// nodes built from those lines as created symbols.
    /// </summary>
    void RegisterScopesOfEditedFiles(SemanticOutlineSet outlines)
    {
        foreach (var editedFile in editedFiles.EnsureNotNull())
        {
            Dictionary<int, TaggedLineKind> lineKinds = new Dictionary<int, TaggedLineKind>();
            int last8StartShift = 0;
            foreach (var edit in editedFile.SuggestedEdits?.OrderBy(x => x.Start).ToArray() ?? new CoarseTextEdit[0])
            {
                for (int k = 0; k < edit.InsertedB; k++)
                {
                    var lt = edit.LineKinds?.TryGet(k);
                    if (lt!=null)
                        lineKinds[edit.Start + last8StartShift + k] = lt.Value;
                }
                last8StartShift += edit.InsertedB - edit.DeletedA;
            }
            var outline = outlines.FindOutline(editedFile.FullPath);
            if (outline!=null)
                InterpretChanges(outline.TopLevelNodes, lineKinds, editedFile.FullPath);
        }
    }

    void RegisterPreexistingScope(DocumentPath filePath, ResolvedReference2 excludedKey, SemanticOutlineSet outlines, List<PersistentScope> relevantScopesToBeIncorporated)
    {
        try
        {
            // Failures while collecting scope results go to failedScopes, so the prompt is still
            // computed without them.
            foreach (var scopeInfo in outlines.CollectScopeResults(relevantScopesToBeIncorporated, stepIndex))
            {
                if (!ResolvedReference2.AreEqual(scopeInfo.GenerateKey(), excludedKey))
                {
                    var precomputedScope = new ContextScopeViewModel.ScopeNodePair(scopeInfo.ToPersistentScope(new ReferencedNodeQuotingMode.Brief(), stepIndex), scopeInfo.OutlineNode);
                    precomputedScopes[scopeInfo.GenerateKey()] = precomputedScope;
                }
            }
        }
        catch (Exception ex)
        {
            failedScopes.Add(ex);
        }
    }

    /// <summary>
    /// Only when resolveAllReferencedScopes is set and the cursor's file has an outline are primary
    /// scopes computed. Otherwise primaryScopes stays null and the request context's selection is
    /// left alone.
    /// </summary>
    void ResolvePrimaryScopes(DocumentPath filePath, ResolvedReference2 primaryKey, SemanticOutlineSet outlines, TaskContext context)
    {
        if (resolveAllReferencedScopes)
        {
            var wrappedPrimaryFileOutline = outlines.FindOutline(filePath);
            if (wrappedPrimaryFileOutline != null)
            {
                try
                {
                    if (automaticallyAdjustedScopes?.Count > 0)
                    {
                        // A scope from changed files, if any, becomes the only primary scope and
                        // is removed from the automatic set, so it is not quoted twice.
                        var firstScopeFromFilesWithChanges = automaticallyAdjustedScopes.First();
                        primaryScopes = new[] { new DocumentContextItem(firstScopeFromFilesWithChanges.Key.GetPath(), firstScopeFromFilesWithChanges.Value.Node) };
                        automaticallyAdjustedScopes.Remove(firstScopeFromFilesWithChanges.Key);
                    }
                    else
                        primaryScopes = ResolveRequestScopesFromPrimaryFile(wrappedPrimaryFileOutline);

                    if (PrimaryScopeOverride.IsValid)
                        editingScope = primaryScopes.FirstOrDefault(x => ResolvedReference2.AreEqual(x.GenerateKey(), primaryKey));
                    // Without a matching override the last item is chosen: the appended override
                    // node, or else the innermost impactful node at the cursor.
                    if (editingScope == null)
                        editingScope = primaryScopes.LastOrDefault();
                }
                catch (Exception ex)
                {
                    failedScopes.Add(ex);
                }
            }
        }
        if (context.WasCancelled())
            throw new OperationCanceledException();
        if (primaryScopes != null)
            agent.host.Services.Invoke(() =>
            {
                agent.RequestContext.SelectEditingScope(primaryScopes, editingScope);
                return true;
            });
    }

    /// <summary>
    /// Scans every node over the line range from its start line up to and including its end line,
    /// then recurses into children unless the node needs hoisting. A qualifying node not already
    /// covered by a required Full scope becomes an AI-created symbol scope in Full.
    /// </summary>
    void InterpretChanges(RootedOutlineNodeCollection nodes, Dictionary<int, TaggedLineKind> lineKinds, DocumentPath filePath)
    {
        foreach (var node in nodes.AllNodes)
        {
            var x = node.EntireRange.InclusiveStart.Line;
            var e = node.EntireRange.ExclusiveEnd.Line;
            var m = new TaggedLineKind?();
            bool seenUnchanged = false;
            bool seenEmptyNonNull = false;
            for (int l = x; l <= e; l++)
            {
                if (lineKinds.TryGetValue(l, out var kind))
                {
                    seenEmptyNonNull = true;
                }
                else
                {
                    seenUnchanged = true;
                }
                // Untagged lines leave kind at its default, so the first scanned line sets m even
                // when it is untagged.
                m = m ?? kind;
                if (kind != m)
                    seenUnchanged = true;
            }

            // The node qualifies here only when every scanned line is tagged with the same kind
            // and that kind is Inserted.
            var isMostlyUnchanged = m == TaggedLineKind.Inserted && !seenUnchanged;
            // A node with any tagged line also qualifies when it is followed by a blank line,
            // whatever the mix of kinds.
            var isNewNonEmpty = seenEmptyNonNull && (node.Flags & SemanticOutlineFlags.FollowedByBlankLine) != 0;
            if (isMostlyUnchanged || isNewNonEmpty)
            {
                var lookup = node.ToLookup();
                if (requiredScopes == null)
                    requiredScopes = scopesForFullResolution.EnsureNotNull().ToOverridingDictionary(s => s.ComputeKey(), s => s.Mode, null);
                var key = new ResolvedReference2(filePath, lookup);
                if (!MatchesRequiredScope(key))
                {
                    var effectiveScope = new PersistentScope(filePath, stepIndex, key.GetNodeLookup(), new ReferencedNodeQuotingMode.Full()) { Origin = new PersistentScopeOrigin.AICreatedSymbol() };
                    createdSymbolScopes[key] = new ContextScopeViewModel.ScopeNodePair(effectiveScope, node);
                }
            }
            if ((node.Flags & SemanticOutlineFlags.HoistRequired) == 0)
                InterpretChanges(node.ChildNodes, lineKinds, filePath);
        }
    }

    /// <summary>
    /// True when the exact key is required in any mode, or when the node or one of its ancestors is
    /// required in Full. Example: class C in Full covers method C.M. If C is only Brief, then only
    /// C's own key matches.
    /// </summary>
    bool MatchesRequiredScope(ResolvedReference2 key)
    {
        if (requiredScopes.ContainsKey(key))
            return true;
        while (key.GetNodeLookup().IsValid)
        {
            if (requiredScopes.TryGetValue(key, out var mode) && mode is ReferencedNodeQuotingMode.Full)
                return true;
            key = key.GetParent();
        }
        return false;
    }

    /// <summary>
    /// filePath is only read here; the node's lookup together with that path forms the key.
    /// </summary>
    void TryRegisterOutlineScope(RootedSemanticOutlineNode node, ReferencedNodeQuotingMode mode, PersistentScopeOrigin source, ref DocumentPath filePath)
    {
        if (node == null)
            return;

        if (automaticallyAdjustedScopes == null)
            automaticallyAdjustedScopes = new Dictionary<ResolvedReference2, ContextScopeViewModel.ScopeNodePair>();

        var key = new ResolvedReference2(filePath, node.ToLookup());
        if (!automaticallyAdjustedScopes.ContainsKey(key))
        {
            var scope = key.ToPersistentScope(stepIndex, mode, source);
            automaticallyAdjustedScopes[key] = new ContextScopeViewModel.ScopeNodePair(scope, node);
        }
    }
}
