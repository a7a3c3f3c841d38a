/*
 * Turns a set of source files into parsed outlines, then gathers context items from them and
 * merges their edits back into the order of the input files. It also resolves tool requests
 * (symbol lookups, debugger-reported lines and whole-file loads) into references with one
 * worker-thread resolve call. Finally, it splits a text response into plain-text and fenced code
 * blocks and can pull JSON out of them. A small locked set of ids, valid for one version number at
 * a time, sits alongside these.
 */
using Dravidor.Core;
using Dravidor.Core.Tools;
using ObroVex;
using ObroVex.Debugger;
using DravidorDevTools;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats;
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Keeps ids only for the latest version number seen. Any call with a different version first
/// clears the set and adopts that version. For example, AddForKey(3, 7) then ContainsForKey(3, 7)
/// is true, but ContainsForKey(4, 7) switches to version 4, clears, and returns false. Every access
/// takes the same lock.
/// </summary>
public class LockedIntSetCache
{
    readonly object sync = new object();
    readonly HashSet<int> lookedAt = new HashSet<int>();
    /// <summary>
    /// Starts at -1, and Reset restores it, so a first call passing -1 matches without clearing.
    /// </summary>
    int cacheVersion = -1;

    public void Reset()
    {
        lock(sync)
        {
            lookedAt.Clear();
            cacheVersion = -1;
        }
    }

    /// <summary>
    /// A read with a new version is not side-effect free: it clears every id stored under the old
    /// version.
    /// </summary>
    public bool ContainsForKey(int version, int id)
    {
        lock(sync)
        {
            if(cacheVersion != version)
            {
                cacheVersion = version;
                lookedAt.Clear();
            }

            return lookedAt.Contains(id);
        }
    }

    public void AddForKey(int version, int id)
    {
        lock(sync)
        {
            if(cacheVersion != version)
            {
                cacheVersion = version;
                lookedAt.Clear();
            }

            lookedAt.Add(id);
        }
    }
}

/// <summary>
/// Holds one parsed outline per group of files that share an OutlineParser, plus at most one
/// FallbackOutline for the rest. FindOutline, CollectScopeResults and MergeEdits all walk these
/// outlines in list order.
/// </summary>
public class SemanticOutlineSet : IDisposable
{
    readonly AIEditingEngine engine;
    OutlineSourceFile[] files;
    List<ParsedOutline> pendingOutlines = new List<ParsedOutline>();

    public SemanticOutlineSet(AIEditingEngine engine, OutlineSourceFile[] files, TaskContext context,
                              Action<Exception> warningLogger, CodeMergingStrategy mergingStrategy)
    {
        this.engine = engine;
        this.files = files;

        var filesToConsider = new List<ParsedOutline>();
        var filesUsingDefaultMergeStrategy = new List<OutlineSourceFile>();
        // The reference depth comes from the project store and is forced to 0 when deterministic
        // reference collection is switched off.
        var discoveryOptions = new ReferenceDiscoveryOptions
        {
            CaptureReferenceDepth = engine.ProjectInfoProvider.store.Value.DeterministicReferenceDiscoveryDepth
        };

        if(!engine.ProjectInfoProvider.store.Value.CollectDeterministicReferences)
            discoveryOptions.CaptureReferenceDepth = 0;

        var resolver = new ReferenceResolver(engine.WorkspaceServices.GetCodeTrimmingSettings(engine.ProjectInfoProvider.store), discoveryOptions);

        // Files are grouped by the parser _getParsingParser returns, and each OutlineParser group
        // is parsed in one call. A null key, from a missing snapshot or a non-OutlineParser
        // parser, fails the pattern check below.
        foreach(var group in files.GroupBy(_getParsingParser))
        {
            if(group.Key is OutlineParser ep)
            {
                var outline = ep.TryParseFiles(context, group.ToArray(), warningLogger, resolver, mergingStrategy);
                if(outline != null)
                {
                    filesToConsider.Add(outline);
                    continue;
                }
            }

            // Reached when the group has no OutlineParser key or TryParseFiles returned null;
            // those files fall back.
            filesUsingDefaultMergeStrategy.AddRange(group);
        }

        // All leftover files share a single fallback outline, created only when at least one file
        // is left.
        if(filesUsingDefaultMergeStrategy.Count > 0)
            filesToConsider.Add(new FallbackOutline(context, filesUsingDefaultMergeStrategy.ToArray(), warningLogger));

        pendingOutlines = filesToConsider;
    }

