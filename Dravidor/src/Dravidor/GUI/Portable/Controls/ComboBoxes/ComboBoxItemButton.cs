using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes;

/// <summary>
/// Button inside an item that reports its click to the owning AdvancedComboBox.
/// </summary>
public class ComboBoxItemButton : Button
{
    protected override System.Type StyleKeyOverride => typeof(Avalonia.Controls.Button);

	protected override void OnClick()
	{
		// Does nothing beyond a normal click outside an AdvancedComboBox item.
		if (this.FindAncestorOfType <ComboBoxItem>() is {} ci)
			if (ItemsControl.ItemsControlFromItemContainer(ci) is AdvancedComboBox ac)
                ac.OnItemButtonClicked(ci, this);
		base.OnClick();
    }
}
