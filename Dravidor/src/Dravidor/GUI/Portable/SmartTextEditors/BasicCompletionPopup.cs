using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
    /// <summary>
    /// The list of a completion popup: the suggestions that the provider has for the typed text,
    /// or its EmptyText when it has none. It follows the provider as the suggestions change.
    /// </summary>
    public class BasicCompletionPopup : UserControl
    {
        private readonly ListBox _List;
        private readonly TextBlock _EmptyText;
        private ISuggestionProvider? _Provider;

        public BasicCompletionPopup()
        {
            _List = new ListBox { MaxHeight = 300, MinWidth = 150 };
            _List.AddHandler(PointerReleasedEvent, List_PointerReleased, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            _EmptyText = new TextBlock { Margin = new Avalonia.Thickness(5), IsVisible = false };
            Content = new Border
            {
                BorderThickness = new Avalonia.Thickness(1),
                Child = new StackPanel { Children = { _List, _EmptyText } },
            };
        }

        /// <summary>The popup that shows the list; SelfPositioningPopup sets it.</summary>
        public SelfPositioningPopup? Popup { get; set; }

        public ConditionalDataTemplateCollection? ItemTemplates
        {
            set
            {
                _List.DataTemplates.Clear();
                if (value != null)
                    _List.DataTemplates.AddRange(value);
            }
        }

        public ISuggestionProvider? Provider
        {
            get => _Provider;
            set
            {
                if (_Provider == value)
                {
                    Refresh();
                    return;
                }
                if (_Provider != null)
                    _Provider.PropertyChanged -= Provider_PropertyChanged;
                _Provider = value;
                if (_Provider != null)
                    _Provider.PropertyChanged += Provider_PropertyChanged;
                Refresh();
            }
        }

        public Suggestion? SelectedSuggestion => _List.SelectedItem as Suggestion;

        /// <summary>A suggestion the user clicked.</summary>
        public event EventHandler<Suggestion>? SuggestionClicked;

        private void Provider_PropertyChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

        /// <summary>Shows the provider's current suggestions, with the first one picked.</summary>
        public void Refresh()
        {
            var items = _Provider?.FilteredSuggestions ?? Array.Empty<Suggestion>();
            _List.ItemsSource = items;
            _List.SelectedIndex = items.Length > 0 ? 0 : -1;
            _List.IsVisible = items.Length > 0;
            _EmptyText.Text = _Provider?.EmptyText;
            _EmptyText.IsVisible = items.Length == 0 && !string.IsNullOrEmpty(_EmptyText.Text);
        }

        /// <summary>Picks the suggestion <paramref name="delta"/> places further, stopping at the ends of the list.</summary>
        public void MoveSelection(int delta)
        {
            int count = _List.ItemCount;
            if (count == 0)
                return;
            int index = Math.Max(0, Math.Min(count - 1, _List.SelectedIndex + delta));
            _List.SelectedIndex = index;
            _List.ScrollIntoView(index);
        }

        private void List_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (SelectedSuggestion is Suggestion s)
                SuggestionClicked?.Invoke(this, s);
        }
    }
}
