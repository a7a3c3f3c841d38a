/*
 * Presenter variant built with a null first argument and the ReuseRegularTextBoxColors flag, and
 * with the line-number bar hidden.
 */
namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public sealed class AdvancedEditorPresenterWithSystemColors : AdvancedEditorPresenter
    {
        public AdvancedEditorPresenterWithSystemColors() : base(null, AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors)
        {
            ShowLineNumberBar = false;
        }
    }
}
