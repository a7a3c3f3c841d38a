/*
 * Turns a build log's messages into an observable tree for display, either as bare messages,
 * grouped by file, or grouped by description, with severity and project filters attached to the
 * tree. The constructor restores the view mode and severity toggles from the preference store,
 * builds the tree from all messages, and then follows the log. An added-messages event appends
 * only the new batch through RebuildTree; any other change goes through FullRebuild, which clears
 * the shared MessageIndex, the tree and the counts before rebuilding and sorting. Changing the
 * view mode, sort key or error priority always goes through FullRebuild. Dispose detaches from the
 * log's events.
 */
using Dravidor.Core.Tools;
using GardaTec.Build;
using DravidorDevTools.Building;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.BuildLog;
using DravidorDevTools.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

public partial class BuildMessageViewModel : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IDisposable
{
    /// <summary>
    /// When this equals the enum's default value, IsDuplicated and HandleAsDisambiguation return
    /// false without looking at the message.
    /// </summary>
    BuildMessageViewKind _errorViewMode;
    /// <summary>
    /// Column used by CompareByColumn. None means ordering by Order, which _reverseSorting does not
    /// affect.
    /// </summary>
    MessageSortKey _sortColumn;
    bool _reverseSorting;
    readonly BuildLogBase _messages;
    /// <summary>
    /// Backs PrioritizeErrors directly and also stores the view mode and severity toggles. Reads go
    /// through Value and writes through MarkUnsaved.
    /// </summary>
    readonly PreferenceStore<BuildMessageViewPreferences> _preferencesSetting;
    public BuildMessageViewModel(BuildLogBase messages, PreferenceStore<BuildMessageViewPreferences> preferencesSetting)
    {
        _messages = messages;
        _preferencesSetting = preferencesSetting ?? new PreferenceStore<BuildMessageViewPreferences>(null);
        // A stored mode string that doesn't parse falls back to Smart.
        _errorViewMode = EnumParser<BuildMessageViewKind>.TryParse(_preferencesSetting.Value.ErrorViewMode) ?? BuildMessageViewKind.Smart;
        _severityFilter.ErrorFilter.IsEnabled = _preferencesSetting.Value.ShowErrors;
        _severityFilter.WarningFilter.IsEnabled = _preferencesSetting.Value.ShowWarnings;
        _severityFilter.NoteFilter.IsEnabled = _preferencesSetting.Value.ShowNotes;
        // Subscribed only after the three toggles are restored, so any FilterChanged raised while
        // restoring them doesn't reach OnFilterChanged and write them straight back.
        _severityFilter.FilterChanged += OnFilterChanged;
        MessageTree.AddFilter(_severityFilter);
        MessageTree.AddFilter(_projectFilter);
        // The initial build covers every message already in the log; later messages arrive through
        // OnBuildMessagesChanged.
        RebuildTree(messages.AllMessages);
        messages.MessagesChanged += OnBuildMessagesChanged;
        // A log without project filters leaves _projectFilter.Filter null, which lets every node
        // through.
        if (messages.ProjectFilters != null)
            messages.ProjectFilters.AddItemChangedHandler(OnProjectFilterChanged);
        UpdateProjectFilter();
    }

    /// <summary>
    /// Lookup tables shared by RebuildTree and its helpers across batches; only FullRebuild clears
    /// them.
    /// </summary>
    MessageIndex _index = new MessageIndex();
    /// <summary>
    /// User-chosen expansion per node Key. FullRebuild does not clear it, so a rebuilt node with
    /// the same key, such as the same file group, reopens as the user left it.
    /// </summary>
    System.Collections.Generic.Dictionary<string, bool> _expansionState = new System.Collections.Generic.Dictionary<string, bool>();
    readonly ObservableTree<BuildMessageNode> _messageTree = new ObservableTree<BuildMessageNode>(true);
    SeverityFilterRoot _severityFilter = new SeverityFilterRoot();
    ProjectFilterRoot _projectFilter = new ProjectFilterRoot();

    private void OnProjectFilterChanged(object sender, EventArgs e)
    {
        UpdateProjectFilter();
    }

    void UpdateProjectFilter()
    {
        // Converts the log's current project selection into the tree filter; setting Filter raises
        // FilterChanged on the root.
        _projectFilter.Filter = _messages.ProjectFilters?.ToProjectScopeFilter();
    }

