/*
 * Turns the clicks and keys of a search-and-replace overlay into calls on the DocumentSearchModel
 * given to the constructor. While the overlay is visible, a keyboard shortcut sink from the
 * model's scope gets the first chance at every key press. The model's action hook moves focus to
 * the box for the current mode. Each button and key handler catches any exception and shows it as
 * an error message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.GUI.Root;
using Dravidor.ObjectSystem;

namespace Dravidor.IDE.GUI.Search
{
    public partial class DocumentSearchOverlay : UserControl
    {
        /// <summary>
        /// Null while the overlay is hidden, and also when the model's node or scope yields no
        /// sink.
        /// </summary>
        KeyboardShortcutSink _KeyboardShortcutSink;

        public DocumentSearchOverlay(DocumentSearchModel model)
        {
            // Assigned before InitializeComponent so the model is already set when the markup
            // loads.
            Model = model;
            InitializeComponent();
            // The shortcut sink lives only while the overlay is visible: the old one is always
            // disposed first, so hiding or reshowing never leaves two sinks dispatching.
            this.MonitorVisibility(visible =>
            {
                DisposeHelper.Dispose(ref _KeyboardShortcutSink);
                // With a null node or scope no sink is created, and PreviewKeyDown then leaves
                // every key unhandled.
                if (visible)
                    _KeyboardShortcutSink = ((ISystematicNode)Model.SystematicNode)?.GetScope()?.CreateNativeKeyboardInputSink(this);

            });

            // Keys are offered to the command shortcuts in the preview phase, before the text
            // boxes handle them.
            base.PreviewKeyDown += PreviewKeyDown;

            // The model calls this before an action; it moves focus to the box for the current
            // mode and always permits the action.
            model.isActionAllowed = () =>
            {
                // IsReplacing picks the box, so toggling the mode changes where the next action
                // puts focus.
                if (Model.IsReplacing)
                    txtReplace.Focus();
                else
                    txtSearch.Focus();

                return true;
            };
        }

        /// <summary>
        /// This method shares its name with the UIElement event, which is why the constructor
        /// subscribes through base.
        /// </summary>
        private void PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The key counts as handled only when a sink exists and dispatched a matching
            // shortcut.
            e.Handled = _KeyboardShortcutSink?.TryHandleShortcut(KeyEventConverter.ToKeyInfo(e).ToShortcut()) ?? false;
        }

        /// <summary>
        /// Set once in the constructor; every handler below reads it.
        /// </summary>
        public DocumentSearchModel Model { get; }

        /// <summary>
        /// Enter passes null to FindNext, while the arrow buttons pass false for next and true for
        /// previous; what null means is up to the model.
        /// </summary>
        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape is marked handled so the key does not also reach the document behind the
                // overlay.
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Model.RaiseRequestingClose();
                }
                else if (e.Key == Key.Enter)
                    Model.FindNext(null);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The text is cleared by setting null, not an empty string.
                Model.SearchText = null;
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RaiseRequestingClose();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void ToggleSearchReplace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.IsReplacing = !Model.IsReplacing;
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void GoToNextMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // False searches towards the next match.
                Model.FindNext(false);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void GoToPreviousMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // True searches towards the previous match.
                Model.FindNext(true);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Escape closes as in the search box, but Enter replaces the current match instead of
        /// finding the next one.
        /// </summary>
        private void txtReplace_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Model.RaiseRequestingClose();
                }
                else if (e.Key == Key.Enter)
                    Model.ReplaceCurrentMatch();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {
            // SelectAll is queued at Loaded priority, so it runs only after the focus event has
            // been processed.
            if (sender is TextBox txt)
                txt.Dispatcher.BeginInvoke(() => txt.SelectAll(), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ClearReplace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ReplaceText = null;
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void ReplaceOne_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ReplaceCurrentMatch();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Whether this finds or replaces all is decided by the model, presumably from IsReplacing.
        /// </summary>
        private void FindOrReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.FindOrReplaceAll();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void lstMode_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter in the mode list runs the next find or replace, as chosen by the model.
                if (e.Key == Key.Enter)
                    Model.FindOrReplaceNext();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }
    }
}
