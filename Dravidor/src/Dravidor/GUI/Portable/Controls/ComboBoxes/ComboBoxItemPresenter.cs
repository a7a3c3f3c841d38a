using System.Linq;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
    /// <summary>
    /// Shows an item of an AdvancedComboBox with the first of the combo box's conditional
    /// templates that matches it, or as text when none does.
    /// </summary>
    public class ComboBoxItemPresenter : ContentControl
    {
        protected override System.Type StyleKeyOverride => typeof(ContentControl);

        protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
        {
            base.OnAttachedToLogicalTree(e);
            var owner = this.FindLogicalAncestorOfType<AdvancedComboBox>();
            var template = owner?.DataTemplates.FirstOrDefault(t => t.Match(Content));
            if (template != null)
                ContentTemplate = template;
        }
    }
}