    void OnBuildMessagesChanged(BuildLogBase sender, MessageChangeEventArgs message)
    {
        // Only an added-messages change can be applied incrementally by appending the new batch;
        // any other change rebuilds everything from AllMessages.
        var targetUpdated = message as MessageChangeEventArgs.MessagesAddedArgs;
        if (targetUpdated != null)
            RebuildTree(targetUpdated.GetMessages());
        else
            FullRebuild();
    }

    void FullRebuild()
    {
        // Index, tree and severity counts are cleared together, since RebuildTree indexes and
        // counts every message it sees again.
        _index.Clear2();
        MessageTree.Nodes.Clear();
        _severityFilter.ResetCounts();
        using (MessageTree.DeferUpdates(false))
        {
            RebuildTree(_messages.AllMessages);
            // Sorting happens only here, and only on the top-level list, so batches appended by
            // OnBuildMessagesChanged keep arrival order until the next full rebuild. In ByFile
            // mode, file groups go straight into the tree instead of the errors and noErrors
            // lists, so the error-first order has to come from a sort. With no column set,
            // CompareByColumn puts error groups first and otherwise compares Order, which is -1
            // for every file group.
            if (_sortColumn != MessageSortKey.None)
                MessageTree.Nodes.Sort(CompareByColumn);
            else if (_errorViewMode == BuildMessageViewKind.ByFile && PrioritizeErrors)
                MessageTree.Nodes.Sort(CompareByColumn);
        }
    }

    private void RebuildTree(IEnumerable<BuildMessage2> messages)
    {
        // Without error priority, both names alias the tree's own node list, so every add lands
        // directly in the tree in arrival order.
        IList<BuildMessageNode> errors = MessageTree.Nodes;
        IList<BuildMessageNode> noErrors = MessageTree.Nodes;

        if (PrioritizeErrors)
        {
            // With priority, each batch is collected separately and merged at the end.
            errors = new List<BuildMessageNode>();
            noErrors = new List<BuildMessageNode>();
        }

        using (MessageTree.DeferUpdates(false))
        {
            foreach (var parsedNodeInfo in messages)
            {
                var parsedMsg = parsedNodeInfo.Record;
                // Order is the node's position in leafNodes. For example, the first message after
                // a full rebuild gets 0, and numbering continues across incremental batches.
                var node = new MessageLeafNode(this, parsedNodeInfo, _index.leafNodes.Count);

                // Every leaf is indexed and counted, even one that is then nested as a duplicate
                // or include-list note, so SelectMessageFor can find it and the severity labels
                // include it.
                _index.leafNodes.Add(node);
                _severityFilter.IncrementCount(parsedMsg.MessageType);
                // An include-list note is nested by IsDuplicated before the duplicate check runs,
                // so it never enters firstByKey.
                if (IsDuplicated(parsedMsg, node))
                    continue;

                if (HandleAsDisambiguation(parsedMsg, node))
                    continue;

                // ByFile and ByMessage place the node themselves; any other mode adds the bare
                // leaf by severity.
                if (_errorViewMode == BuildMessageViewKind.ByFile)
                    AddByFile(parsedMsg, node);
                else if (_errorViewMode == BuildMessageViewKind.ByMessage)
                    AddByMessage(parsedMsg, node, errors, noErrors);
                else if (node.IsError)
                    errors.Add(node);
                else
                    noErrors.Add(node);
            }

            if (PrioritizeErrors)
            {
                // Errors from this batch go before the first existing non-error so all errors stay
                // ahead. For example, tree [E1, W1] plus batch errors [E2] and notes [N1] gives
                // [E1, E2, W1, N1]; a tree with no non-error simply gets the errors and then the
                // non-errors appended.
                var firstNonError = MessageTree.Nodes.IndexOf(n => !n.IsError);
                if (firstNonError != null)
                {
                    MessageTree.Nodes.Insert(firstNonError.Value, errors);
                    // The batch's non-errors are appended after the errors were inserted above.
                    MessageTree.Nodes.AddRange(noErrors);
                }
                else
                    MessageTree.Nodes.AddRange(errors.Concat(noErrors));
            }
        }
    }

    void AddByFile(BuildMessageRecord msg, MessageLeafNode node)
    {
        FileGroupNode holder;

        // One FileGroupNode exists per distinct DocumentPath, and a new group is added to the tree
        // at once regardless of error priority.
        if (!_index.fileGroupsByPath.TryGetValue(msg.Location.File, out holder))
        {
            _index.fileGroupsByPath[msg.Location.File] = holder = new FileGroupNode(this, msg.Location.File);
            MessageTree.Nodes.Add(holder);
        }

        holder.AddMessage(node, PrioritizeErrors);
    }

