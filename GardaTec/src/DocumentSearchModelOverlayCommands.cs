/*
 * Exposes the overlay's actions as commands in the "Editor.Search" group, each forwarding to the
 * model it was built with. Three flip a search option through the model's setters, which reruns
 * the search; one runs find-or-replace-all; one switches between find and replace mode. The option
 * toggles are hidden from menus. ShortcutSuffix reads each command's ReverseLookupTag to print the
 * bound key in tooltips.
 */
using Dravidor.ObjectSystem;

partial class DocumentSearchModel
{
    [CommandGroup("Editor.Search")]
    class DocumentSearchOverlayCommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
    {
        DocumentSearchModel _Model;

        public DocumentSearchOverlayCommandTarget(DocumentSearchModel model)
        {
            _Model = model;
        }

        [VisibleCommand("Toggle Case Sensitive", HideFromMenu = true, ReverseLookupTag = SearchTooltipKind.CaseSensitive2)]
        public void ToggleCaseSensitive(CommandContext2 diagnostics)
        {
            _Model.CaseSensitive = !_Model.CaseSensitive;
        }

        [VisibleCommand("Toggle Word Boundary", HideFromMenu = true, ReverseLookupTag = SearchTooltipKind.WordBoundary2)]
        public void ToggleWordBoundary(CommandContext2 diagnostics)
        {
            _Model.WordBoundary = !_Model.WordBoundary;
        }

        [VisibleCommand("Toggle Use Regex", HideFromMenu = true, ReverseLookupTag = SearchTooltipKind.UseRegex2)]
        public void ToggleUseRegex(CommandContext2 diagnostics)
        {
            _Model.UseRegex = !_Model.UseRegex;
        }

        [VisibleCommand("Find or Replace All", ReverseLookupTag = SearchTooltipKind.FindAll)]
        public void FindOrReplaceAllCommand(CommandContext2 diagnostics)
        {
            _Model.FindOrReplaceAll();
        }

        [VisibleCommand("Toggle Search and Replace", ReverseLookupTag = SearchTooltipKind.ToggleSearchReplace2)]
        public void ToggleSearchReplace(CommandContext2 diagnostics)
        {
            _Model.IsReplacing = !_Model.IsReplacing;
        }
    }
}
