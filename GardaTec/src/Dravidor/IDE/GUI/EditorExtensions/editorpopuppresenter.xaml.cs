/*
 * Shows editor popup content as a single TextBlock holding the text given at construction;
 * ApplyDefaultStyle does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.IDE.GUI.EditorExtensions
{
    /// <summary>
    /// Interaction logic for EditorPopupPresenter.xaml
    /// </summary>
    public partial class EditorPopupPresenter : UserControl, IEditorPopup
    {
        public EditorPopupPresenter(string initialText)
        {
            InitializeComponent();
            // Set after InitializeComponent, so it replaces any content loaded from markup.
            Content = new TextBlock() { Text = initialText };
        }

        public void ApplyDefaultStyle()
        {
        }
    }
}