    void AddByMessage(BuildMessageRecord msg, MessageLeafNode node, IList<BuildMessageNode> errors, IList<BuildMessageNode> noErrors)
    {
        // Messages are grouped by exact description text; the first one stays a bare leaf until a
        // second with the same text arrives.
        var keyName = msg.Description;

        BuildMessageNode holder;
        if (!_index.groupsByDescription.TryGetValue(keyName, out holder))
        {
            // The table holds the leaf itself until it is promoted to a group.
            _index.groupsByDescription[keyName] = node;

            if (node.IsError)
                errors.Add(node);
            else
                noErrors.Add(node);
        }
        else
        {
            var existingMessage = holder as MessageLeafNode;
            MessageGroupNode existingHolder;
            if (existingMessage != null)
            {
                // The group copies the first leaf's Order, description and type and adopts that
                // leaf as its first child, so it takes the leaf's place in ordering.
                existingHolder = new MessageGroupNode(this, existingMessage);
                _index.groupsByDescription[keyName] = existingHolder;
                // When PrioritizeErrors is off, both lists are the tree itself, so this lookup
                // already searches the tree.
                var collection = existingMessage.IsError ? errors : noErrors;
                var index = collection.IndexOf(existingMessage);
                // The leaf may have come from an earlier batch and already be in the tree instead
                // of these lists, in which case its slot in the tree is replaced.
                if (index != -1)
                    collection[index] = existingHolder; //Replace existing message with a holder
                else
                {
                    IList<BuildMessageNode> treeNodes = MessageTree.Nodes;
                    var treeIndex = treeNodes.IndexOf(existingMessage);
                    if (treeIndex != -1)
                        treeNodes[treeIndex] = existingHolder;
                }
                // After promotion the group holds both the first leaf and this one, so it reports
                // 2 instances.
                existingHolder.AddMessage(node);
            }
            else if ((existingHolder = holder as MessageGroupNode) != null)
            {
                // Third and later matches join the existing group.
                existingHolder.AddMessage(node);
            }
        }
    }

    //Returns true if the message repeats one with the same location, text and type
    bool HandleAsDisambiguation(BuildMessageRecord parsedMsg, MessageLeafNode node)
    {
        // In the default view mode no duplicate detection is done.
        if (_errorViewMode == default(BuildMessageViewKind))
            return false;

        // Only messages whose location HasIndex take part; others are never merged.
        if (parsedMsg.Location.HasIndex())
        {
            // MessageKey is a record struct, so two messages with equal location, description and
            // type produce equal keys.
            var bypass = new MessageKey(parsedMsg.Location, parsedMsg.Description, parsedMsg.MessageType);
            MessageLeafNode prev;
            if (_index.firstByKey.TryGetValue(bypass, out prev))
            {
                // The later message becomes a child of the first one's duplicates node and is not
                // placed in the tree itself.
                prev.AddDuplicate(this, node);
                return true;
            }

            // The first sighting becomes the anchor for later repeats.
            _index.firstByKey[bypass] = node;
        }

        return false;
    }

    //Returns true if message is a slave of another message that comes first.
    bool IsDuplicated(BuildMessageRecord parsedMsg, MessageLeafNode node)
    {
        if (_errorViewMode == default(BuildMessageViewKind))
            return false;

        // A note flagged IncludeList is nested under the most recent non-note leaf. A note without
        // the flag, or with no earlier parent, is placed as usual and leaves lastParent alone.
        if (parsedMsg.MessageType == ParsedBuildMessageType.Note)
        {
            if ((parsedMsg.Flags & ParsedBuildMessageFlag.IncludeList) != 0 && _index.lastParent != null)
            {
                _index.lastParent.GetChildren().Add(node);
                return true;
            }
        }
        else
        {
            // Every non-note becomes the parent for following include-list notes, across batches
            // until Clear2. Because _index is a mutable struct field, this writes the field
            // itself.
            _index.lastParent = node;
        }
        return false;
    }

    /// <summary>
    /// Read straight from preferences each time. Setting it saves at once and rebuilds, so the tree
    /// already matches before listeners hear of the change.
    /// </summary>
    public bool PrioritizeErrors
    {
        get { return _preferencesSetting.Value.PrioritizeErrors; }
        set
        {
            _preferencesSetting.MarkUnsaved().PrioritizeErrors = value;
            _preferencesSetting.TrySaveIfDirty();
            FullRebuild();
            OnPropertyChanged(nameof(PrioritizeErrors));
        }
    }

