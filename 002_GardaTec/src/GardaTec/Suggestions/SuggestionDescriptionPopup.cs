using System;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable.Controls.Basic;

namespace GardaTec.Suggestions
{
    public partial class SuggestionDescriptionPopup : UserControl
    {
        private Popup _Popup;
        public SuggestionDescriptionModel Model { get; }

        public SuggestionDescriptionPopup(GUIHost gui, Suggestion suggestion, Popup popup = null)
        {
            // Model has no setter or change notification, so it is assigned before
            // InitializeComponent, where the Border binds to it.
            Model = new SuggestionDescriptionModel(suggestion);
            this.InitializeComponent();
            gui.Theme.ApplyTo(this);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A failed jump is shown to the user instead of escaping the click handler.
            try
            {
                Model.GoToLocation();
            }
            catch (Exception exc)
            {
                GUIHost.ReportError(this, exc);
            }
        }
    }
}
