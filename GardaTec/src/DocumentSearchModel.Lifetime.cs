/*
 * Wires the search overlay model to its editor for its lifetime. The constructor gets a presenter,
 * throwing if none is returned, registers the overlay's command target and subscribes to selection
 * changes. Each selection change marks the search session outdated, and Dispose removes that
 * handler.
 */
using System;
using Dravidor.ObjectSystem;

partial class DocumentSearchModel
{
    public DocumentSearchModel(DocumentSearchProvider core, DocumentSearchProvider.IDocumentSearchContext doc)
        : base(ErrorReporter.CreateChild(((IFocusAware)doc.Navigation).SystematicNode, "DocumentSearchModel"))
    {
        provider = core;
        context = doc;

        presentableControl = context.GetSearchView(this) ?? throw new Exception("Failed to create the search presenter");
        ErrorReporter.RegisterCommandTarget(SystematicNode, new DocumentSearchOverlayCommandTarget(this), default(CommandFlags));
        context.Navigation.GetView().AddSelectionHandler(this.OnSelectionChanged);
    }

    private void OnSelectionChanged(object? sender, SelectionChangedArgs2 e)
    {
        session.SetUpToDate(false);
    }

    public override void Dispose()
    {
        base.Dispose();
        context.Navigation.GetView().RemoveSelectionHandler(OnSelectionChanged);
    }
}