    /// <summary>
    /// Setting it clears the sort column so the new grouping starts in Order, marks the preference
    /// unsaved, and rebuilds.
    /// </summary>
    public BuildMessageViewKind ViewMode
    {
        get { return _errorViewMode; }
        set
        {
            _errorViewMode = value;
            _sortColumn = MessageSortKey.None;
            _preferencesSetting.MarkUnsaved().ErrorViewMode = value.ToString();
            OnPropertyChanged("ViewMode");
            FullRebuild();
        }
    }

    public ObservableTree<BuildMessageNode> MessageTree => _messageTree;

    /// <summary>
    /// With PrioritizeErrors, any error sorts before any non-error, and this step ignores
    /// _reverseSorting, so errors stay on top in both directions.
    /// </summary>
    int CompareByColumn(BuildMessageNode x, BuildMessageNode y)
    {
        if (PrioritizeErrors && x.IsError != y.IsError)
        {
            if (x.IsError)
                return -1;
            return 1;
        }

        int ret;
        switch (_sortColumn)
        {
            case MessageSortKey.Entity:
                // Text columns compare case-insensitively using the invariant culture.
                ret = StringComparer.InvariantCultureIgnoreCase.Compare(x.EntityName, y.EntityName);
                break;
            case MessageSortKey.Project:
                ret = StringComparer.InvariantCultureIgnoreCase.Compare(x.ProjectName, y.ProjectName);
                break;
            case MessageSortKey.Location:
                ret = StringComparer.InvariantCultureIgnoreCase.Compare(x.Location.File.FullPath, y.Location.File.FullPath);
                if (ret == 0)
                    ret = x.Location.Position.Line - y.Location.Position.Line;
                break;
            case MessageSortKey.Description:
                ret = StringComparer.InvariantCultureIgnoreCase.Compare(x.Description, y.Description);
                break;
            // With no column, nodes fall back to first-appearance Order, which is never reversed.
            default:
                return x.Order - y.Order;
        }
        if (_reverseSorting)
            ret = -ret;
        return ret;
    }

    public void SetSortKey(MessageSortKey column)
    {
        // None clears sorting, choosing the current column again flips the direction, and a new
        // column starts ascending. For example, Project, Project, Location gives ascending, then
        // descending, then ascending by location.
        if (column == MessageSortKey.None)
        {
            _reverseSorting = false;
            _sortColumn = MessageSortKey.None;
        }
        else if (column == _sortColumn)
            _reverseSorting = !_reverseSorting;
        else
        {
            _reverseSorting = false;
            _sortColumn = column;
        }
        FullRebuild();
    }

    public void SelectMessageFor(BuildMessage3 message)
    {
        // Linear search over all leaves, including nested duplicates and notes, matching on their
        // attachable message; Select receives null when nothing matches.
        MessageTree.Select(_index.leafNodes.FirstOrDefault(n => n.AttachableMessage == message));
    }

    internal void SetAllExpanded(bool expanded)
    {
        using (MessageTree.DeferUpdates(false))
        {
            // The flattened nodes are copied to an array before the loop, so the loop walks a
            // fixed snapshot. Passing SetProperty keeps these bulk changes out of _expansionState,
            // which only GUIThunk changes update.
            foreach (var node in MessageTree.Nodes.Flatten().ToArray())
                node.SetIsExpandedFromGUIThread(expanded, ExpandSource.SetProperty);
        }
    }

    public void Dispose()
    {
        // Detaches both handlers so the log no longer calls into this view model.
        _messages.MessagesChanged -= OnBuildMessagesChanged;
        if (_messages.ProjectFilters != null)
            _messages.ProjectFilters.RemoveItemChangedHandler(OnProjectFilterChanged);
    }

    public MessageFilter ErrorsFilter => _severityFilter.ErrorFilter;

    public MessageFilter WarningsFilter => _severityFilter.WarningFilter;

    public MessageFilter MessagesFilter => _severityFilter.NoteFilter;

    /// <summary>
    /// Copies the three toggles into the preferences and marks them unsaved.
    /// </summary>
    private void OnFilterChanged(object sender, EventArgs e)
    {
        var preferences = _preferencesSetting.MarkUnsaved();
        preferences.ShowErrors = _severityFilter.ErrorFilter.IsEnabled;
        preferences.ShowWarnings = _severityFilter.WarningFilter.IsEnabled;
        preferences.ShowNotes = _severityFilter.NoteFilter.IsEnabled;
    }

    /// <summary>
    /// Value equality over location, description and type makes this the duplicate key in
    /// firstByKey.
    /// </summary>
    private record struct MessageKey(SourceLocation Location2, string Message, ParsedBuildMessageType MessageType)
    {
        public override string ToString() => string.Format("{0}|{1}|{2}", Location2, Message, MessageType);
    }

