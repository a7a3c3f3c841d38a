/*
 * Base for what index listeners receive: the open session, the document lookup and whether the
 * index has finished updating. Subclasses supply abstract hooks for status, error reporting,
 * outline parsing and the name formatter.
 */
using System;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

public abstract class IndexContext {
    public IndexSession operation;
    public SymbolIndexService.DocumentLookup Options;
    public bool IsFinal;

    public abstract INameFormatter Index { get; }

    public IndexContext(IndexSession session, SymbolIndexService.DocumentLookup lookup, bool isFinal) {
        operation = session;
        Options = lookup;
        IsFinal = isFinal;
    }
    public abstract void SetStatus(StatusReport report);
    public abstract void ReportError(Exception error, DocumentPath path);
    public abstract IReconstructedSemanticOutline ComputeOutline(string text);
}
