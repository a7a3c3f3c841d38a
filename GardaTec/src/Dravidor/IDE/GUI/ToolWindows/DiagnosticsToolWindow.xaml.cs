/*
 * Collects log entries from the IDE's error reporter and shows them as severity-tagged lines in a
 * rich text document, with search, save and clear. Entries arrive through the EntryLogged handler,
 * wait in a queue under a lock and are moved into the document in batches by DisplayMissingItems,
 * which runs through the IDE scheduler at background priority. Clear swaps in a new document,
 * SaveTo writes the document's text to a file, and FindNext moves the display cursor to the next
 * match of SearchString. Keys pressed anywhere in the window are offered first to the model's
 * keyboard shortcut sink.
 */
using Microsoft.Win32;
using DravidorDevTools.Parsing;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.ObjectSystem;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.IDE.GUI.ToolWindows
{
    /// <summary>
    /// Interaction logic for DiagnosticsToolWindow.xaml
    /// </summary>
    public partial class DiagnosticsToolWindow : UserControl
    {
        public DiagnosticsToolWindow(ToolWindowDescriptor site)
        {
            Model = new ModelImpl(site, this);
            InitializeComponent();
            // The key is marked handled when the shortcut sink runs a command for it, so that key
            // does not go on to the focused child control.
            PreviewKeyDown += (e, x) => x.Handled = Model.KeyboardShortcutSink.TryHandleShortcut(KeyEventConverter.ToKeyInfo(x).ToShortcut());
        }

        public ModelImpl Model { get; }

        private void Clear_Click(object sender, RoutedEventArgs e) => Model.Clear();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = WpfCommonDialogs.SelectFile(new FileDialogOptions() { Title = "Save log", DefaultExtension = ".log", DialogType = FileDialogType.Save });
                // Nothing is written when SelectFile returns null.
                if (path != null)
                    Model.SaveTo(path);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Return searches forward from the cursor; Escape clears the search text.
                if (e.Key == Key.Return)
                    Model.FindNext(false);
                else if (e.Key == Key.Escape)
                    Model.SearchString = null;
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        public partial class ModelImpl : ToolWindowPanel
        {
            readonly ToolWindowDescriptor _Site;
            readonly DiagnosticsToolWindow _Control;
            readonly SearchCommandTarget _SearchTarget;
            readonly List<DiagnosticsLogger.LogEntry> _Items = new List<DiagnosticsLogger.LogEntry>();
            DateTime _LastEntryTime;
            RichTDocument _Document;
            string _SearchString;
            bool _ShowTimestamps;

            public ModelImpl(ToolWindowDescriptor site, DiagnosticsToolWindow window) : base(site, site.ResolveNode("Diagnostics"), window, "Diagnostics", ToolWindowIcons.Diagnostics)
            {
                _Site = site;
                _Control = window;
                KeyboardShortcutSink = SystematicNode.GetScope().CreateNativeKeyboardInputSink(this);
                _SearchTarget = new SearchCommandTarget(this);
                // Registers the search target on this window's node, so the Find command moves
                // focus to the search box.
                ErrorReporter.RegisterCommandTarget(SystematicNode, _SearchTarget, CommandFlags.None);
                Document = new RichTDocument(SystematicNode, null);
                // Entries are queued as they are logged, from any thread, and shown in batches on
                // the UI thread while the window is visible.
                site.Ide.errorReporter.EntryLogged += entry =>
                {
                    lock (_Items)
                        _Items.Add(entry);
                    // One scheduled call is queued per entry; a call that finds the queue already
                    // emptied by an earlier one adds nothing.
                    site.Ide.Owner.Scheduler.Schedule(DisplayMissingItems, DispatchPriority.Background);
                };
            }

            private partial class SearchCommandTarget : ISearchCommandTarget
            {
                readonly ModelImpl _ModelImpl;

                public SearchCommandTarget(ModelImpl model)
                {
                    _ModelImpl = model;
                }

                public void Find(CommandContext2 shortcut, bool searchForward) => _ModelImpl._Control.txtSearchText.Focus();
                public void GoToNextMatch(CommandContext2 shortcut, bool moveForward) { }
            }

            public override bool DisposeOnClose => false;

            private void DisplayMissingItems()
            {
                // While the window is hidden, entries stay queued until a later call finds it
                // visible and shows them all.
                if (!IsVisible2)
                    return;

                DiagnosticsLogger.LogEntry[] toDisplay;
                lock (_Items)
                {
                    // The copy and clear happen under the same lock the logging handler uses, so
                    // an entry added meanwhile lands in either this batch or the next, never both.
                    toDisplay = _Items.ToArray();
                    _Items.Clear();
                }

                var toDocument = new List<RichTDocumentLine>();

                foreach (var msg in toDisplay)
                {
                    var lines = msg.Message.Split('\n');
                    // Elapsed time runs from the previous displayed entry, and _LastEntryTime
                    // advances even while timestamps are hidden. Entries at 10.000 s and 75.250 s
                    // give 65.25 s: TotalMinutes truncates to 1, Seconds is 5 and Milliseconds
                    // 250, so the prefix reads "[+01:05.250] ".
                    var elapsed = msg.Timestamp - _LastEntryTime;
                    _LastEntryTime = msg.Timestamp;

                    if (ShowTimestamps)
                        lines[0] = string.Format("[+{0:d2}:{1:d2}.{2:d3}] ", (int)elapsed.TotalMinutes, elapsed.Seconds, elapsed.Milliseconds) + lines[0];

                    foreach (var line in lines)
                    {
                        BuildMessageSeverity cat;

                        // Severity is compared by exact value; anything other than Warning or
                        // Error is shown as a plain message, and every line of one entry gets the
                        // same category.
                        switch (msg.Severity)
                        {
                            case LogFlags.Warning:
                                cat = BuildMessageSeverity.Warning;
                                break;
                            case LogFlags.Error:
                                cat = BuildMessageSeverity.Error;
                                break;
                            default:
                                cat = BuildMessageSeverity.Message;
                                break;
                        }

                        toDocument.Add(new RichTDocumentLine(line, cat));
                    }
                }

                // The whole batch is appended in one call.
                Document.AddRange(toDocument);
            }

            public RichTDocument Document
            {
                get => _Document;
                private set
                {
                    _Document = value;
                    OnPropertyChanged("Document");
                }
            }
            public TokenColorPalette TokenColors => _Site.Ide.tokenColorRegistry;

            /// <summary>
            /// The document is replaced, not emptied; entries still queued are shown in the new
            /// one.
            /// </summary>
            public void Clear() => Document = new RichTDocument(SystematicNode, null);

            public bool ShowTimestamps
            {
                get => _ShowTimestamps;
                set
                {
                    _ShowTimestamps = value;
                    OnPropertyChanged("ShowTimestamps");
                }
            }

            public string SearchString
            {
                get => _SearchString;
                set
                {
                    _SearchString = value;
                    OnPropertyChanged("SearchString");
                }
            }

            public KeyboardShortcutSink KeyboardShortcutSink { get; }

            /// <summary>
            /// Writes only what the current document holds, so entries still queued while the
            /// window was hidden are not included.
            /// </summary>
            internal void SaveTo(string path) => System.IO.File.WriteAllText(path, Document.GetText());

            internal void FindNext(bool searchBackwards)
            {
                var doc = Document;
                var searchString = SearchString;
                // A null document or an empty search string does nothing.
                if (doc == null || string.IsNullOrEmpty(searchString))
                    return;

                // When MoveCursorToText finds no match, the user is told through an info message.
                if (!doc.GetDisplayBuffer().MoveCursorToText(searchString, searchBackwards, true))
                    _Site.Ide.Owner.Messages.ShowMessage($"Could not find any more occurrences of {searchString}", CommonMessageBoxImageType.Info);
            }
        }
    }

}