    /// <summary>
    /// A mutable struct held in the _index field and updated in place. Changing lastParent on a
    /// local copy would change only that copy, while the collections are shared because they are
    /// references.
    /// </summary>
    private struct MessageIndex
    {
        /// <summary>
        /// Every leaf created since the last Clear2, in creation order; a leaf's Order equals its
        /// position here.
        /// </summary>
        public readonly List<MessageLeafNode> leafNodes;
        /// <summary>
        /// First leaf seen for each MessageKey.
        /// </summary>
        public readonly Dictionary<MessageKey, MessageLeafNode> firstByKey;
        /// <summary>
        /// File group for each path, used in ByFile mode.
        /// </summary>
        public readonly Dictionary<DocumentPath, FileGroupNode> fileGroupsByPath;
        /// <summary>
        /// Holds either a lone leaf or, once a second message with the same text arrives, its
        /// MessageGroupNode.
        /// </summary>
        public readonly Dictionary<string, BuildMessageNode> groupsByDescription;
        /// <summary>
        /// Last non-note leaf, which becomes the parent for include-list notes.
        /// </summary>
        public MessageLeafNode lastParent;

        public MessageIndex()
        {
            leafNodes = new List<MessageLeafNode>();
            firstByKey = new Dictionary<MessageKey, MessageLeafNode>();
            fileGroupsByPath = new Dictionary<DocumentPath, FileGroupNode>();
            groupsByDescription = new Dictionary<string, BuildMessageNode>();
            lastParent = null;
        }

        public void Clear2()
        {
            leafNodes.Clear();
            firstByKey.Clear();
            fileGroupsByPath.Clear();
            groupsByDescription.Clear();
            lastParent = null;
        }
    }

    /// <summary>
    /// Base for all tree rows. It holds Order, a Key that indexes saved expansion state, and shared
    /// text filtering, while derived nodes override the display properties they fill.
    /// </summary>
    public abstract class BuildMessageNode : TreeNodeBase<BuildMessageNode>, IPresentableBuildMessage, INotifyPropertyChanged, ITextFilterable, ICheckableNode, ICopyableNode
    {
        readonly BuildMessageViewModel _owner;

        /// <summary>
        /// Leaves use their position in leafNodes, message groups copy the value from their first
        /// leaf, and file and duplicate nodes use -1.
        /// </summary>
        public int Order { get; }
        public virtual BuildMessageNodeType Type { get; }
        public virtual string ProjectName { get; }
        public virtual string Description { get; }
        public virtual string EntityName { get; }
        public virtual GeneralizedSymbolType EntityType { get; }
        public virtual string FileName { get; }
        public virtual string LineNumberText { get; }
        public virtual string TranslationUnitInfo { get; }
        public virtual SourceLocation[] InclusionStack { get; }
        public virtual StackFrame[] DisambiguationStack { get; }
        public virtual string TargetName { get; }
        public virtual SourceLocation Location { get; }
        public virtual BuildMessage3 AttachableMessage { get; }
        public virtual string QuickCheckOnlyHint { get; }
        public string Key { get; }

        /// <summary>
        /// A group's IsError follows the Type it accumulates in AddMessage rather than its first
        /// member's type.
        /// </summary>
        public bool IsError => Type == BuildMessageNodeType.Error;

        public BuildMessageNode(BuildMessageViewModel owner, int order, string key, bool isExpandedByDefault = false) : base(null)
        {
            _owner = owner;
            Order = order;
            Key = key;

            bool initialExpansion;
            // A node without a key, or one never toggled by the user, starts at its default
            // expansion; otherwise it reuses the last state stored for that key.
            if (Key == null || !owner._expansionState.TryGetValue(Key, out initialExpansion))
                initialExpansion = isExpandedByDefault;

            SetIsExpandedFromGUIThread(initialExpansion, ExpandSource.SetProperty);
        }

        /// <summary>
        /// Error and Warning map one to one; every other parsed type becomes Note.
        /// </summary>
        public static BuildMessageNodeType ToNodeType(ParsedBuildMessageType type)
        {
            switch (type)
            {
                case ParsedBuildMessageType.Error:
                    return BuildMessageNodeType.Error;
                case ParsedBuildMessageType.Warning:
                    return BuildMessageNodeType.Warning;
                default:
                    return BuildMessageNodeType.Note;
            }
        }