    /// <summary>
    /// Inline files yield their snapshot's parser of any type; other files yield it only when it is
    /// an OutlineParser, otherwise null.
    /// </summary>
    ISemanticOutlineParser _getParsingParser(OutlineSourceFile f)
    {
        if(f.IsInline)
            return f.Snapshot?.Parser;

        return f.Snapshot?.Parser as OutlineParser;
    }

    /// <summary>
    /// After disposal the list is empty, so FindOutline returns null, CollectScopeResults returns
    /// an empty array and MergeEdits returns the default.
    /// </summary>
    public void Dispose()
    {
        DisposeHelper.DisposeAll(pendingOutlines);
        pendingOutlines.Clear();
    }

    /// <summary>
    /// The first outline, in list order, whose lookup returns non-null wins.
    /// </summary>
    public WrappedSemanticOutline FindOutline(DocumentPath doc)
    {
        foreach(var parser in pendingOutlines)
        {
            var outline = parser.tryLookupOutline(doc);
            if(outline != null)
                return outline;
        }

        return null;
    }

    public DocumentContextItem[] CollectScopeResults(List<PersistentScope> metadataScopes, int version)
    {
        // Drops scopes that came from deterministic references or whose mode suppresses auto
        // references. A scope with a null Mode is kept.
        var meta = metadataScopes.EnsureNotNull().ArrayWhere(m => !(m.Origin is PersistentScopeOrigin.DeterministicReference) && m.Mode?.SuppressAutoReferences != true);
        var nodes = new List<DocumentContextItem>();
        foreach(var parser in pendingOutlines)
        {
            // A null result from an outline is treated as no items.
            nodes.AddRange(parser.CollectNodeCandidatesForAIEditing(version, meta) ?? new DocumentContextItem[0]);
        }

        return nodes.ToArray();
    }

    /// <summary>
    /// Concatenates each outline's assembly starting from the default value, then sorts edits by
    /// the index of their source path in files. With files [A, B], edits from B, A and an unknown
    /// path come out as A, B, unknown. OrderBy is stable, so ties keep their concatenation order.
    /// </summary>
    public MergedEdits MergeEdits(CodeMergingStrategy strategy, PersistentScope[] incomingMetadata)
    {
        var res = default(MergedEdits);
        foreach(var parser in pendingOutlines)
            res = MergedEdits.Concat(res, parser.CreateAssembly(strategy, incomingMetadata));

        if(!res.Edits.IsNullOrEmpty())
        {
            var orders = System.Linq.Enumerable.Range(0, files.Length).ToOverridingDictionary(i => files[i].DocumentPath);
            // Edits without a source path, or whose path is not in files, sort last via
            // int.MaxValue.
            res.Edits = res.Edits.OrderBy(c => orders.TryGetValue(c.Source?.FilePath ?? default, out var order) ? order : int.MaxValue).ToArray();
        }

        return res;
    }
}

public class SourceLocationLoader
{
    readonly CodeEdit[] fileCandidates;
    readonly DocumentRegistry documents;
    readonly ITaskList taskList;

    public SourceLocationLoader(CodeEdit[] fileCandidates, DocumentRegistry documents, ITaskList taskList)
    {
        this.fileCandidates = fileCandidates;
        this.documents = documents;
        this.taskList = taskList;
    }

