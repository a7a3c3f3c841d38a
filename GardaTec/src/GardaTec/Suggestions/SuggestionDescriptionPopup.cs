/*
 * Shows a suggestion's details in a control whose button click navigates to the suggestion,
 * reporting navigation failures through the app host.
 */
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
        public LocationItemViewModel Model { get; }

        public SuggestionDescriptionPopup(AppHost gui, SuggestionContext suggestion, Popup popup = null)
        {
            // The view model is built before the XAML loads, so it already exists while the markup
            // initializes.
            Model = new LocationItemViewModel(suggestion);
            this.InitializeComponent();
            gui.Themes.OnControlAttached(this);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.Navigate();
            }
            catch (Exception exc)
            {
                // Navigation errors are reported here instead of escaping the click handler.
                AppHost.ReportException(this, exc);
            }
        }
    }
}