        public FilterResult ApplyTextFilter(string v)
        {
            // Null or empty filter text matches everything.
            if (string.IsNullOrEmpty(v))
                return FilterResult.FromKind(FilterMatchKind.Match);

            // Case-insensitive substring test over description, entity and file name. A null field
            // is skipped, since null?.IndexOf compares as false.
            foreach (var l in new[] { Description, EntityName, FileName })
                if (l?.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0)
                    return FilterResult.FromKind(FilterMatchKind.Match);
            return FilterResult.FromKind(FilterMatchKind.NoMatch);
        }

        public override void SetIsExpandedFromGUIThread(bool expanded, ExpandSource changeSource)
        {
            // Only expansions coming from the GUI are remembered; programmatic ones, including the
            // constructor's own call, leave _expansionState untouched.
            if (changeSource == ExpandSource.GUIThunk)
            {
                var key = Key;
                if (key != null)
                    _owner._expansionState[key] = expanded;
            }

            base.SetIsExpandedFromGUIThread(expanded, changeSource);
        }
    }

    public partial class MessageLeafNode : BuildMessageNode
    {
        DuplicatesNode _duplicates;

        /// <summary>
        /// The key is the record's text, so equal records across rebuilds share their saved
        /// expansion.
        /// </summary>
        public MessageLeafNode(BuildMessageViewModel owner, BuildMessage2 source, int order) : base(owner, order, source.Record.ToString())
        {
            Source = source;
            TranslationUnitInfo = source.TranslationUnitHint;
        }

        public BuildMessage2 Source { get; }
        public BuildMessageRecord Record => Source.Record;
        public IProjectScope ProjectScope => Source.ProjectScope;
        public override SourceLocation Location => Record.Location;
        public override BuildMessageNodeType Type => ToNodeType(Record.MessageType);
        public override string ProjectName => ProjectScope?.GetDisplayNameForScope();
        public override string Description => Record.Description;
        /// <summary>
        /// EntityName shows the first frame of the raw disambiguation stack; DisambiguationStack
        /// below lists the remaining frames.
        /// </summary>
        public override string EntityName => Record.RawDisambiguationStack?.FirstOrDefault().EntityName;
        public override GeneralizedSymbolType EntityType { get; }

        public override string QuickCheckOnlyHint
        {
            get
            {
                // Null when the message lacks the QuickCheckOnly flag.
                if ((Record.Flags & ParsedBuildMessageFlag.QuickCheckOnly) == 0)
                    return null;
                return "This error comes from the quick background check and may not affect build";
            }
        }

        public override string FileName => Record.Location.File.FileName;
        public override string LineNumberText
        {
            get
            {
                var file = Record.Location.File;
                // Empty text when there is no valid file or the line is negative.
                if (!file.IsValid || Record.Location.Position.Line < 0)
                    return "";
                return (Record.Location.Position.Line + 1).ToString(); //Lines are indexed from 0 internally
            }
        }

        public override string ToString() => Record.ToString();
        public override SourceLocation[] InclusionStack => Record.InclusionStack.NullIfEmpty();
        public override StackFrame[] DisambiguationStack => Record.RawDisambiguationStack?.Skip(1).ToArray().NullIfEmpty();
        public override string TargetName => Source.TargetName;
        public override string TranslationUnitInfo { get; }
        public override BuildMessage3 AttachableMessage => Source.AttachableMessage;

        /// <summary>
        /// Label and value pairs for the node; a missing project becomes an empty string.
        /// </summary>
        public DisplayField[] ToDisplayFields()
        {
            return new[]
            {
                new DisplayField("Severity", Type.ToString()),
                new DisplayField("Description", Description),
                new DisplayField("Project", ProjectName ?? ""),
                new DisplayField("File", Record.Location.File.FullPath),
                new DisplayField("Line", LineNumberText),
            };
        }

        public void AddDuplicate(BuildMessageViewModel owner, MessageLeafNode node)
        {
            // The duplicates child is created once, on the first repeat, under the key Key +
            // ":duplicates", and every later repeat goes into it.
            if (_duplicates == null)
            {
                _duplicates = new DuplicatesNode(owner, Key + ":duplicates");
                GetChildren().Add(_duplicates);
            }
            _duplicates.AddMember(node);
        }
    }

    public class DuplicatesNode : BuildMessageNode
    {
        /// <summary>
        /// The text counts children, so it grows as AddMember appends, and AddMember raises the
        /// Description change for that.
        /// </summary>
        public override string Description => "[" + Pluralizer.Pluralize(GetChildren().Count, "duplicate", Pluralizer.CountFormat.Default) + "]";

