/*
 * Keyboard, mouse and drag-drop handlers for the terminal tool window. They pass almost all work
 * to the view model in Model and keep keyboard focus among the command line editor, the terminal
 * output, the directory list, the contents filter and the search box. Keys for the directory
 * contents take one shared path: shortcuts first, then Alt+key filter typing, then navigation keys
 * handled by the model. Which pane accepts input follows Model.EnableCommandEditor, which is
 * cleared while the backend runs a command. Most click handlers catch exceptions and show them in
 * a generic message box, so a failed action does not escape the event handler.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Documents;

namespace GardaTec.Terminal
{
    public partial class SmartTerminalToolWindow : UserControl
    {
        /// <summary>
        /// Completion requests open the popup directly. Every other editor command, such as run,
        /// clear or a history move, goes to the model, which ignores non-Run commands while a
        /// completion search is active.
        /// </summary>
        private void CommandLineEditor_RunCommand(object sender, CommandLineEditor.SpecialCommandEventArgs e)
        {
            try
            {
                if(e.Command == CommandLineEditor.CommandLineEditorCommand.CompleteCommand)
                {
                    Model.ShowCompletionPopup();
                    return;
                }

                Model.ProcessCommand(e);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Reports an Alt chord whose main key can feed the contents filter. Returns false when the
        /// directory panel is hidden or when the key is Alt itself, so pressing Alt alone does not
        /// open the filter. For Alt+F it returns true with key set to F.
        /// </summary>
        private bool IsAltFilterKey(KeyEventArgs a, out PortableKeyCode key)
        {
            key = PortableKeyCode.None;

            if(!Model.DirectoryContents.IsEffectivelyVisible)
                return false;

            var pa = a.ToPortableKeyEvent();

            if(pa.Modifiers.Contains(PortableKeyModifiers.Alt) && pa.Code != PortableKeyCode.LeftAlt && pa.Code != PortableKeyCode.RightAlt)
            {
                key = pa.Code;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens and focuses the contents filter and lets the model insert the key's character at
        /// the caret. Returns true for any Alt filter chord so callers stop processing it. Handled
        /// is set only when a character was inserted, so Backspace edits the filter but leaves the
        /// event unhandled.
        /// </summary>
        private bool ProcessAltFilterKey(KeyEventArgs a, bool navigateDirectories = true)
        {
            if(IsAltFilterKey(a, out var key))
            {
                Model.DirectoryContents.ShowFilter = true;
                txtContentsFilter.Focus();
                a.Handled = Model.DirectoryContents.UpdateFilterFromAltKeyPress(txtContentsFilter, key);
                return true;
            }

            return false;
        }

        /// <summary>
        /// While no command is running, keys pressed over the terminal output are redirected to the
        /// command line editor as synthesized events, so typing lands in the editor without
        /// clicking into it first.
        /// </summary>
        private void TerminalPresenter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(Model.EnableCommandEditor)
            {
                txtCommandLine.FocusOnTextArea();
                e.Handled = txtCommandLine.ProcessSynthesizedEvent(e.ToPortableKeyEvent());
            }
        }

        /// <summary>
        /// Order matters: Escape and Backspace are checked before shortcuts and filter typing, so
        /// Backspace here always goes up a directory and is left unhandled afterwards. Remaining
        /// keys go to the model with old set to true, which also lets Home and End jump to the
        /// first and last item.
        /// </summary>
        private void DirectoryContents_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if(e.Key == Key.Escape)
                {
                    txtCommandLine.FocusOnTextArea();
                    e.Handled = true;
                    return;
                }

                if(e.Key == Key.Back)
                {
                    Model.NavigateDirectory(ModelImpl.NavigationCommand.Up);
                    return;
                }

                if(_KeyboardShortcutSink?.ProcessKeyboardShortcut(e.ToPortableKeyEvent().ToPortableKeyDownEvent()) == true)
                {
                    e.Handled = true;
                    return;
                }

                if(ProcessAltFilterKey(e, true))
                    return;

                Model.ProcessNavigationKey(e, true);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Alt filter typing is checked first, so Alt chords reach the directory filter even while
        /// the command line has focus.
        /// </summary>
        private void CommandLineEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(ProcessAltFilterKey(e, true))
                return;

            var key = e.ToPortableKeyEvent().ToPortableKeyDownEvent();

            // Ctrl+C and Ctrl+Insert copy the terminal's selection only when the command line has
            // no valid selection and the terminal has one. Otherwise they fall through to the
            // shortcut sink.
            if(key.Modifiers == PortableKeyModifiers.Control)
            {
                if(key.Code == PortableKeyCode.C || key.Code == PortableKeyCode.Insert)
                {
                    if(!Model.CommandLineDocument.GetSelection().ToRange().IsValid)
                        if(this.txtTerminal.Document?.GetSelection().HasSelection() == true)
                        {
                            txtTerminal.CopyToClipboard(TerminalPresenter.TextCopyScope.Selection);
                            e.Handled = true;
                            return;
                        }
                }
            }

            if(_KeyboardShortcutSink?.ProcessKeyboardShortcut(key) == true)
            {
                e.Handled = true;
                return;
            }

            // Each Escape press undoes one thing, in this priority: an active search, then
            // non-empty command text when no completion is active, then the completion popup. With
            // a search string set and text typed, the first press cancels the search and the
            // second clears the text.
            if(key.Code == PortableKeyCode.Escape)
            {
                if(!string.IsNullOrEmpty(Model.TerminalBackend.SearchString))
                {
                    CancelSearch();
                    e.Handled = true;
                }
                else if(Model.CommandLineDocument.GetContent().LineAt(0).GetLength() > 0 && !Model.IsCompletionActive)
                {
                    Model.ReplaceCommandLine("");
                    e.Handled = true;
                }
                else if(Model.IsCompletionActive)
                {
                    Model.CancelCompletion();
                    e.Handled = true;
                }
            }

            // Ctrl+C reaches this point only when the copy branch above did not return and no
            // shortcut took the key. So Ctrl+C with nothing selected in the terminal discards the
            // typed command line.
            if(key.Code == PortableKeyCode.C && key.Modifiers == PortableKeyModifiers.Control)
                Model.ReplaceCommandLine("");

            // While a command runs the editor accepts no input: focus moves to the terminal output
            // and the key is swallowed.
            if(!Model.EnableCommandEditor)
            {
                txtTerminal.FocusOnTextArea();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Escape clears any filter text, hides the filter box and returns focus to the list.
        /// Navigation keys use old set to false, so Home and End keep moving the caret inside the
        /// filter text. After a handled Up, Down or Enter, focus moves to the list only if the
        /// filter got hidden, as happens when Enter opens a directory and the new listing resets
        /// the filter.
        /// </summary>
        private void ContentsFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(_KeyboardShortcutSink?.ProcessKeyboardShortcut(e.ToPortableKeyEvent().ToPortableKeyDownEvent()) == true)
            {
                e.Handled = true;
                return;
            }

            if(e.Key == Key.Escape)
            {
                if(!string.IsNullOrEmpty(Model.DirectoryContents.Filter))
                    Model.DirectoryContents.Filter = null;
                Model.DirectoryContents.ShowFilter = false;
                lstDirectoryItems.Focus();
                e.Handled = true;
            }
            else if(ProcessAltFilterKey(e, false))
                return;
            else if(Model.ProcessNavigationKey(e, false))
            {
                if(!Model.DirectoryContents.ShowFilter)
                    lstDirectoryItems.Focus();
            }
        }

        /// <summary>
        /// Keeps the command editor usable exactly when the backend is not running a command. The
        /// model's setter also hides the directory panel and moves focus.
        /// </summary>
        private void TerminalBackend_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(TerminalSession.IsRunningCommand))
                Model.EnableCommandEditor = !Model.TerminalBackend.IsRunningCommand;
        }
        private void GoToNextDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.NavigateDirectory(ModelImpl.NavigationCommand.NextDirectory);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void GoUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.NavigateDirectory(ModelImpl.NavigationCommand.Up);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void GoToPreviousDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.NavigateDirectory(ModelImpl.NavigationCommand.PreviousDirectory);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void DirectoryFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                Model.DirectoryDropDown.HandleKey(e.Key);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }
        private void CommandFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                Model.CommandDropDown.HandleKey(e.Key);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Templated text boxes can raise Loaded more than once. The handler is attached only when
        /// a different TextBox instance appears, so repeated Loaded events for the same box add no
        /// duplicate key handlers.
        /// </summary>
        private void DirectoryFilter_Loaded(object sender, RoutedEventArgs e)
        {
            var filter = sender as TextBox;
            if(filter != null)
            {
                if(txtDirectoryFilter != filter)
                {
                    txtDirectoryFilter = filter;
                    KeyboardHelper.AddPreviewKeyDownHandler(filter, new KeyEventHandler(DirectoryFilter_PreviewKeyDown));
                }
            }
        }
        /// <summary>
        /// Uses the same one-handler-per-instance rule as the directory filter, for the command
        /// history filter.
        /// </summary>
        private void CommandFilter_Loaded(object sender, RoutedEventArgs e)
        {
            var filter = sender as TextBox;
            if(filter != null)
            {
                if(txtCommandFilter != filter)
                {
                    txtCommandFilter = filter;
                    KeyboardHelper.AddPreviewKeyDownHandler(filter, new KeyEventHandler(CommandFilter_PreviewKeyDown));
                }
            }
        }

        /// <summary>
        /// Clicking a segment of the path label jumps to that ancestor on the same target. It goes
        /// through the CurrentDirectory setter, so the move is recorded in directory history.
        /// </summary>
        private void CurrentDirectoryLabel_ChunkClicked(CurrentDirectoryLabel sender, ChunkClickedEventArgs chunk)
        {
            try
            {
                Model.CurrentDirectory = new DocumentPath(chunk.Target, Model.CurrentDirectory.TargetID);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void EditEnvironmentSets_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.EditEnvironmentSets();
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void ClearConsole_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ClearConsole();
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Dropping an outline item inserts its document path, relative to the current directory,
        /// into the command line. Other payloads are ignored.
        /// </summary>
        private void FocusTrackingBorder_Drop(object sender, DragEventArgs e)
        {
            try
            {
                var item = e.GetGenericPayload<DocumentOutlineProvider>();
                if(item != null)
                    Model.InsertRelativePath(item.Document);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Only outline items are accepted, shown with a link effect, which matches what the Drop
        /// handler can use.
        /// </summary>
        private void FocusTrackingBorder_DragEnter(object sender, DragEventArgs e)
        {
            if(e.GetGenericPayload<DocumentOutlineProvider>() != null)
                e.SetEffects(DragDropEffects.Link);
            else
                e.SetEffects(DragDropEffects.None);
        }

        /// <summary>
        /// Focus requests on the terminal output are redirected to the command line only while no
        /// command is running. Otherwise focus stays on the terminal, where PreviewKeyPress
        /// forwards keys to the running command.
        /// </summary>
        private void txtTerminal_RedirectFocus(object sender, EventArgs e)
        {
            try
            {
                if(Model.EnableCommandEditor)
                    txtCommandLine.FocusOnTextArea();
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Double-clicking a directory opens it and double-clicking a file inserts its name; both
        /// go through ExecuteItem.
        /// </summary>
        private void DirectoryContentsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is ListBox l)
                    if(l.SelectedItem is SmartTerminalSuggestion sg)
                    {
                        Model.ExecuteItem(sg);
                        return;
                    }
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Keeps a single newly selected item in view, for example after arrow keys move the
        /// selection past the visible area. Changes that add several items are not scrolled, and
        /// any exception is ignored.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if(e.AddedItems.Count == 1 && sender is ListBox l)
                    l.ScrollIntoView(e.AddedItems[0]);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Opens the selected entry, joined to the current directory, in the editor. Failures are
        /// dropped without being shown.
        /// </summary>
        private void OpenFileInEditor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.OpenSelectionInEditor();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Inserts the selected entry's name into the command line and moves focus there so typing
        /// can continue. Failures are dropped without being shown.
        /// </summary>
        private void InsertName_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.InsertCommandLineChunk(Model.DirectoryContents.SelectedItem?.Text);
                txtCommandLine.FocusOnTextArea();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Reloads the command history and closes the dropdown, whose node list was built from the
        /// old history.
        /// </summary>
        private void ResetCommandHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.CommandHistory.Reload();
                Model.CommandDropDown.IsBrowsing = false;
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtTerminal.CopyToClipboard(TerminalPresenter.TextCopyScope.Selection);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void CopyCurrentLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtTerminal.CopyToClipboard(TerminalPresenter.TextCopyScope.CurrentLine);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Return runs the search. Escape clears it and returns focus to the pane that currently
        /// accepts input: the command line when idle, the terminal while a command runs.
        /// </summary>
        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if(e.Key == Key.Return)
                {
                    txtTerminal.DoSearch(false);
                }
                else if(e.Key == Key.Escape)
                {
                    CancelSearch();
                    if(Model.EnableCommandEditor)
                        txtCommandLine.FocusOnTextArea();
                    else
                        txtTerminal.FocusOnTextArea();
                }
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Clears the backend's search string, then reruns the search so the presenter works from
        /// the empty search state.
        /// </summary>
        private void CancelSearch()
        {
            Model.TerminalBackend.SearchString = null;
            txtTerminal.DoSearch(false);
        }

        private void GoToDocumentFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.GoToDocumentFolder();
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void PasteDocumentPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.InsertDocumentPath();
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Opens a modal editor on the current single-line command text. A null result leaves the
        /// command line unchanged, and any returned text replaces it. The click is ignored while a
        /// command runs.
        /// </summary>
        private void EditCommandLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(!Model.EnableCommandEditor)
                    return;

                var model = new CommandLineEditorDialog.ModelImpl(Model, Model.CommandLineDocument.GetContent().LineAt(0).Content);
                var text = this.TryFindGraphicalHostOrHostlessContext(false).ExecuteModal<string>(model);
                if(text != null)
                    Model.ReplaceCommandLine(text);
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        private void AddExeToPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddExecutableToPath();
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }

        /// <summary>
        /// Same as resetting the command history, but for the directory history dropdown.
        /// </summary>
        private void ResetDirectoryHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.DirectoryHistory.Reload();
                Model.DirectoryDropDown.IsBrowsing = false;
            }
            catch(Exception ex)
            {
                this.ShowGenericExceptionBox(ex);
            }
        }
    }
}