    /// <summary>
    /// Sorts each request by type. Symbol lookups become queued commands, and a build failure
    /// completes that call with the exception message. Location loads are validated, and whole-file
    /// loads are attached at once. Anything else is handed back untouched through
    /// previewsToRequestedData. All queued work is then resolved in one
    /// ResolveSymbolsFromWorkerThread call before any accepted call is completed.
    /// </summary>
    public ResolvedReference2[] ResolveSymbols(TaskContext context, AIEditingEngine engine, IDebugCallContext<IDEControlCallContext>[] requests, out List<IDebugCallContext<IDEControlCallContext>> previewsToRequestedData)
    {
        int lineCount = 0;
        var symbolRequests = new List<SymbolLookupCommand>();
        var locationRequests = new List<LocationRequest>();
        var filesToAttach = new List<DocumentPath>();
        var shownLines = new ShownLinesTracker(fileCandidates);
        previewsToRequestedData = new List<IDebugCallContext<IDEControlCallContext>>();

        foreach(var origin in requests)
        {
            if(origin is SymbolLookupTools.LookupSymbolFromCode lookup)
            {
                try
                {
                    var req = lookup.BuildQueuedLookup(documents);
                    taskList?.Add(req.Status);
                    symbolRequests.Add(req);
                }
                catch(Exception ex)
                {
                    lookup.CallObject.CompleteWithError(ex.Message);
                }
            }
            else if(origin is SymbolLookupTools.LoadFunctionForLocation func)
            {
                // Counts every location request, including ones rejected below, so the status
                // report compares found locations against all of them.
                lineCount++;
                if(func.LineNumber > 0)
                {
                    var path = documents.FindDocumentByName(func.FileName);
                    if(path.IsValid)
                    {
                        if(shownLines.WasShown(path, func.LineNumber - 1))
                            func.CallObject.CompleteWithError($"line {func.LineNumber} of {func.FileName} is already shown previously");
                        else if(documents.HasBreakpoint(path, func.LineNumber - 1))
                        {
                            var dl               = new DravidorDevTools.Debugging.DebuggerSourceLocation(path, func.LineNumber);
                            var objectToErrorOut = new SourceLocation2(dl.File, new DravidorDevTools.Editor.Coordinates.SourceCoordinates(dl.ZeroBasedLine, int.MaxValue), null);
                            locationRequests.Add(new LocationRequest(func, objectToErrorOut));
                        }
                        else
                            func.CallObject.CompleteWithError($"This tool only works for lines explicitly reported by the debugger. Line {func.LineNumber} in {func.FileName} was not explicitly reported.");
                    }
                    else
                        func.CallObject.CompleteWithError("Invalid file/line");
                }
                else
                    func.CallObject.CompleteWithError("Invalid file/line");
            }
            else if(origin is SymbolLookupTools.LoadEntireFile entireFile)
            {
                var path = documents.FindDocumentByName(entireFile.FileName);
                if(path.IsValid)
                {
                    entireFile.CallObject.CompleteWithText("attached");
                    filesToAttach.Add(path);
                }
                else
                    entireFile.CallObject.CompleteWithError(path.IsValid ? "Failed to read file: " + entireFile.FileName : "Unknown file: " + entireFile.FileName);
            }
            else
                previewsToRequestedData.Add(origin);
        }

        SymbolLookupCommand.StatusReporter logOperationHandle = null;

        // A status entry is added only when at least one location request was seen.
        if(lineCount > 0)
            taskList?.Add(logOperationHandle = new SymbolLookupCommand.StatusReporter("Loading " + Pluralizer.Pluralize(lineCount, "location", Pluralizer.CountFormat.Default), DravidorDevTools.Debugging.DebugExpressionPreviewIcon.Script));

        var selection = new TestSelection(fileCandidates, symbolRequests.ToArray())
        {
            Tags = locationRequests.ArraySelect(l => l.Location)
        };

        engine.WorkspaceServices.ResolveSymbolsFromWorkerThread(context, selection);

        if(logOperationHandle != null)
        {
            // Every queued entry carries a non-null Location. With three location requests of
            // which one was rejected above, two count here and the report reads "2/3 found".
            int completedRequests = locationRequests.Count(l => l.Location != null);
            if(completedRequests == lineCount)
                logOperationHandle.Report("done", StatusReportType.Success);
            else if(completedRequests == 0)
                logOperationHandle.Report("failed", StatusReportType.Error);
            else
                logOperationHandle.Report($"{completedRequests}/{lineCount} found", StatusReportType.Warning);
        }

        // Collected after resolution so symbol commands can return the locations they found.
        var lookupObjects = symbolRequests.SelectMany(r => r.GetLocations()).Concat(locationRequests.Select(r => r.Location)).ToList();

        foreach(var l in locationRequests)
        {
            // Each accepted location call gets a small object whose "symbol" value is the primary
            // name, or "-" when there is none.
            var sb = new FrameTextBuilder();
            using(var block = sb.BeginObject())
                block.SetValue("symbol", l.Location.ToResolvedReference().GetNodeLookup().PrimaryName ?? "-");
            l.Request.CallObject.CompleteWithText(sb.GetText());
        }

        foreach(var r in symbolRequests)
        {
            // The report text is formatted before the status is reported and the call completed.
            string txt = r.FormatReport(documents);
            r.ReportStatus();
            r.ToolCall.CompleteWithText(txt);
        }

        // Only references with a valid path are kept. Each attached file follows as a reference
        // with a default second argument.
        return lookupObjects.Select(l => l.ToResolvedReference()).Where(r => r.GetPath().IsValid).Concat(filesToAttach.Select(p => new ResolvedReference2(p, default))).ToArray();
    }