        /// <summary>
        /// Order -1 and collapsed by default.
        /// </summary>
        public DuplicatesNode(BuildMessageViewModel owner, string key) : base(owner, -1, key, false)
        {
        }

        internal void AddMember(MessageLeafNode node)
        {
            GetChildren().Add(node);
            OnPropertyChanged("Description");
        }
    }

    public class FileGroupNode : BuildMessageNode
    {
        string _title;
        string _fileName;
        BuildMessageNodeType _msgType;
        NameTracker _conversion;
        string _description;

        public override string Description => _description;
        public override BuildMessageNodeType Type => _msgType;
        public override string FileName => _fileName;
        public DocumentPath DocumentPath => _file;

        /// <summary>
        /// The key is the path text, and the description falls back to (no file) when the path has
        /// no file name.
        /// </summary>
        public FileGroupNode(BuildMessageViewModel view, DocumentPath file) : base(view, -1, file.ToString())
        {
            _file = file;
            _title = file.FileName;
            _description = string.IsNullOrEmpty(file.FileName) ? "(no file)" : file.FileName;
        }

        readonly DocumentPath _file;

        /// <summary>
        /// Each added message raises the group's Type to the highest numeric node type seen so far
        /// and refreshes FileName from the tracker's summary of message types. It then raises
        /// change notifications so bound rows update.
        /// </summary>
        internal void AddMessage(MessageLeafNode node, bool prioritizeErrors)
        {
            GetChildren().Add(node);
            _conversion.AddReferenceToPathType(node.Record.MessageType);
            _msgType = (BuildMessageNodeType)Math.Max((int)_msgType, (int)node.Type);
            _fileName = _conversion.DescribeSmallestSet(false);
            if (string.IsNullOrEmpty(_fileName))
                _title = _description;
            else
                _title = _description + " [" + _fileName + "]";
            OnPropertyChanged("Description");
            OnPropertyChanged("FileName");
            OnPropertyChanged("Type");
        }
    }

    /// <summary>
    /// Groups build messages that have the same description
    /// </summary>
    public class MessageGroupNode : BuildMessageNode
    {
        /// <summary>
        /// The count includes the first leaf. For example, three messages with one text give " [3
        /// instances]".
        /// </summary>
        public override string Description => _description + string.Format(" [{0} instances]", GetChildren().Count);
        public override BuildMessageNodeType Type => _msgType;

        public override string ProjectName => GetCommonPropertyValue(_projects, "project");

        public override string FileName => GetCommonPropertyValue(_files, "file");

        public override string EntityName => GetCommonPropertyValue(_diagnosticEntities, "entity");

        /// <summary>
        /// Zero values give empty text, one value gives that value, and more give a parenthesized
        /// count. For example, two distinct projects give "(" + Pluralize(2, "project") + ")".
        /// </summary>
        string GetCommonPropertyValue(HashSet<string> set, string displayName)
        {
            if (set.Count == 0)
                return "";
            if (set.Count == 1)
                return set.First();
            return "(" + Pluralizer.Pluralize(set.Count, displayName, Pluralizer.CountFormat.Default) + ")";
        }

        HashSet<string> _projects = new HashSet<string>();
        HashSet<string> _files = new HashSet<string>();
        HashSet<string> _diagnosticEntities = new HashSet<string>();

        /// <summary>
        /// The key is "msg:" plus the description, and the group is expanded by default; Order
        /// comes from the sample, so the group sorts where the first message did.
        /// </summary>
        public MessageGroupNode(BuildMessageViewModel owner, MessageLeafNode sample) : base(owner, sample.Order, "msg:" + sample.Description, true)
        {
            _description = sample.Description;
            _msgType = sample.Type;
            AddMessage(sample);
        }

        string _description;
        BuildMessageNodeType _msgType;
        internal void AddMessage(MessageLeafNode node)
        {
            GetChildren().Add(node);
            // Type only rises, ending as the highest numeric node type of any member.
            _msgType = (BuildMessageNodeType)Math.Max((int)_msgType, (int)node.Type);
            var project = node.ProjectName;
            // Null values are not collected, so a member without a project doesn't count toward
            // the distinct total.
            if (project != null)
                _projects.Add(project);
            var file = node.FileName;
            if (file != null)
                _files.Add(file);
            var entity = node.EntityName;
            if (entity != null)
                _diagnosticEntities.Add(entity);

            OnPropertyChanged("ProjectName");
            OnPropertyChanged("FileName");
            OnPropertyChanged("EntityName");
            OnPropertyChanged("Type");
            OnPropertyChanged("Description");
        }
    }

