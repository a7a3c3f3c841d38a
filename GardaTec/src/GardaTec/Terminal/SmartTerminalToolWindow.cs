/*
 * View models behind the terminal tool window. ModelImpl owns the command line buffer, the
 * terminal session, per-project command and directory history, and environment sets. Running a
 * command records it in history and hands the created stream pair to the TerminalSession; while it
 * runs, the editor is disabled and the directory panel hidden. DropdownModelBase turns a history
 * navigator plus built-in project artifacts into a filterable dropdown that reports picks through
 * CommitEntry, which ModelImpl turns into directory changes or command runs.
 * DirectoryContentsModel lists the current directory on a background task, and CommandAnalyzerImpl
 * parses finished command output into error links and quick actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.Core.Tools;
using Dravidor.Core.Tasks;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using GardaTec.Search;
using DravidorDevTools.Building;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing;
using DravidorDevTools.Parsing.BuildLog;

namespace GardaTec.Terminal
{
    /// <summary>Interaction logic for SmartTerminalToolWindow.xaml</summary>
    public partial class SmartTerminalToolWindow : UserControl
    {
        /// <summary>
        /// The view model behind this control; ModelImpl's constructor creates the control with
        /// itself as the argument.
        /// </summary>
        public SmartTerminalToolWindow.ModelImpl Model { get; }

        #region DropdownModel
        public abstract partial class DropdownModelBase<T> : NotifyPropertyChangedImpl where T : IFavoritableMatcher<T>
        {
            private string _Title;
            /// <summary>
            /// Subset of _Nodes matching Filter; null until Filter is first assigned.
            /// </summary>
            private Node[] _FilteredNodes;
            private string _Filter;
            /// <summary>
            /// Rebuilt each time browsing starts and empty before that.
            /// </summary>
            private Node[] _Nodes = new Node[0];
            private Node _SelectedNode;
            private bool _IsBrowsing;
            /// <summary>
            /// History that supplies the user's entries. IsBrowsing=true reads it, so
            /// AttachInnerModel must have run first.
            /// </summary>
            private TerminalHistory.HistoryNavigator<T> _InnerModel;
            /// <summary>
            /// Project-level entries listed ahead of history; null when the project supplies none.
            /// </summary>
            private T[] _BuiltInArtifacts;

            /// <summary>
            /// Text shown for an entry without an artifact name. It is also used in a named entry's
            /// suffix and is what Filter matches for unnamed entries.
            /// </summary>
            protected abstract string FormatNode(T node);

            public string Title { get => _Title; set { _Title = value; OnPropertyChanged(nameof(Title)); } }
            public Node[] FilteredNodes { get => _FilteredNodes; private set { _FilteredNodes = value; OnPropertyChanged(nameof(FilteredNodes)); } }

            public partial class Node : NotifyPropertyChangedImpl
            {
                private readonly DropdownModelBase<T> _Model;
                public readonly T InnerNode;

                public Node(DropdownModelBase<T> model, T innerNode) => (_Model, InnerNode) = (model, innerNode);

                /// <summary>
                /// Project-level artifacts count as fixed entries; plain history entries do not.
                /// </summary>
                public bool IsFixed => InnerNode is ProjectLevelSmartTerminalContext.IProjectLevelArtifact;

                public ProjectLevelSmartTerminalContext.BuildArtifactIcon Icon => (InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact)?.Icon ?? ProjectLevelSmartTerminalContext.BuildArtifactIcon.None;

                /// <summary>
                /// Named artifacts show their name and unnamed entries their formatted value, so
                /// Filter matches whichever text is shown.
                /// </summary>
                public override string ToString() => 
                    (InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact)?.Name ?? _Model.FormatNode(InnerNode);

                /// <summary>
                /// Shown after a named artifact, so a named command 'Build' with command line 'make
                /// all' reads 'Build (make all)'. Unnamed entries already show that text and get
                /// null.
                /// </summary>
                public string Suffix { get {
                    var f = InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact;
                    if(f?.Name != null)
                        return " (" + _Model.FormatNode(InnerNode) + ")";
                    return null;
                    } }

                /// <summary>
                /// Writes through to the history entry, so the flag stays with the entry and
                /// changes its place the next time browsing starts.
                /// </summary>
                public bool IsFavorite
                {
                    get => InnerNode.IsFavorite;
                    set { InnerNode.IsFavorite = value; OnPropertyChanged(nameof(IsFavorite)); }
                }
            }

            /// <summary>
            /// Case-insensitive substring filter over each node's display text; null or empty shows
            /// all nodes. A non-empty filter selects the first match through the field, not the
            /// SelectedNode setter, so typing never commits an entry. Nodes 'src', 'build/src' and
            /// 'docs' with filter 'SRC' keep the first two and select 'src'.
            /// </summary>
            public string Filter
            {
                get => _Filter;
                set {
                    _Filter = value;
                    OnPropertyChanged(nameof(Filter));
                    FilteredNodes = _Nodes.Where(a => string.IsNullOrEmpty(value) || a.ToString().IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                    if(!string.IsNullOrEmpty(value))
                    {
                        _SelectedNode = FilteredNodes.FirstOrDefault();
                        OnPropertyChanged(nameof(SelectedNode));
                    }
                }
            }

            /// <summary>
            /// Assigning a non-null node commits it at once and closes the dropdown. Filtering and
            /// keyboard moves write the field directly to avoid this.
            /// </summary>
            public Node SelectedNode
            {
                get => _SelectedNode;
                set { _SelectedNode = value; OnPropertyChanged(nameof(SelectedNode)); if(SelectedNode != null) { CommitEntry?.Invoke(SelectedNode.InnerNode); IsBrowsing = false; } }
            }

            public DropdownModelBase()
            {
            }

            /// <summary>
            /// Starting to browse rebuilds the nodes from history and clears the filter. Stopping
            /// leaves the nodes as they are.
            /// </summary>
            public bool IsBrowsing
            {
                get => _IsBrowsing;
                set
                {
                    _IsBrowsing = value;
                    if(value)
                    {
                        var prefArray = _InnerModel.GetItems();
                        var all = new List<T>();

                        // The list is built backwards and reversed at the end. This gives built-in
                        // artifacts in their own order, then favorites, then other entries, each
                        // group in history array order. History [a, b*, c] with b a favorite and
                        // artifacts [x, y] builds [c, a, b, y, x], which reverses to [x, y, b, a,
                        // c].
                        for(int i = prefArray.Length - 1; i >= 0; i--)
                            if(!prefArray[i].IsFavorite)
                                all.Add(prefArray[i]);

                        for(int i = prefArray.Length - 1; i >= 0; i--)
                            if(prefArray[i].IsFavorite)
                                all.Add(prefArray[i]);

                        all.AddRange((_BuiltInArtifacts as IEnumerable<T>)?.Reverse() ?? new T[0]);

                        all.Reverse();

                        _Nodes = all.ArraySelect(a => new Node(this, a));
                        Filter = null;
                    }
                    OnPropertyChanged(nameof(IsBrowsing));
                }
            }

            /// <summary>
            /// Called each time project settings are applied; it replaces both sources, and the
            /// next IsBrowsing=true rebuilds the nodes from them.
            /// </summary>
            public void AttachInnerModel(TerminalHistory.HistoryNavigator<T> terminalDirectoryHistory, IEnumerable<T> environments)
            {
                _InnerModel = terminalDirectoryHistory;
                _BuiltInArtifacts = environments?.ToArray();
             }

            /// <summary>
            /// Moves the highlight by direction without committing, and does nothing when there are
            /// no filtered nodes. The index is clamped to the list, so on the last of 5 nodes a
            /// Down press stays at index 4.
            /// </summary>
            private void MoveSelection(int direction)
            {
                if(FilteredNodes.IsNullOrEmpty())
                    return;
                var index = FilteredNodes?.IndexOf(r => r == SelectedNode) ?? -1;
                index += direction;
                if(index >= FilteredNodes.Length)
                    index = FilteredNodes.Length - 1;
                if(index < 0)
                    index = 0;
                _SelectedNode = FilteredNodes.TryGet(index);
                OnPropertyChanged(nameof(SelectedNode));
            }

            public event Action<T> CommitEntry;

            /// <summary>
            /// Escape clears a non-empty filter first and closes the dropdown only on the next
            /// press. Return commits the highlighted node, if any, and always closes. Up and Down
            /// only move the highlight.
            /// </summary>
            public void HandleKey(Key key)
            {
                if(key == Key.Escape)
                {
                    if(!string.IsNullOrEmpty(Filter))
                        Filter = null;
                    else
                        IsBrowsing = false;
                }
                else if(key == Key.Return)
                {
                    if(SelectedNode != null)
                    {
                        CommitEntry?.Invoke(SelectedNode.InnerNode);
                    }

                    IsBrowsing = false;
                }
                else if(key == Key.Up)
                    MoveSelection(-1);
                else if(key == Key.Down)
                    MoveSelection(1);
            }
        }
        #endregion

        #region DirectoryHistoryModel

        /// <summary>
        /// Directory dropdown; entries are shown and filtered by full path.
        /// </summary>
        public class DirectoryHistoryModel : DropdownModelBase<SmartTerminalPreferences.DirectoryHistoryEntry>
        {
            protected override string FormatNode(SmartTerminalPreferences.DirectoryHistoryEntry node) => node.Path.FullPath;
        }
        #endregion

        #region CommandHistoryModel

        /// <summary>
        /// Command dropdown; entries are shown and filtered by command line text.
        /// </summary>
        public class CommandHistoryModel : DropdownModelBase<SmartTerminalPreferences.CommandHistoryEntry>
        {
            protected override string FormatNode(SmartTerminalPreferences.CommandHistoryEntry node) => node.CommandLine;
        }
        #endregion

        #region DirectoryContentsModel
        public partial class DirectoryContentsModel : NotifyPropertyChangedImpl, IDisposable
        {
            private SmartTerminalSuggestion[] _Items;
            private SmartTerminalSuggestion _SelectedItem;
            /// <summary>
            /// Full sorted listing of the current directory. Null means a fetch is needed, and
            /// UpdateOperation starts one only while it is null.
            /// </summary>
            private SmartTerminalSuggestion[] _FetchedItems;
            private DocumentPath _CurrentDirectory;
            /// <summary>
            /// Directory shown before the last UpdateDirectory, used to select the child folder
            /// after moving up.
            /// </summary>
            private DocumentPath _PreviousDirectory;
            private readonly IEditorHost _Target;
            private readonly GUIService _GuiService;
            private readonly PreferenceStore<GlobalSmartTerminalPreferences> _Preferences;
            /// <summary>
            /// Background listing in flight; it is cancelled when a new one starts or on Dispose.
            /// </summary>
            private IRunningTask _UpdateTask;
            private bool _IsTemporarilyHidden;
            private bool _ShowFilter;
            private string _Filter;
            private string _ErrorText;

            /// <summary>
            /// _FetchedItems after Filter is applied.
            /// </summary>
            public SmartTerminalSuggestion[] Items { get => _Items; private set { _Items = value; OnPropertyChanged(nameof(Items)); } }
            public SmartTerminalSuggestion SelectedItem { get => _SelectedItem; set { _SelectedItem = value; OnPropertyChanged(nameof(SelectedItem)); } }


            public DirectoryContentsModel(IEditorHost target, GUIService guiService)
            {
                _Target = target;
                _GuiService = guiService;
                _Preferences = target.TerminalPreferences;
            }

            /// <summary>
            /// Persisted panel setting. Changing it marks preferences unsaved, refreshes the layout
            /// properties and starts a listing if the panel becomes visible without one.
            /// </summary>
            public bool ShowNormally
            {
                get => _Preferences.Value?.ShowDirectoryContentsPanel ?? false;
                set { _Preferences.MarkUnsaved().ShowDirectoryContentsPanel = value; OnPropertyChanged(nameof(ShowNormally)); UpdateOperation(); ApplyVisibility(); }
            }

            /// <summary>
            /// Set while a command runs. Dropping _FetchedItems makes the panel list the directory
            /// again when it reappears, instead of showing the listing from before the command.
            /// </summary>
            public bool IsTemporarilyHidden
            {
                get => _IsTemporarilyHidden;
                set { _IsTemporarilyHidden = value; OnPropertyChanged(nameof(IsTemporarilyHidden)); _FetchedItems = null; ApplyVisibility(); }
            }

            private void ApplyVisibility()
            {
                OnPropertyChanged(nameof(EffectiveColumnSize));
                OnPropertyChanged(nameof(IsEffectivelyVisible));
                UpdateOperation();
            }

            /// <summary>
            /// Only real changes raise a notification.
            /// </summary>
            public bool ShowFilter
            {
                get => _ShowFilter;
                set
                {
                    if(value == _ShowFilter)
                        return;
                    _ShowFilter = value; OnPropertyChanged(nameof(ShowFilter));
                }
            }

            public string Filter
            {
                get => _Filter;
                set
                {
                    _Filter = value;
                    OnPropertyChanged(nameof(Filter));
                    ApplyFilter();
                }
            }

            public bool IsEffectivelyVisible => ShowNormally && !IsTemporarilyHidden;
            /// <summary>
            /// Zero width while hidden; otherwise the saved width, with 300 pixels as the default.
            /// The setter stores only pixel widths while visible, truncating to whole pixels (250.7
            /// becomes 250). So the zero width reported while hidden, or a star or auto length,
            /// never overwrites the saved width. A notification is raised either way.
            /// </summary>
            public GridLength EffectiveColumnSize
            {
                get
                {
                    if(!IsEffectivelyVisible)
                        return new GridLength(0);
                    else
                        return new GridLength(_Preferences.Value?.DirectoryContentsPanelSize ?? 300);
                }
                set
                {
                    if(IsEffectivelyVisible && value.GridUnitType == GridUnitType.Pixel)
                        _Preferences.MarkUnsaved().DirectoryContentsPanelSize = (int)value.Value;
                    OnPropertyChanged(nameof(EffectiveColumnSize));
                }
            }

            /// <summary>
            /// Remembers the old directory for selection after moving up, and clears the listing so
            /// UpdateOperation fetches the new one.
            /// </summary>
            public void UpdateDirectory(DocumentPath newDirectory)
            {
                _PreviousDirectory = _CurrentDirectory;
                _CurrentDirectory = newDirectory;
                _FetchedItems = null;
                UpdateOperation();
            }

            public string ErrorText { get => _ErrorText; private set { _ErrorText = value; OnPropertyChanged(nameof(ErrorText)); } }

            /// <summary>
            /// Starts a listing only when the panel is visible, the directory has a document state,
            /// the path is valid and no listing is held, so repeated calls are cheap. The filter is
            /// reset and hidden for each new listing.
            /// </summary>
            private void UpdateOperation()
            {
                var tarLookup = _Target.GetDocumentState(_CurrentDirectory);

                if(!IsEffectivelyVisible)
                    return;

                if(tarLookup == null)
                    return;

                var dir = _CurrentDirectory;
                if(!dir.IsValid)
                    return;

                if(_FetchedItems != null)
                    return;

                // A fetch already in flight is cancelled and restarted for the current directory.
                _UpdateTask?.Cancel();
                Filter = null;
                ShowFilter = false;

                // After moving up one level, the folder just left is preselected: previous /a/b/c
                // with current /a/b gives 'c'. Any exception from the path helpers leaves no
                // preselection.
                string newSel = null;
                try
                {
                    if(FileNameHelper.GoUp(_PreviousDirectory.FullPath) == _CurrentDirectory.FullPath)
                        newSel = FileNameHelper.GetLastComponent(_PreviousDirectory.FullPath);
                }
                catch
                {
                }

                ErrorText = null;

                _UpdateTask = _GuiService.Scheduler.InvokeBackground(c =>
                {
                    try
                    {
                        var raw = tarLookup.GetSymbols(new CommandContext() { Flags = c, Directory = dir, Terminal = ExportFlags.Symbols });

                        // Directories sort before files, each group by name ignoring case. With
                        // Src and lib as directories, [b.txt, Src, a.txt, lib] becomes [lib, Src,
                        // a.txt, b.txt].
                        var array = raw.OrderBy(i => i.Kind == SmartTerminalSuggestionKind.Directory ? 0 : 1).ThenBy(r => r.Text, StringComparer.OrdinalIgnoreCase).ToArray();

                        try
                        {
                            // A '..' entry leads to the parent. Path.GetDirectoryName returns null
                            // for a root such as / or C:\, so roots get no '..' entry.
                            if(!string.IsNullOrEmpty(Path.GetDirectoryName(dir.FullPath)))
                                array = array.PrependSlow(new SmartTerminalSuggestion("..", SmartTerminalSuggestionKind.Directory, null)).ToArray();
                        }
                        catch
                        {
                        }

                        // A listing that finishes after the directory has changed is discarded, so
                        // a slow fetch does not replace the newer directory's contents.
                        if(!string.Equals(dir.FullPath, _CurrentDirectory.FullPath))
                            return;
                        _FetchedItems = array;
                        // Items are published through the scheduler along with the preselected
                        // name, rather than set from this background callback.
                        _GuiService.Scheduler.Schedule(() => ApplyFilter(newSel), DispatchPriority.Normal);
                    }
                    catch(Exception ex)
                    {
                        // A failed listing is reported through ErrorText and leaves _FetchedItems
                        // null, so a later UpdateOperation tries again.
                        ErrorText = ex.Message;
                    }


                }, null);
            }

            /// <summary>
            /// Rebuilds Items from the full listing, matching the filter while ignoring case, then
            /// picks a selection in this order: the explicit name (or else the first item), the
            /// previous selection if still shown, the first item starting with the filter, then the
            /// first item. Items [alib, lib] with filter 'lib' both match, and the prefix rule
            /// chooses 'lib' over 'alib'.
            /// </summary>
            private void ApplyFilter(string explicitSelection = null)
            {
                var oldSelection = _SelectedItem;
                SelectedItem = null;
                var filter = _Filter;
                if(string.IsNullOrEmpty(filter))
                    Items = _FetchedItems;
                else
                    Items = _FetchedItems?.Where(e => e.Text.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1).ToArray();

                if(explicitSelection != null)
                    SelectedItem = Items?.FirstOrDefault(e => e.Text == explicitSelection) ?? Items?.FirstOrDefault();
                else if(Items?.Contains(oldSelection) == true)
                    SelectedItem = oldSelection;
                else
                    SelectedItem = ComputePrefixMatch(filter) ?? Items?.FirstOrDefault();
            }

            /// <summary>
            /// No prefix match is made for an empty filter, so selection falls back to the first
            /// item.
            /// </summary>
            private SmartTerminalSuggestion ComputePrefixMatch(string filter)
            {
                if(string.IsNullOrEmpty(filter))
                    return null;
                return Items?.FirstOrDefault(e => e.Text.StartsWith(filter, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Cancels a listing still in flight.
            /// </summary>
            public void Dispose() => _UpdateTask?.Cancel();

            /// <summary>
            /// Maps the keys the Alt filter accepts to characters. Letters become lowercase by
            /// their offset from A, and the period and minus keys give '.' and '-'. Every other key
            /// gives the zero character, which callers treat as no character.
            /// </summary>
            static char KeyToChar(PortableKeyCode key)
            {
                if(key >= PortableKeyCode.A && key <= PortableKeyCode.Z)
                    return (char)('a' + (key - PortableKeyCode.A));
                if(key == PortableKeyCode.OemPeriod)
                    return '.';
                if(key == PortableKeyCode.OemMinus)
                    return '-';
                return '\0';
            }

            /// <summary>
            /// Inserts the key's character at the caret, with the caret clamped to the filter
            /// length: filter 'mke' with the caret at 1 and Alt+A becomes 'make' with the caret at
            /// 2. Backspace removes the character before the caret when there is one, but still
            /// returns false. Only an inserted character reports the key as handled.
            /// </summary>
            public bool UpdateFilterFromAltKeyPress(TextBox filter, PortableKeyCode key)
            {
                var newChar = KeyToChar(key);
                if(newChar != 0)
                {
                    var value = Filter ?? "";

                    var selectionStart = filter.SelectionStart;
                    if(selectionStart > value.Length)
                        selectionStart = value.Length;
                    if(selectionStart < 0)
                        selectionStart = 0;

                    //WPF does not respect the SelectionStart property at this point, so we manually need to move the updated filter to the old selection
                    Filter = value.Substring(0, selectionStart) + newChar + value.Substring(selectionStart);
                    filter.SelectionStart = selectionStart + 1;
                    return true;
                }
                else if(key == PortableKeyCode.Backspace)
                {
                    var value = Filter ?? "";

                    var selectionStart = filter.SelectionStart;
                    if(selectionStart > 0 && selectionStart <= value.Length)
                    {
                        Filter = value.Remove(selectionStart - 1, 1);
                        filter.SelectionStart = selectionStart - 1;
                    }
                }

                return false;
            }

            /// <summary>
            /// Index of the selected item, or 0 when there is no listing.
            /// </summary>
            private int SelectionIndex => Items?.IndexOf(a => a == _SelectedItem) ?? 0;

            /// <summary>
            /// Up and Down move relative to the selection. Home and End act only when old is true,
            /// so in the filter box they keep moving the caret. End uses int.MaxValue and relies on
            /// the clamp below to land on the last item. With 4 items, Down from index 3 stays at 3
            /// but still returns true.
            /// </summary>
            public bool ProcessDirectionKey(KeyRoutingInfo.KeyInfo key, bool old)
            {
                int? idx = null;

                if(Items == null)
                    return false;
                if(key.Code == PortableKeyCode.DownArrow)
                    idx = SelectionIndex + 1;
                else if(key.Code == PortableKeyCode.UpArrow)
                    idx = SelectionIndex - 1;
                else if(key.Code == PortableKeyCode.Home && old)
                    idx = 0;
                else if(key.Code == PortableKeyCode.End && old)
                    idx = int.MaxValue;

                if(!idx.HasValue)
                    return false;

                if(idx >= Items.Length)
                    idx = Items.Length - 1;
                if(idx < 0)
                    idx = 0;

                SelectedItem = Items.TryGet(idx.Value);
                return true;
            }
        }
        #endregion

        public partial class ModelImpl : NotifyPropertyChangedImpl, IToolWindow2, IFocusAware, IDisposable, IKeyPreviewHandler
        {
            private readonly SmartTerminalToolWindow _Control;
            private TerminalHistory _History;
            private EnvironmentWrapper[] _EnvironmentSets;
            private EnvironmentWrapper _SelectedEnvironmentSet;
            private bool _ShowNavigationPopup;
            private ISmartTerminalHost[] _Projects;
            private ISmartTerminalHost _SelectedProject;
            /// <summary>
            /// Label of the last selected project, used to keep the same project selected after the
            /// list is refreshed.
            /// </summary>
            private string _LastMatchedSelection;
            /// <summary>
            /// Name of the one environment set StartCommand keeps for a command's own environment;
            /// an older set of this name is replaced, not duplicated.
            /// </summary>
            private const string SavedEnvName = "Saved env";
            private readonly EnvironmentWrapper _DefaultEnv;
            /// <summary>
            /// Created by the first set or export command when the selected set is not exportable.
            /// It is dropped each time project settings are reapplied.
            /// </summary>
            private EnvironmentWrapper _CustomEnv;
            private DocumentPath _CurrentDirectory;
            private readonly IEditorHost _Target;
            private readonly ErrorReporter2 _GUIService;
            private bool _IsVisible;
            private CommandCompletionSession _CompletionSession;
            /// <summary>
            /// Set when a project list refresh was requested while hidden. It is served once the
            /// window becomes visible or a command is started.
            /// </summary>
            private bool _ProjectListUpdatePending;
            /// <summary>
            /// Single-line text of the command line; CommandLineDocument wraps it for the editor.
            /// </summary>
            private readonly TextBuffer _InnerDocument;
            private bool _EnableCommandEditor;

            public DirectoryHistoryModel DirectoryDropDown { get; } = new DirectoryHistoryModel();
            public CommandHistoryModel CommandDropDown { get; } = new CommandHistoryModel();
            public DirectoryContentsModel DirectoryContents { get; }

            public ICommandAttachmentProvider CommandAnalyzer { get; }

            public EnvironmentWrapper[] EnvironmentSets { get => _EnvironmentSets; private set { _EnvironmentSets = value; OnPropertyChanged(nameof(EnvironmentSets)); } }

            public EnvironmentWrapper SelectedEnvironmentSet { get => _SelectedEnvironmentSet; set { _SelectedEnvironmentSet = value; OnPropertyChanged(nameof(SelectedEnvironmentSet)); } }

            /// <summary>
            /// Stored in the shared terminal preferences. Without preferences it reads false and
            /// writes are dropped, though the notification still fires.
            /// </summary>
            public bool EnableAggressiveCompletion
            {
                get => _Target?.TerminalPreferences?.Value?.EnableAggressiveCompletion ?? false;
                set
                {
                    var preferences = _Target?.TerminalPreferences;
                    if(preferences != null)
                        preferences.MarkUnsaved().EnableAggressiveCompletion = value;
                    OnPropertyChanged(nameof(EnableAggressiveCompletion));
                }
            }

            public bool ShowNavigationPopup { get => _ShowNavigationPopup; set { _ShowNavigationPopup = value; OnPropertyChanged(nameof(ShowNavigationPopup)); } }

            /// <summary>
            /// Passes the selected entry's name, joined to the current directory, to NavigateTo.
            /// With no selection the joined name is null.
            /// </summary>
            public void OpenSelectionInEditor()
            {
                var path = CurrentDirectory.CombineWithComponent(DirectoryContents.SelectedItem?.Text);
                _Target.NavigateTo(path, null);
            }

            /// <summary>
            /// Construction order matters. The command buffer is cleared without undo before the
            /// late edit handler is subscribed, so that first replace cannot trigger completion.
            /// The control is created only after the document, backend and contents model exist. A
            /// directory pick in the dropdown becomes the current directory with history, a named
            /// project command runs at once, and any other command entry is only copied into the
            /// command line. The final project list refresh is deferred while the window is hidden.
            /// </summary>
            public ModelImpl(IEditorHost target, SystematicScope aiSettings, ErrorReporter2 guiService)
            {
                _InnerDocument = new TextBuffer(null);
                _DefaultEnv = new EnvironmentWrapper(new NamedEnvironment() { Name = "Default env" }, false);
                _EnableCommandEditor = true;
                _Target = target;
                _GUIService = guiService;
                guiService.SmartTerminalManager.EnsureLoaded();
                _Target.SelectionChanged += _Target_SmartTerminalEvent;
                SystematicNode = aiSettings;
                TerminalBackend = new TerminalSession(guiService.Scheduler);
                DirectoryContents = new DirectoryContentsModel(target, guiService);
                CommandAnalyzer = new CommandAnalyzerImpl(this);

                ErrorReporter.RegisterCommandTarget(aiSettings, new TerminalNavigationCommandTarget(this), CommandFlags.BottomMost);

                ErrorReporter.RegisterCommandTarget(aiSettings, new OtherTerminalCommandsTarget(this), CommandFlags.BottomMost);

                _InnerDocument.ApplyEdits(null, new TextEdit[] { TextEdit.ReplaceAll("", ReplaceMode.NotUndoable) });
                _InnerDocument.GetChangeNotifier().Subscribe<TextChangeEventArgs>(OnDocumentEdited, HandlerPriority.Late);

                this.CommandLineDocument = new EditorDocument5(this, _InnerDocument, false, null, default);

                _Control = new SmartTerminalToolWindow(this);

                DirectoryDropDown.CommitEntry += ddd => SetCurrentDirectory(ddd.Path, true);
                CommandDropDown.CommitEntry += cc =>
                    {
                        if(cc is ProjectLevelSmartTerminalContext.NamedCommand cn)
                            StartCommand(cn.ToPortableCommand());
                        else
                            ReplaceCommandLine(cc.CommandLine);
                    };

                UpdateProjectList();
            }

            /// <summary>
            /// A command counts as a favorite when some history entry has exactly the same command
            /// line text and is flagged. Returns false when no history is loaded.
            /// </summary>
            public bool IsFavoriteCommand(Executable cmd)
            {
                return _History?.CommandHistory?.GetItems()?.Any(e => e.CommandLine == cmd.CommandLine && e.IsFavorite) == true;
            }

            /// <summary>
            /// Flags the first history entry with the same command line; a command that is not in
            /// history is left as it is.
            /// </summary>
            public void SetFavoriteCommandFlag(Executable cmd, bool favorite)
            {
                var entry = _History?.CommandHistory?.GetItems()?.FirstOrDefault(e => e.CommandLine == cmd.CommandLine);
                if(entry != null)
                {
                    entry.IsFavorite = favorite;
                    MarkPreferencesDirty();
                }
            }

            void MarkPreferencesDirty()
            {
                SelectedProject?.Start();
            }

            /// <summary>
            /// Highlighting output lines is refused while a command is running.
            /// </summary>
            void HighlightTerminalRange(LineRange r)
            {
                EnsureCommandIsNotRunning();
                _Control.txtTerminal.HighlightLineRange(r);
            }

            /// <summary>
            /// EnableCommandEditor is false from the moment a command is submitted until the
            /// backend stops running it or the start fails, so it serves as the running flag.
            /// </summary>
            private void EnsureCommandIsNotRunning()
            {
                if(!EnableCommandEditor)
                    throw new Exception("The terminal is running another command");
            }

            /// <summary>
            /// Aggressive completion reopens the popup only after typing. It does not do so while a
            /// completion search is running or an edit chain is still in progress.
            /// </summary>
            void OnDocumentEdited(TextBuffer sender, TextChangeEventArgs args)
            {
                if(args.Source is TypingOrigin && EnableAggressiveCompletion)
                {
                    if(_CompletionSession?.IsSearching != true && !_InnerDocument.HasOngoingEditChain())
                        ShowCompletionPopup(true);
                }
            }

            public ISmartTerminalHost[] Projects { get => _Projects; set { _Projects = value; OnPropertyChanged(nameof(Projects)); OnPropertyChanged(nameof(HasMultipleProjects)); } }

            /// <summary>
            /// Switching projects calls Attach(Enabled) on the old project and moves the
            /// ContextChanged subscription to the new one. It then rebuilds history and
            /// environments from the new project's settings.
            /// </summary>
            public ISmartTerminalHost SelectedProject
            {
                get => _SelectedProject;
                set
                {
                    _SelectedProject?.Attach(ToggleOption.Enabled);
                    if(_SelectedProject != null)
                        _SelectedProject.ContextChanged -= _SelectedProject_TerminalProjectEvent;
                    _SelectedProject = value;
                    if(_SelectedProject != null)
                        _SelectedProject.ContextChanged += _SelectedProject_TerminalProjectEvent;
                    OnPropertyChanged(nameof(SelectedProject));
                    ApplyProjectSettings();
                }
            }

            /// <summary>
            /// Events from a project that is no longer selected are ignored. A context event is
            /// answered with the current history, the selected environment name and only the
            /// exportable environment sets. An empty event reloads settings from the project.
            /// </summary>
            private void _SelectedProject_TerminalProjectEvent(ISmartTerminalHost sender, TerminalEventArgs2 e)
            {
                if(sender != _SelectedProject)
                    return;
                if(e is TerminalEventArgs2.ContextEventArgs contextEvent && _History != null)
                {
                    contextEvent.Context.LocalPreferences = _History.ToPreferences(CurrentDirectory);
                    contextEvent.Context.LocalPreferences.SelectedEnvironmentSet = SelectedEnvironmentSet?.Environment.Name;
                    contextEvent.Context.Settings = new DravidorDevTools.Terminal.CommonTerminalSettings() { Environments = EnvironmentSets?.Where(h => h.ShouldExport).ArraySelect(i => i.Environment) };
                }
                else if(e is TerminalEventArgs2.EmptyEventArgs)
                    ApplyProjectSettings();
            }


            public bool HasMultipleProjects => _Projects?.Length > 1;

            private void _Target_SmartTerminalEvent(object sender, TerminalNotification e)
            {
                if(e is TerminalNotification.ExitNotification)
                    UpdateProjectList();
            }

            /// <summary>
            /// While hidden, this only records that a refresh is due. Otherwise it reloads the list
            /// and keeps the project with the same label selected, falling back to the first. With
            /// projects [App, Tests] and Tests selected, Tests stays selected if it is still
            /// listed.
            /// </summary>
            private void UpdateProjectList()
            {
                if(!IsVisible)
                {
                    _ProjectListUpdatePending = true;
                    return;
                }

                _ProjectListUpdatePending = false;
                var sel = SelectedProject;
                if(sel != null)
                    _LastMatchedSelection = sel.Label;
                Projects = _Target.ContentTypes;
                SelectedProject = Projects?.FirstOrDefault(a => a.Label == _LastMatchedSelection) ?? Projects?.FirstOrDefault();
            }



            /// <summary>
            /// Rebuilds all per-project state from the selected project, or from nothing when none
            /// is selected. Moving through history sets the directory or command text without
            /// recording a new entry, and ItemRequested builds entries from the current directory
            /// and command text. The directory falls back to the project's document, or else the
            /// home directory, only when no valid directory is set yet.
            /// </summary>
            private void ApplyProjectSettings()
            {
                var pi = _SelectedProject?.Terminal;
                _History = new TerminalHistory(pi?.LocalPreferences);

                _History.DirectoryHistory.PositionChanged += (s, e) => SetCurrentDirectory(_History.DirectoryHistory.Current?.Path ?? new DocumentPath(), false);
                _History.DirectoryHistory.ItemRequested += (s, e) => e.Item = new SmartTerminalPreferences.DirectoryHistoryEntry() { Path = CurrentDirectory, Timestamp = DateTime.Now };
                _History.DirectoryHistory.OnPositionChanged();

                if(!CurrentDirectory.IsValid)
                {
                    SetCurrentDirectory(_SelectedProject?.Document ?? new DocumentPath(GetHomeDirectory(), null), true);
                }

                _History.CommandHistory.PositionChanged += (s, e) => ReplaceCommandLine(_History.CommandHistory.Current?.CommandLine);
                _History.CommandHistory.ItemRequested += (s, e) => e.Item = new SmartTerminalPreferences.CommandHistoryEntry() { CommandLine = _InnerDocument.GetTextCopy(), WorkingDirectory = CurrentDirectory, Timestamp = DateTime.Now };
                _History.CommandHistory.OnPositionChanged();

                DirectoryDropDown.AttachInnerModel(_History.DirectoryHistory, pi?.BuiltInArtifacts?.OfType<SmartTerminalPreferences.DirectoryHistoryEntry>());
                CommandDropDown.AttachInnerModel(_History.CommandHistory, pi?.BuiltInArtifacts?.OfType<SmartTerminalPreferences.CommandHistoryEntry>());

                // Environments are ordered with built-in named environments first in their own
                // order, then the project's exportable sets, then the shared default. Sets [E1,
                // E2] and built-ins [B1, B2] give [B1, B2, E1, E2, Default env].
                var allEnvironments = (pi?.Settings?.Environments ?? new NamedEnvironment[0]).Select(a => new EnvironmentWrapper(a, true)).ToList();
                _CustomEnv = null;
                int builtInIndex = 0;
                foreach(var b in pi?.BuiltInArtifacts?.OfType<ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>() ?? new ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon[0])
                    allEnvironments.Insert(builtInIndex++, new EnvironmentWrapper(b, false));

                allEnvironments.Add(_DefaultEnv);

                EnvironmentSets = allEnvironments.ToArray();

                // The saved selection is restored by name; an unknown or missing name selects the
                // first set.
                var selectedSet = pi?.LocalPreferences?.SelectedEnvironmentSet;
                SelectedEnvironmentSet = null;

                SelectedEnvironmentSet = EnvironmentSets.FirstOrDefault(a => a.Environment.Name == selectedSet) ?? allEnvironments.FirstOrDefault() ?? EnvironmentSets.FirstOrDefault();

                // The history properties are announced again because a new TerminalHistory
                // replaced the old one.
                OnPropertyChanged(nameof(DirectoryHistory));
                OnPropertyChanged(nameof(CommandHistory));
            }

            public string Name => "Terminal";
            public object Icon => PortableToolWindowType.Terminal;
            public object Control => _Control;
            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;
            public SystematicScope SystematicNode { get; }

            public DocumentPath CurrentDirectory
            {
                get => _CurrentDirectory;
                set => SetCurrentDirectory(value, true);
            }

            /// <summary>
            /// All directory changes go through here. recordHistory is false for moves made by
            /// history navigation, so going back adds no entry. The contents panel gets the new
            /// directory, and the directory dropdown title shows its last component.
            /// </summary>
            void SetCurrentDirectory(DocumentPath value, bool recordHistory)
            {
                _CurrentDirectory = value;
                OnPropertyChanged(nameof(CurrentDirectory));
                OnPropertyChanged(nameof(DirectorySuffix));
                if(recordHistory)
                {
                    _History?.DirectoryHistory.AddEntry(false);
                    MarkPreferencesDirty();
                }
                DirectoryContents.UpdateDirectory(value);
                DirectoryDropDown.Title = FileNameHelper.GetLastComponent(value.FullPath);
            }

            public string DirectorySuffix => PromptExtensions.GetPrompt(_Target, CurrentDirectory);

            public EditorDocument4 CommandLineDocument { get; }

            /// <summary>
            /// The project is captured first because setting SelectedProject to null clears the
            /// field. Attach(Disabled) then runs after the setter's own Attach(Enabled) call on
            /// that project.
            /// </summary>
            public void Dispose()
            {
                var project = _SelectedProject;
                _Target.SelectionChanged -= _Target_SmartTerminalEvent;
                SelectedProject = null;
                project?.Attach(ToggleOption.Disabled);
                TerminalBackend.Dispose();
                DirectoryContents.Dispose();
            }

            public void OnFocusStateChanged(FocusState state)
            {
            }

            public TerminalSession TerminalBackend { get; }

            /// <summary>
            /// Setting the same value does nothing. Focus is checked in the pane that was active
            /// before the switch and is moved to the newly active pane only if it was there, so
            /// focus elsewhere, such as in the search box, is left alone. The directory panel is
            /// hidden while the editor is disabled.
            /// </summary>
            public bool EnableCommandEditor
            {
                get => _EnableCommandEditor;
                set
                {
                    if(value == _EnableCommandEditor)
                        return;
                    var focusHasKeyboard = _EnableCommandEditor ? _Control.txtCommandLine.IsKeyboardFocusWithin : _Control.txtTerminal.IsKeyboardFocusWithin;
                    DirectoryContents.IsTemporarilyHidden = !value;
                    _EnableCommandEditor = value;
                    OnPropertyChanged(nameof(EnableCommandEditor));

                    if(focusHasKeyboard)
                    {
                        if(value)
                            _Control.txtCommandLine.FocusOnTextArea();
                        else
                            _Control.txtTerminal.FocusOnTextArea();
                    }
                }
            }

            public INavigationHistory DirectoryHistory => _History?.DirectoryHistory;

            public INavigationHistory CommandHistory => _History?.CommandHistory;

            /// <summary>
            /// Becoming visible runs any project list refresh deferred while hidden.
            /// </summary>
            public bool IsVisible { get => _IsVisible; set { _IsVisible = value; if(value && _ProjectListUpdatePending) UpdateProjectList(); } }

            public bool IsCompletionActive => _CompletionSession?.IsSearching == true;

            /// <summary>
            /// While a completion search is active, only Run is accepted. Run handles cd and set or
            /// export itself and otherwise starts a process. ClearInput empties the line, and
            /// NextCommand and PreviousCommand move through command history, whose PositionChanged
            /// handler copies the entry into the command line.
            /// </summary>
            public void ProcessCommand(CommandLineEditor.SpecialCommandEventArgs e)
            {
                if(_CompletionSession?.IsSearching == true && e.Command != CommandLineEditor.CommandLineEditorCommand.Run)
                    return;

                if(e.Command == CommandLineEditor.CommandLineEditorCommand.Run)
                {
                    _CompletionSession?.DismissPopup();
                    var cmdLine = _InnerDocument.GetTextCopy();
                    if(cmdLine == "")
                        return;

                    // cd changes the tool's directory without starting a process. Spaces and
                    // quotes are trimmed and a leading ~ becomes the home directory. With HOME set
                    // to /home/u, 'cd "~/src"' gives /home/u/src, which is combined with the
                    // current directory and canonicalized. A bare 'cd' with no space runs as a
                    // normal command.
                    string dir;
                    if(cmdLine.StartsWith("cd "))
                    {
                        dir = cmdLine.Substring(3).Trim(' ', '"', '\'');
                        if(dir.StartsWith("~"))
                            dir = GetHomeDirectory() + dir.Substring(1);

                        var newDir = _Target.GetCanonicalPath(CurrentDirectory.CombineWithComponent(dir));
                        SetCurrentDirectory(newDir, true);
                        ReplaceCommandLine("");
                        return;
                    }

                    // set and export lines only change the environment set and then clear the
                    // command line.
                    if(IsSetEnvCommand(cmdLine, out var v))
                    {
                        UpdateEnvironment(v);
                        ReplaceCommandLine("");
                        return;
                    }

                    // The editor is disabled before the background start, so it rejects input from
                    // the moment of submission. CreateEditor runs in the background and its
                    // completer runs afterwards. A failure is shown and re-enables the editor;
                    // success records the command in history and hands the stream pair to the
                    // backend.
                    var size = _Control.txtTerminal.TerminalSize;
                    var request = new CommandTarget2(new Executable(cmdLine, CurrentDirectory, SelectedEnvironmentSet?.Environment), size);
                    EnableCommandEditor = false;
                    if(_Control.TryFindGraphicalHostOrHostlessContext(false) == null)
                        throw new Exception("Missing GUI service");

                    _GUIService.Scheduler.RunBackgroundTaskWithInvokedCompleter<IStreamPair>(c => _Target.CreateEditor(request), (p, r, ex) =>
                    {
                        if(ex != null)
                        {
                            _Control.ShowGenericExceptionBox(ex);
                            EnableCommandEditor = true;
                        }
                        else
                        {
                            _History.CommandHistory.AddEntry(true);
                            MarkPreferencesDirty();

                            TerminalBackend.StartCommand(r);
                        }
                    }, null);
                }
                else if(e.Command == CommandLineEditor.CommandLineEditorCommand.ClearInput)
                    ReplaceCommandLine("");
                else if(e.Command == CommandLineEditor.CommandLineEditorCommand.NextCommand || e.Command == CommandLineEditor.CommandLineEditorCommand.PreviousCommand)
                    _History.CommandHistory.Move(e.Command == CommandLineEditor.CommandLineEditorCommand.PreviousCommand);
            }

            /// <summary>
            /// Writes one variable into the selected set if it is exportable, otherwise into a
            /// custom set created once and appended to the list. References to the variable in the
            /// new value, as %NAME% or $NAME, are replaced by its existing values before the old
            /// records are removed. With PATH=/usr/bin in the set, 'PATH=$PATH:/opt' is stored as
            /// PATH=/usr/bin:/opt.
            /// </summary>
            private void UpdateEnvironment(ModifiedEnvirionment.Record entry)
            {
                var set = _SelectedEnvironmentSet;
                if(set?.ShouldExport != true)
                {
                    set = _CustomEnv ?? (_CustomEnv = new EnvironmentWrapper(new NamedEnvironment() { Name = "Custom env" }, true));
                    if(EnvironmentSets?.Contains(_CustomEnv) != true)
                        EnvironmentSets = EnvironmentSets.EnsureNotNull().AppendSlow(_CustomEnv).ToArray();
                }

                var refs = set.Environment.Records.Where(e => e.VariableName == entry.VariableName).ToArray();
                if(entry.Value?.Contains("$") == true || entry.Value?.Contains("%") == true)
                {
                    var bat = "%" + entry.VariableName + "%";
                    var bash = "$" + entry.VariableName;
                    foreach(var r in refs.Reverse())
                    {
                        entry.Value = entry.Value.Replace(bat, r.Value);
                        entry.Value = entry.Value.Replace(bash, r.Value);
                    }
                }

                set.Environment.Records.RemoveAll(ac => ac.VariableName == entry.VariableName);
                set.Environment.Records.Add(entry);
                if(SelectedEnvironmentSet != set)
                    SelectedEnvironmentSet = set;
            }

            private string GetHomeDirectory()
            {
                // The home directory comes from USERPROFILE in Windows path mode and from HOME
                // otherwise.
                return Environment.GetEnvironmentVariable(FeatureFlags2.HostPathMode == PathMode.Windows ? "USERPROFILE" : "HOME");
            }

            /// <summary>
            /// Windows path mode accepts 'set ' in any case; other modes accept 'set ' or 'export '
            /// only as typed. Name and value are split at the first '=' and trimmed, so 'export FOO
            /// = a=b' gives FOO and a=b. A line without '=' is not an assignment, leaves entry null
            /// and runs as a normal command.
            /// </summary>
            public bool IsSetEnvCommand(string cmd, out ModifiedEnvirionment.Record entry)
            {
                entry = null;
                if(FeatureFlags2.HostPathMode == PathMode.Windows)
                {
                    if(!cmd.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                else if(!cmd.StartsWith("set ") && !cmd.StartsWith("export "))
                    return false;

                var idx = cmd.IndexOf(' ');
                cmd = cmd.Substring(idx).Trim();

                idx = cmd.IndexOf('=');
                if(idx < 0)
                    return false;

                entry = new ModifiedEnvirionment.Record()
                {
                    VariableName = cmd.Substring(0, idx).Trim(),
                    Value = cmd.Substring(idx + 1).Trim(),
                };
                return true;
            }

            /// <summary>
            /// Back and forward act only when history allows. Up goes to the parent unless that
            /// gives the same or an invalid path. Root keeps a drive letter, so C:\work\src goes to
            /// C:\, and any other path goes to /; both keep the target ID.
            /// </summary>
            public void NavigateDirectory(ModelImpl.NavigationCommand direction)
            {
                switch(direction)
                {
                    case NavigationCommand.PreviousDirectory:
                        if(_History.DirectoryHistory.CanGoBack)
                        {
                            _History.DirectoryHistory.Move(true);
                            return;
                        }
                        break;

                    case NavigationCommand.NextDirectory:
                        if(_History.DirectoryHistory.CanGoForward)
                        {
                            _History.DirectoryHistory.Move(false);
                            return;
                        }
                        break;

                    case NavigationCommand.Up:
                        var dir = CurrentDirectory.Parent();
                        if(dir != CurrentDirectory && dir.IsValid)
                        {
                            SetCurrentDirectory(dir, true);
                            return;
                        }
                        break;

                    case NavigationCommand.Root:
                        var current = CurrentDirectory;
                        if(current.IsValid && current.FullPath.Length >= 2 && current.FullPath[1] == ':')
                            SetCurrentDirectory(new DocumentPath(current.FullPath.Substring(0, 3), current.TargetID), true);
                        else
                            SetCurrentDirectory(new DocumentPath("/", CurrentDirectory.TargetID), true);
                        break;
                }
            }

            /// <summary>
            /// Replaces the whole buffer without an undo step.
            /// </summary>
            public void ReplaceCommandLine(string cmd)
            {
                _InnerDocument.ApplyEdits(null, new TextEdit[] { TextEdit.ReplaceAll(cmd, ReplaceMode.NotUndoable) });
            }

            public void EditEnvironmentSets()
            {
                _SelectedProject?.Stop();
            }

            /// <summary>
            /// A session that is still searching is kept. Otherwise the old session is disposed and
            /// a new one started for the current directory, if it has a document state. When the
            /// popup closes with Queued it reopens at once; with Running it reopens only under
            /// aggressive completion and outside an edit chain.
            /// </summary>
            public void ShowCompletionPopup(bool implicitActivation = false)
            {
                if(_CompletionSession?.IsSearching == true)
                    return;

                DisposeHelper.Dispose(ref _CompletionSession);
                var tar = _Target.GetDocumentState(CurrentDirectory);
                if(tar != null)
                {
                    _CompletionSession = new CommandCompletionSession(_Control.txtCommandLine, tar, CommandLineDocument, _GUIService.Scheduler, _CurrentDirectory, SelectedEnvironmentSet?.Environment, implicitActivation, _Target.TerminalPreferences?.Value?.HideWindowsExecutableExtensions ?? true);
                    _CompletionSession.PopupClosed += nn => 
                    {
                        if(nn == JobState2.Queued)
                            ShowCompletionPopup(true);
                        else if(nn == JobState2.Running && EnableAggressiveCompletion && !_InnerDocument.HasOngoingEditChain())
                            ShowCompletionPopup(true);
                    };
                    _CompletionSession.BeginCompletion();
                }
            }

            public void ClearConsole()
            {
                TerminalBackend.SignalReset();
            }

            /// <summary>
            /// Refused with an exception while a command runs; otherwise the move is recorded in
            /// history.
            /// </summary>
            public void GoToFolder(DocumentPath path)
            {
                if(!EnableCommandEditor)
                    throw new Exception("The terminal is currently running a command");
                SetCurrentDirectory(path, true);
            }

            /// <summary>
            /// Inserts at the caret only while the editor is enabled and the caret is on the first
            /// line. Text with spaces is quoted, and a space is added when the character before the
            /// caret is not whitespace. Line 'ls' with the caret at 2 and text 'My Dir' becomes 'ls
            /// "My Dir"'. Any exception, including one from null text, is swallowed.
            /// </summary>
            public void InsertCommandLineChunk(string text)
            {
                if(!EnableCommandEditor)
                    return;
                try
                {
                    var lines = _InnerDocument.GetLines(false).FirstOrDefault();
                    var position = CommandLineDocument.GetSelection().GetStart();
                    if(lines == null || position.Line != 0)
                        return;

                    if(text.Contains(" "))
                        text = "\"" + text + "\"";

                    if(position.CharOffset > 0 && !char.IsWhiteSpace(lines[position.CharOffset - 1]))
                        text = " " + text;

                    _InnerDocument.ApplyEdits(null, new TextEdit[] { new TextEdit(SourceRange.MakeEmpty(position), text, ReplaceMode.NotUndoable) });
                }
                catch
                {
                }
            }

            /// <summary>
            /// Inserts the path only when the helper returns a non-empty path relative to the
            /// current directory; otherwise nothing happens.
            /// </summary>
            public void InsertRelativePath(DocumentPath path)
            {
                var relPath = NameSanitizer.GetRelativePathIfSubordinate(CurrentDirectory.FullPath, path.FullPath, NameSanitizer.PathRelation.FullPath, PathSemanticsFlags.PreferSubordinatesWithDot);
                if(!string.IsNullOrEmpty(relPath))
                    InsertCommandLineChunk(relPath);
            }

            /// <summary>
            /// Directories are opened through their canonicalized path, and files have their name
            /// inserted into the command line. Null and other kinds do nothing.
            /// </summary>
            public void ExecuteItem(SmartTerminalSuggestion value)
            {
                if(value == null)
                    return;

                if(value.Kind == SmartTerminalSuggestionKind.Directory)
                {
                    var path = CurrentDirectory.CombineWithComponent(value.Text);
                    path = _Target.GetCanonicalPath(path);
                    SetCurrentDirectory(path, true);
                }
                else if(value.Kind == SmartTerminalSuggestionKind.File)
                    InsertCommandLineChunk(value.Text);
               
            }

            /// <summary>
            /// Direction keys go to the contents list first, then Enter runs the selected entry.
            /// Either case marks the event handled and returns true.
            /// </summary>
            public bool ProcessNavigationKey(KeyEventArgs e, bool old)
            {
                var key = KeyRoutingInfo.KeyInfo.FromEvent(e);

                if(DirectoryContents.ProcessDirectionKey(key, old))
                {
                    e.Handled = true;
                    return true;
                }

                if(key.Code == PortableKeyCode.Enter)
                {
                    ExecuteItem(DirectoryContents.SelectedItem);
                    e.Handled = true;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Starts a stored command as if it had been typed. It refuses while another command
            /// runs, and loads project state first if a refresh is pending or no history exists,
            /// since ProcessCommand uses the history. The set whose multi-line environment text
            /// equals the command's is selected; otherwise a single 'Saved env' set built from the
            /// command's records replaces any older one.
            /// </summary>
            public void StartCommand(Executable cmd)
            {
                EnsureCommandIsNotRunning();

                if(_ProjectListUpdatePending || _History == null)
                    UpdateProjectList();

                SetCurrentDirectory(cmd.WorkingDirectory, true);

                ReplaceCommandLine(cmd.CommandLine);
                var envKey = cmd.Environment?.ToMultiLineString() ?? "";
                var selected = EnvironmentSets?.FirstOrDefault(e => (e?.Environment as ModifiedEnvirionment)?.ToMultiLineString() == envKey);
                if(selected != null)
                    SelectedEnvironmentSet = selected;
                else
                {
                    var list = EnvironmentSets?.Where(r => r.Environment.Name != SavedEnvName).ToList() ?? new List<EnvironmentWrapper>();
                    var named = new EnvironmentWrapper(new NamedEnvironment() { Name = SavedEnvName, Records = cmd.Environment?.Records?.ToList() ?? new List<ModifiedEnvirionment.Record>(), EnvironmentSetupFiles = cmd.Environment?.EnvironmentSetupFiles?.ToList() }, true);
                    list.Add(named);
                    EnvironmentSets = list.ToArray();
                    SelectedEnvironmentSet = named;
                }


                ProcessCommand(new CommandLineEditor.SpecialCommandEventArgs(CommandLineEditor.CommandLineEditorCommand.Run));
            }

            /// <summary>
            /// Throws when no document is open; otherwise goes to the document's parent folder,
            /// subject to GoToFolder's running check.
            /// </summary>
            public void GoToDocumentFolder()
            {
                var path = _Target.ActiveDocument;
                if(!path.IsValid)
                    throw new Exception("No document is currently open");
                var parent = path.Parent();
                GoToFolder(parent);
            }

            /// <summary>
            /// Requires an open document on the same target as the current directory and a
            /// non-empty relative path. Each failed condition throws with its own message.
            /// </summary>
            internal void InsertDocumentPath()
            {
                var path = _Target.ActiveDocument;
                if(!path.IsValid)
                    throw new Exception("No document is currently open");

                if(CurrentDirectory.TargetID != path.TargetID)
                    throw new Exception("The currently open document is on a different target");

                var relPath = NameSanitizer.GetRelativePathIfSubordinate(CurrentDirectory.FullPath, path.FullPath, NameSanitizer.PathRelation.FullPath, PathSemanticsFlags.PreferSubordinatesWithDot);
                if(string.IsNullOrEmpty(relPath))
                    throw new Exception("Failed to determine the relative path");

                InsertCommandLineChunk(relPath);
            }

            /// <summary>
            /// While a command runs and the terminal has focus, the terminal gets the key first.
            /// Otherwise Escape becomes a synthesized key event for the handler of the focused
            /// pane, checked in this order, and the return value is whether that handler marked it
            /// handled. Other keys are not taken.
            /// </summary>
            public bool PreviewKeyPress(ICommandArgs e)
            {
                if(_Control.txtTerminal.IsKeyboardFocusWithin && !EnableCommandEditor)
                    if(_Control.txtTerminal.ProcessKeyPress(e))
                        return true;

                if(e.Key == PortableKeyCode.Escape)
                {
                    var evt = new KeyEventArgs { Key = Key.Escape, RoutedEvent = InputElement.KeyDownEvent };

                    if(_Control.txtCommandLine.IsKeyboardFocusWithin)
                    {
                        _Control.CommandLineEditor_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }
                    else if(_Control.txtTerminal.IsKeyboardFocusWithin)
                    {
                        _Control.TerminalPresenter_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }
                    else if(_Control.txtContentsFilter.IsKeyboardFocusWithin)
                    {
                        _Control.ContentsFilter_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }
                    else if(_Control.lstDirectoryItems.IsKeyboardFocusWithin)
                    {
                        _Control.DirectoryContents_PreviewKeyDown(null, evt);
                        return evt.Handled;
                    }
                    else if(_Control.txtSearch.IsKeyboardFocusWithin)
                    {
                        _Control.txtSearch_KeyDown(null, evt);
                        return evt.Handled;
                    }
                }

                return false;
            }

            /// <summary>
            /// Prompts for an executable and adds its folder to PATH in the environment set. When
            /// IsOpen reports true for the chosen file the %PATH%; form is used, otherwise the
            /// $PATH: form. UpdateEnvironment then expands the reference against the existing PATH
            /// records.
            /// </summary>
            public void AddExecutableToPath()
            {
                var path = _Target.ResolveRelativePath(CurrentDirectory, "Select executable to add to PATH...", _Control.TryFindGraphicalHostOrHostlessContext(false));
                if(path.IsValid)
                {
                    var dir = path.Parent();
                    if(_Target.IsOpen(path))
                        UpdateEnvironment(new ModifiedEnvirionment.Record() { VariableName = "PATH", Value = "%PATH%;" + dir.ToString() });
                    else
                        UpdateEnvironment(new ModifiedEnvirionment.Record() { VariableName = "PATH", Value = "$PATH:" + dir.ToString() });
                }
            }

            public enum NavigationCommand { PreviousDirectory, NextDirectory, Up, Root };

            public void CancelCompletion() => _CompletionSession?.DismissPopup();

            public partial class EnvironmentWrapper
            {
                public readonly NamedEnvironment Environment;

                public EnvironmentWrapper(NamedEnvironment environment, bool shouldExport)
                {
                    Environment = environment;
                    ShouldExport = shouldExport;
                }

                public override string ToString() => Environment.Name;

                /// <summary>
                /// True for project sets and for sets created by set, export or StartCommand; false
                /// for built-in environments and the default. Only exportable sets are sent back to
                /// the project and edited by UpdateEnvironment.
                /// </summary>
                public bool ShouldExport { get; }
            }

            [CommandGroup("Terminal.Navigation")]
            private partial class TerminalNavigationCommandTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
            {
                private readonly ModelImpl _Model;

                /// <summary>
                /// Registered with the command system in the model's constructor; each command
                /// forwards to ModelImpl.
                /// </summary>
                public TerminalNavigationCommandTarget(ModelImpl model) => _Model = model;

                [VisibleCommand("Go To Parent Directory", HideFromMenu = true)]
                public void GoToParentDirectory(CommandContext2 source) => _Model.NavigateDirectory(NavigationCommand.Up);

                [VisibleCommand("Go To Root Directory", HideFromMenu = true)]
                public void GoToRootDirectory(CommandContext2 source) => _Model.NavigateDirectory(NavigationCommand.Root);

                [VisibleCommand("Edit Selected File", HideFromMenu = true)]
                public void EditSelectedFile(CommandContext2 source) => _Model.OpenSelectionInEditor();
            }

            [CommandGroup("Terminal.Other")]
            private partial class OtherTerminalCommandsTarget : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget, ISearchCommandTarget
            {
                private readonly ModelImpl _Model;

                public OtherTerminalCommandsTarget(ModelImpl model) => _Model = model;

                [VisibleCommand("Clear Output", HideFromMenu = true)]
                public void ClearOutput(CommandContext2 source) => _Model.ClearConsole();

                [VisibleCommand("Toggle File Panel", HideFromMenu = true)]
                public void ToggleFilePanel(CommandContext2 source) => _Model.DirectoryContents.ShowNormally = !_Model.DirectoryContents.ShowNormally;

                /// <summary>
                /// Focuses the search box and selects its existing text, so typing replaces it.
                /// </summary>
                public void Find(CommandContext2 source, bool isReplace)
                {
                    _Model._Control.txtSearch.Focus();
                    _Model._Control.txtSearch.SelectAll();
                }

                public void GoToNextMatch(CommandContext2 source, bool searchForward)
                {
                }
            }

            private partial class CommandAnalyzerImpl : ICommandAttachmentProvider
            {
                private readonly ModelImpl _Model;

                public CommandAnalyzerImpl(ModelImpl model) => _Model = model;

                /// <summary>
                /// Each command summary gets its own Attachment bound to this model.
                /// </summary>
                public IChatCommandHandler CreateCommandAttachment(IProjectContext summary) => new Attachment(_Model, summary);

                private partial class SimpleSink : ILogService
                {
                    /// <summary>
                    /// Every pending message the parser requested, in creation order;
                    /// ExportMessages filters this list.
                    /// </summary>
                    private readonly List<Message> _Messages;

                    internal partial class Message : ITextBlockPendingMessage
                    {
                        private BuildMessageRecord _Message;
                        private CachedLineList.BuildLine _TerminalLine;

                        public void Cancel()
                        {
                        }

                        /// <summary>
                        /// Stores the parser's finished record; the id is not kept.
                        /// </summary>
                        public void Complete(BuildMessageRecord message, int id)
                        {
                            _Message = message;
                        }

                        /// <summary>
                        /// Keeps the first line attached; later calls are ignored once a line with
                        /// a TotalLength is held.
                        /// </summary>
                        internal void AttachLineInfo(CachedLineList.BuildLine line)
                        {
                            if(_TerminalLine.TotalLength == null)
                                _TerminalLine = line;
                        }

                        public BuildMessageRecord ParsedMessage => _Message;
                        public CachedLineList.BuildLine Line => _TerminalLine;

                    }

                    public SimpleSink()
                    {
                        _Messages = new List<Message>();
                    }

                    public void StoreLogLine(LogLine line)
                    {
                    }

                    public ILogSink CreateBuildScope(BuildScopeInfo firstLineContent) => null;

                    /// <summary>
                    /// Each pending message is recorded so it can be exported after the scan.
                    /// </summary>
                    public ITextBlockPendingMessage CreatePendingMessage(ILogSink currentScope)
                    {
                        var msg = new Message();
                        _Messages.Add(msg);
                        return msg;
                    }

                    public void OnBuildCompleted(VirtualProjectBuildType buildType, bool buildCompleted) { }

                    internal List<ParsedMessageWithLocation> ExportMessages()
                    {
                        List<ParsedMessageWithLocation> parsedMessages = new List<ParsedMessageWithLocation>();
                        foreach (var message in _Messages)
                        {
                            // Only messages the parser completed, with a source location and a
                            // known line span, are exported. A message that starts on line 10 and
                            // spans 3 lines covers lines 10 to 12.
                            if (message.ParsedMessage?.Location != null && message.Line.TotalLength != null)
                            {
                                parsedMessages.Add(
                                    new ParsedMessageWithLocation(message.ParsedMessage, 
                                    new LineRange(message.Line.LineNumber, message.Line.LineNumber + message.Line.TotalLength.Length - 1)));
                            }
                        }
                        return parsedMessages;
                    }
                }

                private partial class ErrorCountingJob : XBuildScanningJobBase
                {
                    private readonly ModelImpl _Model;
                    private readonly CachedLineList _Lines;
                    private readonly SimpleSink _Sink;
                    private readonly IServices _Parser;

                    public ErrorCountingJob(ModelImpl model, CachedLineList lines, SimpleSink sink, IServices parser) =>
                        (_Model, _Lines, _Sink, _Parser) = (model, lines, sink, parser);

                    public IPostCompletionCommandSummaryAnalysis RunFromBackgroundThread(TaskContext cancellation)
                    {
                        List<TextHyperlink> hyperlinks = new List<TextHyperlink>();

                        foreach (var l in _Lines.Lines)
                        {
                            var line = _Parser.ProcessLine(l.GetContents(), OutputLineType.CallerEcho);
                            if (line.ParsedMessage is SimpleSink.Message msg)
                                msg.AttachLineInfo(l);

                            if (line.ParsedLine.LineKind > 0)
                            {
                                var start = l.TranslateFileIndexToTextLocation(line.ParsedLine.LineStart);
                                var end = l.TranslateFileIndexToTextLocation(line.ParsedLine.LineStart + line.ParsedLine.LineKind);

                                for (int lineno = start.LineIndex; lineno <= end.LineIndex; lineno++)
                                {
                                    int localStart = lineno == start.LineIndex ? start.CharOffset : 0;
                                    int localEnd = lineno == end.LineIndex ? end.CharOffset : int.MaxValue;

                                    hyperlinks.Add(new TextHyperlink(lineno, localStart, localEnd - localStart, new MessageLink(_Model, line.ParsedLine.Location)));
                                }
                            }
                        }

                        return new ErrorSummary(_Sink.ExportMessages(), hyperlinks);
                    }


                    private partial class MessageLink : HyperlinkGroupBuilder.ShowableLink
                    {
                        private readonly ModelImpl _Model;
                        private readonly SourceLocation _RelatedLocation;

                        public MessageLink(ModelImpl model, SourceLocation location) => (_Model, _RelatedLocation) = (model, location);

                        public bool IsValid => true;

                        /// <summary>
                        /// Opens the message's file at its position through the host.
                        /// </summary>
                        public void Invoke()
                        {
                            _Model._Target.NavigateTo(_RelatedLocation.File, _RelatedLocation.Position);
                        }
                    }
                }

                private partial class ErrorSummary : IPostCompletionCommandSummaryAnalysis
                {
                    public readonly int ErrorCount;
                    public readonly int WarningCount;

                    public string Summary { get; }

                    public ParsedMessageWithLocation[] Messages { get; }
                    public TextHyperlink[] Hyperlinks { get; }

                    /// <summary>
                    /// Counts only Error and Warning messages. The summary joins the pluralized
                    /// counts with ' and ' and leaves out zero counts, so no errors and no warnings
                    /// give an empty string.
                    /// </summary>
                    public ErrorSummary(List<ParsedMessageWithLocation> messages, List<TextHyperlink> hyperlinks)
                    {
                        Messages = messages.ToArray();
                        Hyperlinks = hyperlinks.ToArray();

                        ErrorCount = 0;
                        WarningCount = 0;
                        foreach (var m in messages)
                        {
                            var type = m.Message.Type;
                            if (type == ParsedBuildMessageType.Error)
                                ErrorCount++;
                            else if (type == ParsedBuildMessageType.Warning)
                                WarningCount++;
                        }

                        var list = new List<string>();
                        if (ErrorCount > 0)
                            list.Add(Pluralizer.Pluralize(ErrorCount, "error", Pluralizer.CountFormat.Default));

                        if (WarningCount > 0)
                            list.Add(Pluralizer.Pluralize(WarningCount, "warning", Pluralizer.CountFormat.Default));

                        Summary = string.Join(" and ", list.ToArray());
                    }
                }

                private partial class Attachment : IChatCommandHandler, IQuickActionsHost, ICommandOutputTextBlockGenerator, ISelectableItems
                {
                    private readonly ModelImpl _Model;
                    private readonly IProjectContext _Summary;

                    public Attachment(ModelImpl analyzer, IProjectContext summary) => (_Model, _Summary) = (analyzer, summary);

                    /// <summary>
                    /// Joins the captured output lines with newlines and passes them to RenameFile,
                    /// titled with the command's formatted name, or '(unnamed)', plus ' - Output'.
                    /// Throws when the output is not available.
                    /// </summary>
                    void OpenCommandOutputFile()
                    {
                        var txt = _Summary.Connect().TryGetLines() ?? throw new Exception("Command output not available");
                        _Model._Target.RenameFile(string.Join("\n", txt), (_Summary.Project.TryFormat() ?? "(unnamed)") + " - Output");
                    }

                    void OnCopyCommand()
                    {
                        this._Model.ReplaceCommandLine(this._Summary.Project.CommandLine);
                    }

                    void AddCommandToFavorites()
                    {
                        this._Model.SetFavoriteCommandFlag(_Summary.Project, true);
                    }

                    /// <summary>
                    /// Built on every read. The view-output and copy-command actions are always
                    /// present, add-to-favorites appears only for commands not yet flagged, and
                    /// import-errors only when the session is an ErrorSummary with messages. The
                    /// list is also handed to SetDiagnostics on each read.
                    /// </summary>
                    public IEnumerable<EditAction> Items
                    {
                        get
                        { 
                            List<EditAction> list = new List<EditAction>(2);

                            var viewOutput = new LinkOpeningControlBundle("View Output as Text File", OpenCommandOutputFile);
                            viewOutput.SetIcon(CommonActionIcons.ViewLog);
                            list.Add(viewOutput);

                            var copyCommand = new LinkOpeningControlBundle("Copy into Command Line Editor", OnCopyCommand);
                            copyCommand.SetIcon(CommonActionIcons.Edit);
                            list.Add(copyCommand);

                            if (!_Model.IsFavoriteCommand(_Summary.Project))
                            {
                                var addToFavorites = new LinkOpeningControlBundle("Add to Favorite Command List", AddCommandToFavorites);
                                addToFavorites.SetIcon(CommonActionIcons.Favorite);
                                list.Add(addToFavorites);
                            }

                            if (_Summary.Session is ErrorSummary s && s.Messages.Length > 0)
                                list.Add(new LinkOpeningControlBundle("Import Errors to Error List", PublishErrors));


                            _Model._Target.SetDiagnostics(_Summary, list);

                            return list;
                        }
                    }

                    public IQuickActionsHost QuickActions => this;

                    /// <summary>
                    /// Passes the summary's messages to VisitDocuments with HighlightTerminalRange,
                    /// which throws while a command is running.
                    /// </summary>
                    void PublishErrors()
                    {
                        if (_Summary.Session is ErrorSummary s)
                            _Model._Target.VisitDocuments(s, _Model.HighlightTerminalRange);
                    }

                    public void OnLinkClicked()
                    {
                        PublishErrors();
                    }

                    /// <summary>
                    /// Returns null when there is no captured output or no parser for the command.
                    /// The same sink goes to the parser and to the job, so the messages the parser
                    /// opens during the scan are the ones ExportMessages reads afterwards.
                    /// </summary>
                    public XBuildScanningJobBase CreateMessageExtractionJob()
                    {
                        var lines = _Summary.Connect();

                        if(!lines.HasData())
                            return null;

                        var sink = new SimpleSink();
                        var parser = _Model._Target.GetEditorSession(_Summary.Project, sink);

                        if (parser == null)
                            return null;

                        var job = new ErrorCountingJob(_Model, lines, sink, parser);
                        return job;
                    }
                }
            }
        }
    }
}
