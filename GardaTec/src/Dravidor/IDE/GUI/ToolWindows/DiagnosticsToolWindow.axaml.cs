/*
 * Shows the log from the site manager's DiagOutput writer in a tool window. Entries arrive through
 * the BuildLogEvent handler and are queued under a lock. A throttled invalidation package on the
 * manager's dispatcher later drains the queue into a colorized text document. The window's buttons
 * and search box forward to the nested model, which clears, saves and searches that document and
 * registers with the node's search and keyboard-shortcut services.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DravidorDevClient.Plugin;
using System;
using System.IO;
using System.Collections.Generic;
using GardaTec.Build;
using Dravidor.GUI.Portable.Interfaces;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.GUI;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;
using DravidorDevTools.ToolchainPackaging.ManagementGUI;
using DravidorDevTools.Parsing;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.Workbench;

namespace Dravidor.IDE.GUI.ToolWindows
{

    public partial class DiagnosticsToolWindow : UserControl
    {
        private readonly IToolWindowGUIService _GUIService;
        public DiagnosticsToolWindow(SabreSite site)
        {
            _GUIService = new AvaloniaToolWindowGUIService(this);
            Model = new ModelImpl(site, this);
            InitializeComponent();
            // Key events are translated and offered to the model's shortcut group, and the event
            // is marked handled only when that group reports it handled a shortcut.
            KeyUpDownHandler.RegisterHandler(this, (object e, KeyEventArgs a) => a.Handled = this.Model.KeyboardShortcutSink.HandleKeyboardShortcut(KeyboardShortcutTracker.Translate(a)));
        }

        public new ModelImpl Model { get; }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Model.Clear();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string fileName = _GUIService.GetService().FileDialogService.SaveFile(new FileDialogOptions() { Title = "Save log", DefaultFileExtension = ".log", Type = FileDialogType.TextFile });
                // A null file name is treated as a cancelled dialog, so nothing is written.
                if (fileName != null)
                    Model.SaveTo(fileName);
            }
            catch (Exception ex)
            {
                // Failures from either the dialog or the file write end up here.
                _GUIService.ShowError(ex);
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter calls FindNext with forward set to false, and Escape clears the search
                // string.
                if (e.Key == Key.Enter)
                    Model.FindNext(false);
                else if(e.Key== Key.Escape)
                {
                    Model.SearchString = null;
                }
            }
            catch (Exception ex)
            {
                this.ProcessError(ex);
            }
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        public class ModelImpl : MockupObjectWithGUINode<DiagnosticsToolWindow>
        {
            private IBuildLogWriter _Logger;
            private readonly SabreSite _Site;
            private readonly DiagnosticsToolWindow _Control;

            public ModelImpl(SabreSite site, DiagnosticsToolWindow window)
                : base(site, site.CreateServiceStack("Diagnostics"), window, "Diagnostics", Dravidor.IDE.Interfaces.GUI.ToolWindowIcons.Diagnostics)
            {
                // The returned group is what the window's key handler calls for every key event.
                this.KeyboardShortcutSink = this.SystematicNode.GetKeyboardShortcutHandlingGroup().AttachWindow(this);

                _SearchTarget = new SearchCommandTarget(this);
                Search.Get(this.SystematicNode).Register(_SearchTarget, Search.SearchTargetFlags.None);

                _Logger = site.Manager.DiagOutput;
                // DisplayMissingItems is the throttled action, so bursts of log events lead to
                // batched flushes instead of one document update per entry.
                _GUIUpdater = Invalidation.Get(site.Manager.Dispatcher, null).StartThrottledActionPackage(300, 30, DisplayMissingItems);
                // The subscription comes after _GUIUpdater is assigned because the handler calls
                // it immediately.
                _Logger.BuildLogEvent += Logger_BuildLogEvent;
                Document = new TextDocumentContent(this.SystematicNode, null);
                _Site = site;
                _Control = window;
            }

            public override bool DisposeOnClose
            {
                get { return false; }
            }

            private void DisplayMissingItems()
            {
                // Once disposed, queued entries are left in _Items and never drawn.
                if (_IsDisposed == 1)
                    return;
                IBuildLogWriter.LogEntry[] items;
                // Copying and clearing under the lock keeps the producer's hold short; entries
                // added after the copy wait for the next flush.
                lock (_Items)
                {
                    items = _Items.ToArray();
                    _Items.Clear();
                }
                var blocks = new List<ColorizedUITextBlock>();
                foreach (var item in items)
                {
                    var parts = item.Text.Split('\n');

                    // The delta is measured from the previous entry, or from model creation for
                    // the first one, and advances even when timestamps are hidden.
                    var timeSinceLast = item.Timestamp - _LastEntryTime;
                    _LastEntryTime = item.Timestamp;

                    // For an entry 65.25 seconds after the previous one, TotalMinutes is 1,
                    // Seconds 5 and Milliseconds 250, giving "[+01:05.250] " before the first line
                    // only.
                    if (ShowTimestamps)
                        parts[0] = $"[+{(int)timeSinceLast.TotalMinutes:d2}:{timeSinceLast.Seconds:d2}.{timeSinceLast.Milliseconds:d3}] " + parts[0];

                    // Each line becomes its own block: BuildOutput maps to Warning,
                    // DiagnosticInformation to Header, and any other type to Error.
                    foreach (var part in parts)
                        blocks.Add(new ColorizedUITextBlock(part, item.Type == IBuildLogWriter.LogEntryType.BuildOutput ? ColorizedUITextType.Warning : item.Type == IBuildLogWriter.LogEntryType.DiagnosticInformation ? ColorizedUITextType.Header : ColorizedUITextType.Error));
                }
                this.Document.AddContent(blocks);
            }

            List<IBuildLogWriter.LogEntry> _Items = new List<IBuildLogWriter.LogEntry>();
            Invalidation.INotificationBatch _GUIUpdater;

            public TextDocumentContent Document
            {
                get { return _Document; }
                private set
                {
                    _Document = value;
                    NotifyPropertyChanged(nameof(Document));
                }
            }

            DateTime _LastEntryTime = DateTime.Now;

            /// <summary>
            /// Uses the same lock as DisplayMissingItems, then asks the updater to schedule a
            /// flush.
            /// </summary>
            private void Logger_BuildLogEvent(IBuildLogWriter.LogEntry item)
            {
                lock (_Items)
                    _Items.Add(item);
                _GUIUpdater.RequestInvalidationIfNecessary(false);
            }

            public BuildLogColorTokenSet TokenColors
            {
                get { return _Site.Manager.BuildOutputColors; }
            }

            public void Clear()
            {
                // Replacing the document empties the view, and queued entries not yet flushed will
                // appear in the new document.
                Document = new TextDocumentContent(this.SystematicNode, null);
            }

            internal void SaveTo(string fileName)
            {
                // Writes the document's text content, replacing any existing file.
                File.WriteAllText(fileName, Document.TextContent);
            }

            private TextDocumentContent _Document;
            private bool _ShowTimestamps;

            public bool ShowTimestamps
            {
                get { return _ShowTimestamps; }
                set { _ShowTimestamps = value; NotifyPropertyChanged(nameof(ShowTimestamps)); }
            }

            string _SearchString;
            public string SearchString
            {
                get { return _SearchString; }
                set
                {
                    _SearchString = value;
                    NotifyPropertyChanged(nameof(SearchString));
                }
            }

            private SearchCommandTarget _SearchTarget;

            public KeyboardShortcutHandlingGroup KeyboardShortcutSink { get; }

            class SearchCommandTarget : ISearchCommandTarget, ISystematicCommandTarget
            {
                ModelImpl _ModelImpl;
                public SearchCommandTarget(ModelImpl modelImpl)
                {
                    _ModelImpl = modelImpl;
                }

                public void Find(ISearchCommandTargetContext context, bool forward)
                {
                    // Find only focuses the search box; the search itself runs when Enter is
                    // pressed there.
                    _ModelImpl._Control.txtSearchText.Focus();
                }

                public void GoToNextMatch(ISearchCommandTargetContext context, bool forward)
                {

                }
            }


            internal void FindNext(bool forward)
            {
                var doc = Document;
                var str = SearchString;
                // A missing document or empty search string returns without any message.
                if (doc == null || string.IsNullOrEmpty(str))
                    return;
                // When no further match is found, a warning box names the search text.
                if (!doc.CreateTextReader().FindAndSelect(str, forward, true))
                    _Site.Manager.Dispatcher.ModalActionHost.DisplayMessageBox("Could not find any more occurrences of " + str, CommonMessageBoxImageType.Warning);
            }
        }
    }
}
