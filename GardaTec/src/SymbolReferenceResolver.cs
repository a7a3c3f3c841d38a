using System.Collections.Generic;
using System.Linq;

using Dravidor.Core.Tools;

using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;
using ObroVex.Session;
using static ObroVex.Session.SavedAISession;

/// <summary>
/// Merges tracking purposes into one query per symbol, keeping the strongest search type asked for.
/// </summary>
internal class SymbolReferenceResolver
{
    private AiEditSession2 Session;
    private readonly CodeEdit[] Edits;
    private readonly TestCase[] SearchResults;
    public SymbolReferenceResolver(AiEditSession2 session, IEnumerable<ReferenceTrackingRequest.TrackingPurpose> TrackingPurposes, CodeEdit[] edits)
    {
        Session = session;
        Edits = edits;

        var dict = new Dictionary<SymbolKey, SymbolSearchType>();
        foreach (var tp in TrackingPurposes)
        {
            // Tracking level 2 and up needs reference search; lower levels only need the function
            // definition.
            var type = tp.GetTrackingLevel() >= ReferenceTrackingRequest.TrackingLevel.References ? SymbolSearchType.References : SymbolSearchType.FunctionDefinition;
            var key = new SymbolKey(tp.GetLanguageId(), tp.GetSymbolId());
            // This relies on References comparing greater than FunctionDefinition in the enum
            // order.
            if (!dict.TryGetValue(key, out var existing) || existing < type)
                dict[key] = type;

        }
        SearchResults = dict.ArraySelect(kv => new TestCase(kv.Value, kv.Key.LanguageId, kv.Key.SymbolId.ToCanonicalID(), kv.Key.SymbolId.ToString()));
    }

    /// <summary>
    /// Looks the symbols up (on the calling worker thread) and returns the scopes they were found in
    /// for the next step (an impact-analysis follow-up), one per node; the places the model has
    /// already seen in its snippets are left out. Null when nothing new was found.
    /// </summary>
    public PulledScopeSummary Resolve(TaskContext context, int stepIndex)
    {
        if (SearchResults.Length == 0)
            return null;

        Session.Model.WorkspaceServices.ResolveSymbolsFromWorkerThread(context, new TestSelection(SearchResults));

        var seen = new HashSet<ResolvedReference2>();
        var scopes = new List<PersistentScope>();
        foreach (var query in SearchResults)
        {
            foreach (var location in query.GetResults())
            {
                if (!location.IsValid() || IsShownInSnippets(location))
                    continue;
                var key = location.ToResolvedReference();
                if (seen.Add(key))
                    scopes.Add(key.ToPersistentScope(stepIndex + 1, new ReferencedNodeQuotingMode.Full(), new PersistentScopeOrigin.ModelDrivenDiscovery()));
            }
        }

        if (scopes.Count == 0)
            return null;
        return new PulledScopeSummary { Origin = PulledScopeSummary.PulledContextOrigin.ImpactAnalysis, DiscoveredScopes = scopes.ToArray() };
    }

    /// <summary>Whether the line of the location is one of the lines the snippets sent to the model (so it has seen that place).</summary>
    bool IsShownInSnippets(SourceLocation2 location)
    {
        foreach (var edit in Edits ?? new CodeEdit[0])
        {
            if (edit.FilePath != location.Path)
                continue;
            // A snippet without a line map covers the whole file.
            if (edit.ExtraLines == null || edit.ExtraLines.Contains(location.Position.Line))
                return true;
        }
        return false;
    }

    private record struct SymbolKey(string LanguageId, DriverSpecificSymbolID SymbolId);
}

/// <summary>A request to follow symbols that an AI edit changed to where they are used or defined.</summary>
public class ReferenceTrackingRequest
{
    /// <summary>How far a symbol is followed: to its definition only, or to every reference (and beyond).</summary>
    public enum TrackingLevel
    {
        None = 0,
        Definition = 1,
        References = 2,
    }

    /// <summary>A symbol to follow, in a language, with how far to follow it.</summary>
    public class TrackingPurpose
    {
        readonly string _LanguageId;
        readonly DriverSpecificSymbolID _SymbolId;
        readonly TrackingLevel _Level;

        public TrackingPurpose(string languageId, DriverSpecificSymbolID symbolId, TrackingLevel level)
        {
            _LanguageId = languageId;
            _SymbolId = symbolId;
            _Level = level;
        }

        public string GetLanguageId() => _LanguageId;
        public DriverSpecificSymbolID GetSymbolId() => _SymbolId;
        public TrackingLevel GetTrackingLevel() => _Level;

        public override string ToString() => $"{_SymbolId} ({_Level})";
    }
}

/// <summary>
/// What the language postprocessors of an AI reply collect when the prompt asked for the impact of
/// the edits: the symbols the edits changed, to be followed for the next step.
/// </summary>
public class ImpactAnalysisRequest
{
    public List<ReferenceTrackingRequest.TrackingPurpose> Symbols { get; } = new List<ReferenceTrackingRequest.TrackingPurpose>();

    /// <summary>Adds a symbol to follow (a symbol asked for twice is followed as far as the larger level says).</summary>
    public void Track(string languageId, DriverSpecificSymbolID symbolId, ReferenceTrackingRequest.TrackingLevel level)
    {
        if (symbolId.IsValid)
            Symbols.Add(new ReferenceTrackingRequest.TrackingPurpose(languageId, symbolId, level));
    }
}