    /// <summary>
    /// Records, per file path, which lines the candidate edits already show. A later edit for the
    /// same path replaces the earlier entry, and a null edits array gives an empty tracker.
    /// </summary>
    class ShownLinesTracker
    {
        readonly Dictionary<DocumentPath, ShownLineSet> files = new Dictionary<DocumentPath, ShownLineSet>();

        public ShownLinesTracker(CodeEdit[] edits)
        {
            foreach(var edit in edits ?? new CodeEdit[0])
            {
                var path = edit.Source?.FilePath;
                if(path.HasValue && path.Value.IsValid)
                    files[path.Value] = new ShownLineSet(edit);
            }
        }

        public bool WasShown(DocumentPath path, int line)
        {
            return files.TryGetValue(path, out var set) && set.IsLineShown(line);
        }

        class ShownLineSet
        {
            readonly HashSet<int> lines;
            readonly bool allLinesShown;

            public ShownLineSet(CodeEdit edit)
            {
                // A null VisibleLines means the whole file is shown, so every line counts as
                // already shown.
                if(edit.VisibleLines == null)
                {
                    allLinesShown = true;
                    return;
                }

                lines = new HashSet<int>(edit.VisibleLines);
            }

            public bool IsLineShown(int line)
            {
                if(allLinesShown)
                    return true;

                return lines?.Contains(line) ?? false;
            }
        }
    }

    /// <summary>
    /// Pairs a location tool call with the source location queued for it.
    /// </summary>
    private record struct LocationRequest(SymbolLookupTools.LoadFunctionForLocation Request, SourceLocation2 Location);
}

public class ResponseBlockParser
{
    /// <summary>
    /// Drops lines that are not IsNonTrivial from both ends. For ["a", "", ""], firstTop is 0 and
    /// firstBottom is 0, so the last two lines go. A list of only blank lines is emptied by the
    /// first RemoveRange.
    /// </summary>
    static void TrimEmptyLines(List<string> lines)
    {
        int firstTop = 0;
        while(firstTop < lines.Count && !lines[firstTop].IsNonTrivial())
            firstTop++;

        int firstBottom = lines.Count - 1;
        while(firstBottom >= firstTop && !lines[firstBottom].IsNonTrivial())
            firstBottom--;

        if(firstTop > 0)
            lines.RemoveRange(0, firstTop);

        if(firstBottom < lines.Count - 1)
            lines.RemoveRange(firstBottom + 1, lines.Count - 1 - firstBottom);
    }

