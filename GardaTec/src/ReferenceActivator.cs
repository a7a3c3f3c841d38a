/*
 * Handles clicks on prompt reference links by reference kind: techniques open in the host's
 * technique view, files with a valid path open in the IDE, and symbols select a scope by key.
 * Layout is suppressed when there are no references.
 */
using System.Collections.Generic;
using ObroVex.Session;
using static ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow;

class ReferenceActivator : LinkHighlighter
{
    readonly ModelImpl _model;

    public ReferenceActivator(ModelImpl model)
    {
        _model = model;
    }

    protected override bool IsLayoutSuppressed()
    {
        // A missing session or prompt model yields null here, which counts the same as an empty
        // dictionary.
        Dictionary<string, PromptBasedReference> references = _model.SessionModel?.PromptModel?.GetReferences();
        return references == null || references.Count == 0;
    }

    protected override void OnLinkActivated(ReferenceArgs args)
    {
        // Arguments that are not prompt reference spans are ignored.
        var span = args as PromptReferenceSpan;
        if (span != null)
        {
            var reference = span.Reference;

            var tech = reference as PromptBasedReference.TechniqueReference;
            if (tech != null)
            {
                _model.SessionModel.host.ShowTechniques(new TechniqueHolder(tech));
                return;
            }

            var file = reference as PromptBasedReference.FileReference;
            if (file != null)
            {
                // A file reference with an invalid path does nothing and is never tried as a
                // symbol.
                if (file.FullPath.IsValid)
                {
                    _model.SessionModel.host.IdeHost.Open(file.FullPath, -1, -1, null, false);
                    return;
                }
            }
            else
            {
                // The scope key comes from the persistent scope built with -1.
                var symbol = reference as PromptBasedReference.SymbolReference;
                if (symbol != null)
                    _model.SessionModel.RequestContext.TrySelectScope(symbol.ToPersistentScope(-1).ComputeKey());
            }
        }
    }
}
