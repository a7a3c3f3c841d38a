using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
    /// <summary>
    /// A text box that offers completions while the user types. The completions come from the
    /// ICompletionSource found as the resource named CompletionProviderKey; they are shown in a
    /// popup under the typed text, where Up and Down pick one and Enter or Tab puts it in. Its
    /// owner sees the keys first through PreviewEditKeyDown.
    /// </summary>
    public class SmartTextBox : TextBox, IFileSystemContext
    {
        public static readonly StyledProperty<string> CompletionProviderKeyProperty =
            AvaloniaProperty.Register<SmartTextBox, string>(nameof(CompletionProviderKey), DefaultIdentifiers.CompletionProviderId);

        public static readonly StyledProperty<ConditionalDataTemplateCollection?> SuggestionTemplatesProperty =
            AvaloniaProperty.Register<SmartTextBox, ConditionalDataTemplateCollection?>(nameof(SuggestionTemplates));

        public static readonly StyledProperty<bool> EnableCompletionPopupsProperty =
            AvaloniaProperty.Register<SmartTextBox, bool>(nameof(EnableCompletionPopups), true);

        public static readonly RoutedEvent<RoutedEventArgs> TextBoxLostFocusEvent =
            RoutedEvent.Register<SmartTextBox, RoutedEventArgs>(nameof(TextBoxLostFocus), RoutingStrategies.Bubble);

        private SelfPositioningPopup? _Popup;
        private ISuggestionProvider? _Session;

        public SmartTextBox()
        {
            AddHandler(KeyDownEvent, Box_PreviewKeyDown, RoutingStrategies.Tunnel);
        }

        protected override Type StyleKeyOverride => typeof(TextBox);

        public string CompletionProviderKey
        {
            get => GetValue(CompletionProviderKeyProperty);
            set => SetValue(CompletionProviderKeyProperty, value);
        }

        /// <summary>How the suggestions of the popup are shown; without templates, by their text.</summary>
        public ConditionalDataTemplateCollection? SuggestionTemplates
        {
            get => GetValue(SuggestionTemplatesProperty);
            set => SetValue(SuggestionTemplatesProperty, value);
        }

        public bool EnableCompletionPopups
        {
            get => GetValue(EnableCompletionPopupsProperty);
            set => SetValue(EnableCompletionPopupsProperty, value);
        }

        /// <summary>The caret position where the current completion started; the popup is placed under it. -1 without a completion.</summary>
        public int AnchorCursorPosition { get; private set; } = -1;

        /// <summary>A key pressed in the box, before the box or the completion popup handle it.</summary>
        public event EventHandler<PreviewKeyEventArgs>? PreviewEditKeyDown;

        /// <summary>A suggestion was put into the text; KeyCharacter tells with which key ('\n' for Enter).</summary>
        public event EventHandler<SuggestionCommittedEventArgs>? SuggestionCommitted;

        /// <summary>The box lost the focus to something other than its completion popup.</summary>
        public event EventHandler<RoutedEventArgs> TextBoxLostFocus
        {
            add => AddHandler(TextBoxLostFocusEvent, value);
            remove => RemoveHandler(TextBoxLostFocusEvent, value);
        }

        public bool IsCompletionPopupOpen => _Popup?.IsOpen == true;

        public BasicCompletionPopup? CompletionPopup => _Popup?.CompletionPopup;

        /// <summary>
        /// Focuses the box and places the caret: Left at the start, Right at the end with all the
        /// text selected (to be replaced by typing), Center at the end with nothing selected.
        /// </summary>
        public void FocusOnEditBox(global::TextAlignment caretPlacement)
        {
            Focus();
            int length = Text?.Length ?? 0;
            switch (caretPlacement)
            {
                case global::TextAlignment.Left:
                    ClearSelection();
                    CaretIndex = 0;
                    break;
                case global::TextAlignment.Right:
                    SelectionStart = 0;
                    SelectionEnd = length;
                    CaretIndex = length;
                    break;
                default:
                    ClearSelection();
                    CaretIndex = length;
                    break;
            }
        }

        /// <summary>The horizontal pixel offset, from the left of the box, of a caret position in the text.</summary>
        public double TextPositionToX(int position)
        {
            var presenter = this.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
            if (presenter == null)
                return 0;
            int length = Text?.Length ?? 0;
            position = Math.Max(0, Math.Min(position, length));
            double x = position >= length ? presenter.TextLayout.WidthIncludingTrailingWhitespace : presenter.TextLayout.HitTestTextPosition(position).X;
            return presenter.TranslatePoint(new Point(x, 0), this)?.X ?? x;
        }

        IPathAccessor IFileSystemContext.LookupFSAccessor()
            => this.TryFindResource(DefaultIdentifiers.FileSystemAccessorId, out var r) ? r as IPathAccessor : null;

        IPathTransformer IFileSystemContext.LookupPathTransformer()
            => this.TryFindResource(DefaultIdentifiers.PathTransformerId, out var r) ? r as IPathTransformer : null;

        private ICompletionSource? FindCompletionSource()
            => CompletionProviderKey != null && this.TryFindResource(CompletionProviderKey, out var r) ? r as ICompletionSource : null;

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (!EnableCompletionPopups || string.IsNullOrEmpty(e.Text))
                return;
            UpdateCompletion(e.Text[e.Text.Length - 1]);
        }

        /// <summary>Starts a completion at the caret for the typed character, or asks the current one for its suggestions again.</summary>
        private void UpdateCompletion(char typedChar)
        {
            string text = Text ?? "";
            int caret = CaretIndex;
            if (_Session == null)
            {
                var source = FindCompletionSource();
                if (source == null)
                    return;
                int anchor = caret;
                _Session = source.TryStartCompletionSession(this, text, ref anchor, typedChar);
                if (_Session == null)
                    return;
                AnchorCursorPosition = Math.Max(0, Math.Min(anchor, text.Length));
            }

            var result = _Session.RequestSuggestions(text, caret, null);
            if (!result.IsVisible)
            {
                CloseCompletion();
                return;
            }
            ShowPopup();
        }

        private void ShowPopup()
        {
            if (_Popup == null)
            {
                var list = new BasicCompletionPopup();
                list.SuggestionClicked += (s, suggestion) => Commit(suggestion, '\n');
                _Popup = new SelfPositioningPopup(list, this, VerticalAlignment.Bottom);
                ((ISetLogicalParent)_Popup).SetParent(this);
                VisualChildren.Add(_Popup);
            }
            _Popup.CompletionPopup.ItemTemplates = SuggestionTemplates;
            _Popup.CompletionPopup.Provider = _Session;
            _Popup.OpenPopup(VerticalAlignment.Bottom);
        }

        private void CloseCompletion()
        {
            if (_Popup != null)
                _Popup.IsOpen = false;
            _Session?.Reset();
            _Session = null;
            AnchorCursorPosition = -1;
        }

        private void Commit(Suggestion? suggestion, char keyCharacter)
        {
            var session = _Session;
            if (session == null || suggestion == null)
                return;
            string text = Text ?? "";
            int position = CaretIndex;
            session.ApplySuggestion(ref text, ref position, suggestion, keyCharacter);
            CloseCompletion();
            SetCurrentValue(TextProperty, text);
            CaretIndex = Math.Max(0, Math.Min(position, text.Length));
            SuggestionCommitted?.Invoke(this, new SuggestionCommittedEventArgs(suggestion, keyCharacter));
        }

        private void Box_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (IsCompletionPopupOpen)
            {
                var list = _Popup!.CompletionPopup;
                switch (e.Key)
                {
                    case Key.Down:
                        list.MoveSelection(1);
                        e.Handled = true;
                        return;
                    case Key.Up:
                        list.MoveSelection(-1);
                        e.Handled = true;
                        return;
                    case Key.Enter:
                    case Key.Tab:
                        if (list.SelectedSuggestion != null)
                        {
                            Commit(list.SelectedSuggestion, e.Key == Key.Enter ? '\n' : '\t');
                            e.Handled = true;
                            return;
                        }
                        break;
                    case Key.Escape:
                        CloseCompletion();
                        e.Handled = true;
                        return;
                }
            }

            var args = new PreviewKeyEventArgs(KeyConverter.ToPortableKey(e.Key), KeyConverter.ToPortableModifiers(e.KeyModifiers));
            PreviewEditKeyDown?.Invoke(this, args);
            if (args.Handled)
                e.Handled = true;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
            // Focus that went into the popup's list is still the box's.
            if (focused != null && _Popup?.Child != null && (focused == _Popup.Child || _Popup.Child.IsVisualAncestorOf(focused)))
                return;
            CloseCompletion();
            RaiseEvent(new RoutedEventArgs(TextBoxLostFocusEvent, this));
        }
    }

    public class SuggestionCommittedEventArgs : EventArgs
    {
        public SuggestionCommittedEventArgs(Suggestion suggestion, char keyCharacter)
        {
            Suggestion = suggestion;
            KeyCharacter = keyCharacter;
        }

        public Suggestion Suggestion { get; }

        /// <summary>The key that put the suggestion in: '\n' for Enter or a click, '\t' for Tab.</summary>
        public char KeyCharacter { get; }
    }
}
