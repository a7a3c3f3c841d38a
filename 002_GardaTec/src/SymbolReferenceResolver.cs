using System.Collections.Generic;

using Dravidor.Core.Tools;

using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>
/// Merges tracking purposes into one query per symbol, keeping the strongest search type asked for.
/// </summary>
internal class SymbolReferenceResolver
{
    private AiEditSession2 Session;
    private readonly CodeEdit[] Edits;
    private readonly SymbolQuery[] SearchResults;
    public SymbolReferenceResolver(AiEditSession2 session, IEnumerable<ReferenceTrackingRequest.TrackingPurpose> TrackingPurposes, CodeEdit[] edits)
    {
        Session = session;
        Edits = edits;

        var dict = new Dictionary<SymbolKey, SymbolSearchType>();
        foreach (var tp in TrackingPurposes)
        {
            // Tracking level 2 and up needs reference search; lower levels only need the function
            // definition.
            var type = (int)tp.GetTrackingLevel() >= 2 ? SymbolSearchType.References : SymbolSearchType.FunctionDefinition;
            var key = new SymbolKey(tp.GetLanguageId(), tp.GetSymbolId());
            // This relies on References comparing greater than FunctionDefinition in the enum
            // order.
            if (!dict.TryGetValue(key, out var existing) || existing < type)
                dict[key] = type;

        }
        SearchResults = dict.ArraySelect(kv => new SymbolQuery(kv.Value, kv.Key.LanguageId, kv.Key.SymbolId.ToCanonicalID(), kv.Key.SymbolId.ToString()));
    }

    private record struct SymbolKey(string LanguageId, DriverSpecificSymbolID SymbolId);
}