    /// <summary>
    /// Walks the lines once. A line starting with ``` (after spaces, tabs and opening brackets)
    /// opens a code block, or closes the open one. When a block opens, the text gathered since the
    /// last block is searched backwards for a heading, emitted trimmed as a text block, and the new
    /// block takes its language from the fence line. PATCHMAP lines attach to the previous finished
    /// code block.
    /// </summary>
    public static ResponseBlock[] ParseBlocks(IEnumerable<string> text, IEnumerable<string> knownFileNames)
    {
        var res = new List<ResponseBlock>();
        // Known names are normalized so headings can be matched in the same form. The JSON
        // overload passes null here.
        var names = knownFileNames.EnsureNotNull().Select(n => TextNormalizer.NormalizePath(n)).Where(s => !string.IsNullOrEmpty(s)).ToHashSet2();

        var region = new List<string>();
        ResponseBlock.CodeFenceBlock currentRegion = null;

        // Group 1 captures the opening brace, so the substring from its index keeps the JSON.
        // Group 2 is the file or type value. For a heading such as # EDIT: {"file": "a.cs"}, the
        // name is a.cs and the metadata is {"file": "a.cs"}.
        var eagerMarker = new System.Text.RegularExpressions.Regex(@"^ *# *EDIT *: *(\{)""file""[ \t]*:[ \t]*""([^""]+)""");
        var eagerMetadataMarker = new System.Text.RegularExpressions.Regex(@"^ *# *METADATA *: *(\{)""type""[ \t]*:[ \t]*""([^""]+)""");
        var patchMap = new System.Text.RegularExpressions.Regex(@"^ *# *PATCHMAP *: *(\{)");

        var lines = text.ToArray();
        for(int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if(line.TrimStart(' ', '\t', '{', '(', '[').StartsWith("```"))
            {
                // Inside an open block any fence-like line closes it, so fences cannot nest.
                if(currentRegion != null)
                {
                    currentRegion.Lines = region.ToArray();
                    region.Clear();
                    res.Add(currentRegion);
                    currentRegion = null;
                    continue;
                }

                string filename = "";
                string eagerMetadata = null;

                //Backtrack to find a filename
                int j;

                // Walks back from the end of the pending text to find a heading for the new code
                // block, skipping blank lines. Only the first non-blank line is examined; if it
                // matches a rule, that line and everything after it are removed from the
                // surrounding text block.
                for(j = region.Count - 1; j >= 0; j--)
                {
                    string t = region[j].Trim();
                    if(t == "")
                        continue;

                    var m = eagerMarker.Match(t);
                    if(m.Success)
                    {
                        region.RemoveRange(j, region.Count - j);
                        filename = m.Groups[2].Value;
                        eagerMetadata = t.Substring(m.Groups[1].Index);
                        break;
                    }
                    else if((m = eagerMetadataMarker.Match(t)).Success)
                    {
                        region.RemoveRange(j, region.Count - j);
                        filename = m.Groups[2].Value;
                        eagerMetadata = t.Substring(m.Groups[1].Index);
                        break;
                    }
                    else if(t.Trim().StartsWith("#"))
                    {
                        if(!region.Skip(j + 1).Any(l => l.Trim() != ""))
                        {
                            filename = t.Trim();
                            region.RemoveRange(j, region.Count - j);
                            break;
                        }
                    }

                    // Lines that did not match above still reach the known-name and bold-heading
                    // checks; a non-blank line that matches nothing ends the search.
                    string canonical = TextNormalizer.NormalizePath(t);
                    // Matches against the normalized form, and the block name is stored in that
                    // form.
                    if(names.Contains(canonical))
                    {
                        region.RemoveRange(j, region.Count - j);
                        filename = canonical;
                        break;
                    }
                    else if(t.StartsWith("**") && (t.EndsWith("**:") || t.EndsWith("**")))
                    {
                        region.RemoveRange(j, region.Count - j);
                        filename = t.Trim(' ', '\t', '\r', '*', ':');
                        break;
                    }

                    break;
                }

                if(region.Count > 0)
                {
                    TrimEmptyLines(region);
                    res.Add(new ResponseBlock.TextBlock2 { Lines = region.ToArray() });
                }
                region.Clear();
                // Language is the fence line with backticks stripped from the front, so ```json
                // gives json. FilePath holds the EDIT or METADATA JSON text, not a path.
                currentRegion = new ResponseBlock.CodeFenceBlock()
                {
                    Name = filename,
                    Language = line.Trim().TrimStart('`'),
                    FilePath = eagerMetadata
                };
            }
            else
            {
                var m = patchMap.Match(line);
                // A PATCHMAP line is taken from its brace onward. Following lines are appended
                // until the text contains a closing brace, and i advances past each appended line
                // so they are not processed again. When the last block is not a code fence, the
                // line stays as ordinary text.
                if(m.Success && res.LastOrDefault() is ResponseBlock.CodeFenceBlock lastRegion) //Handle BUG where patchmap goes separate from the file name
                {
                    string patchMapValue = line.Substring(m.Groups[1].Index);
                    for(; !patchMapValue.Contains("}") && i+1<lines.Length; i++)
                        patchMapValue += "\n" + lines[i + 1];

                    lastRegion.Metadata = patchMapValue;
                }
                else
                    region.Add(line);
            }
        }

        // Lines left at the end belong to an unclosed code block if one is open; otherwise they
        // form a trimmed text block.
        if(region.Count > 0)
        {
            if(currentRegion != null)
            {
                currentRegion.Lines = region.ToArray();
                res.Add(currentRegion); //Still need to add regardless of whether it's empty
            }
            else
            {
                TrimEmptyLines(region);
                res.Add(new ResponseBlock.TextBlock2 { Lines = region.ToArray() });
            }
        }

        return res.ToArray();
    }

