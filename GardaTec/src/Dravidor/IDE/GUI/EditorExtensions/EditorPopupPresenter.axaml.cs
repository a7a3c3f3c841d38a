/*
 * Avalonia user control that acts as an editor popup presenter by showing a single plain-text
 * string passed at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using DravidorDevTools.EditorExtensions;
using Dravidor.GUI.Portable;

namespace Dravidor.IDE.GUI.EditorExtensions
{
    public partial class EditorPopupPresenter : UserControl,IPopupPresenter
    {
        public EditorPopupPresenter(string text)
        {
            InitializeComponent();
            // Set after InitializeComponent, so this TextBlock replaces any content the markup
            // loaded.
            Content = new TextBlock() { Text = text };
        }

        public void ApplyDefaultStyle()
        {
        }
    }
}
