using ObroVex.GUI.CodeAnnotations;
using System.Windows;

/// <summary>
/// Factory for building scope popup panels based on model type.
/// </summary>
public class ScopePopupFactory : IElementSourceOwner
{
    /// <summary>
    /// Creates the popup UI for the selected model.
    /// </summary>
    object IElementSourceOwner.CreatePopup(IItemsProvider a_Model) => CreatePopup(a_Model);

    public UIElement CreatePopup(IItemsProvider a_Model)
    {
        switch (a_Model)
        {
        case IModeSelector am: return new ScopeModeSelectionPopup() { Model = am };
        case IAnalysisPanel am: return new PrimaryScopePopup(am);
        default: return null;
        }
    }
}