    public class MessageFilter : NotifyPropertyChangedImpl
    {
        public readonly ParsedBuildMessageType messageType;
        private string _pluralForm;
        int _messageCount;

        /// <summary>
        /// Setting it raises the IsEnabled change even when the value is unchanged;
        /// SeverityFilterRoot's OnFilterPropertyChanged reacts to that name.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Changing the count also announces Label, which is derived from it.
        /// </summary>
        public int ItemCount
        {
            get { return _messageCount; }
            set
            {
                _messageCount = value;
                OnPropertyChanged(nameof(ItemCount));
                OnPropertyChanged(nameof(Label));
            }
        }
        public string Label => Pluralizer.Pluralize(ItemCount, _pluralForm, Pluralizer.CountFormat.Default);

        /// <summary>
        /// Filters start enabled.
        /// </summary>
        bool _isEnabled = true;

        public MessageFilter(ParsedBuildMessageType type, string pluralForm)
        {
            messageType = type;
            _pluralForm = pluralForm;
        }
    }

    #region Message/project/file filter
    public class ProjectFilterRoot : FilterableRoot<BuildMessageNode>
    {
        ProjectFilterModel.ProjectFilter _filter;

        public ProjectFilterModel.ProjectFilter Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                FilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// True when no project filter is set or the filter is trivial.
        /// </summary>
        public bool ShowAllNodes => _filter?.IsTrivialNamespaceFilter() ?? true;

        public event EventHandler FilterChanged;

        /// <summary>
        /// Only leaves are tested against their project scope. Group nodes always match here, and
        /// with no filter everything matches.
        /// </summary>
        public FilterResult ApplyFilterToNode(BuildMessageNode node)
        {
            if (_filter == null)
                return FilterResult.FromKind(FilterMatchKind.Match);

            var tnbm = node as MessageLeafNode;
            if (tnbm != null)
            {
                if (_filter.SatisfiesFilter(tnbm.ProjectScope))
                    return FilterResult.FromKind(FilterMatchKind.Match);
                return FilterResult.FromKind(FilterMatchKind.Hidden);
            }

            return FilterResult.FromKind(FilterMatchKind.Match);
        }
    }
    #endregion

    public partial class SeverityFilterRoot : FilterableRoot<BuildMessageNode>
    {
        public readonly MessageFilter ErrorFilter;
        public readonly MessageFilter WarningFilter;
        public readonly MessageFilter NoteFilter;

        /// <summary>
        /// Any IsEnabled change is forwarded as FilterChanged. If all three are now off, errors are
        /// switched back on so at least one severity stays visible.
        /// </summary>
        private void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEnabled")
                FilterChanged?.Invoke(this, EventArgs.Empty);

            if (!ErrorFilter.IsEnabled && !WarningFilter.IsEnabled && !NoteFilter.IsEnabled)
                ErrorFilter.IsEnabled = true;
        }

        /// <summary>
        /// True only when all three severities are shown.
        /// </summary>
        public bool ShowAllNodes => ErrorFilter.IsEnabled && WarningFilter.IsEnabled && NoteFilter.IsEnabled;

        public event EventHandler FilterChanged;

        MessageFilter GetFilter(ParsedBuildMessageType type)
        {
            switch (type)
            {
                case ParsedBuildMessageType.Error:
                    return ErrorFilter;
                case ParsedBuildMessageType.Warning:
                    return WarningFilter;
                case ParsedBuildMessageType.Note:
                    return NoteFilter;
                default:
                    // Types other than error, warning and note have no filter.
                    return null;
            }
        }

        public FilterResult ApplyFilterToNode(BuildMessageNode node)
        {
            // Leaves of an unfiltered type always match; group nodes match here regardless of
            // their members.
            var leaf = node as MessageLeafNode;
            if (leaf != null)
                return FilterResult.FromKind(GetFilter(leaf.Record.MessageType)?.IsEnabled ?? true ? FilterMatchKind.Match : FilterMatchKind.Hidden);

            return FilterResult.FromKind(FilterMatchKind.Match);
        }

        /// <summary>
        /// Unfiltered types are not counted.
        /// </summary>
        internal void IncrementCount(ParsedBuildMessageType type)
        {
            var filter = GetFilter(type);
            if (filter != null)
                filter.ItemCount++;
        }

        /// <summary>
        /// Zeroes all three counts; FullRebuild calls this before recounting.
        /// </summary>
        internal void ResetCounts()
        {
            ErrorFilter.ItemCount = 0;
            WarningFilter.ItemCount = 0;
            NoteFilter.ItemCount = 0;
        }
    }
}