    /// <summary>
    /// Splits the raw text into blocks with no known file names, then tries the JSON search.
    /// </summary>
    public static T1 TryParseAsJsonIfPossible<T1>(IEnumerable<string> data, Func<JSONObject, T1> parser, Action<Exception> logger = null)
    {
        return TryParseAsJsonIfPossible(ParseBlocks(data, null).ToArray(), parser, logger);
    }

    public static T1 TryParseAsJsonIfPossible<T1>(ResponseBlock[] regions, Func<JSONObject, T1> parser, Action<Exception> logger = null)
    {
        // Tries json code blocks from last to first. A parse or parser exception is logged and the
        // next block is tried, so the last block that converts wins.
        foreach(var region in regions.OfType<ResponseBlock.CodeFenceBlock>().Reverse())
        {
            if(region.Language == "json")
                try
                {
                    var parsed = JsonParser.Parse(string.Join("\n", region.Lines));
                    return parser(parsed);
                }
                catch(Exception ex)
                {
                    logger?.Invoke(ex);
                }
        }

        // Falls back to the whole response only when it is a single plain-text block.
        if(regions.Length == 1 && regions[0] is ResponseBlock.TextBlock2 srt)
            try
            {
                var parsed = JsonParser.Parse(string.Join("\n", srt.Lines));
                return parser(parsed);
            }
            catch(Exception ex)
            {
                logger?.Invoke(ex);
            }

        return default;
    }
}

/// <summary>
/// Lines holds the block's content, without the fence lines or the removed heading.
/// </summary>
public abstract class ResponseBlock
{
    public string[] Lines;

    public class TextBlock2 : ResponseBlock
    {
    }

    public class CodeFenceBlock : ResponseBlock
    {
        public string Language;
        public string Name;
        public string FilePath;
        /// <summary>
        /// Maps Name to FileName, Language to Extension, FilePath (the EDIT or METADATA JSON) to
        /// EagerMetadata, and Metadata (the PATCHMAP JSON) to PatchMap.
        /// </summary>
        public CodeEdit ToCodeEdit()
        {
            return new CodeEdit()
            {
                FileName = Name,
                Extension = Language,
                Lines = Lines,
                EagerMetadata = FilePath,
                PatchMap = Metadata
            };
        }

        public string Metadata;
    }
}
