using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.BuildLog;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class MessageTracker : BuildLogBase, IDisposable
{
    IMessageSource _primaryBuildErrorInfoSource;
    BuildLog2 _buildLogDataSource;
    bool _isInProgress;
    ExistingMessage[] _cachedProblemSummariesFromPrimarySource;
    UiDispatcher _uiContext;
    FilterMode _filter = FilterMode.Enabled;
    Dictionary<MessageKey, ExistingMessage[]> _cachedProblemSummariesFromPrimarySourceDictionary = new Dictionary<MessageKey, ExistingMessage[]>();
    List<MessageBase> _allIndexedSummaries = new List<MessageBase>();

    public MessageTracker() { }

    public MessageTracker(UiDispatcher uiContext)
    {
        _uiContext = uiContext;
    }

    public FilterMode Filter
    {
        get => _filter;
        set
        {
            if (value == _filter)
                return;
            _filter = value;
            Reload();
        }
    }

    public IMessageSource Source
    {
        get => _primaryBuildErrorInfoSource;
        set
        {
            if (value == _primaryBuildErrorInfoSource)
                return;
            if (_primaryBuildErrorInfoSource != null)
                _primaryBuildErrorInfoSource.SourceChanged -= HandlePrimaryErrorMessageSourceChange;

            _primaryBuildErrorInfoSource = value;
            if (_primaryBuildErrorInfoSource != null)
                _primaryBuildErrorInfoSource.SourceChanged += HandlePrimaryErrorMessageSourceChange;

            // Rebuilds the cached existing messages even when the source is cleared, so the old
            // source's messages do not linger.
            HandlePrimaryErrorMessageSourceChange(null, null);
        }
    }

    public BuildLog2 Log
    {
        get => _buildLogDataSource;
        set
        {
            if (value == _buildLogDataSource)
                return;
            if (_buildLogDataSource != null)
            {
                _buildLogDataSource.MessagesChanged -= OnMessagesChanged;
                _buildLogDataSource.ObservableStatus.IsInprogressChanged -= OnInprogressChanged;
            }

            _buildLogDataSource = value;
            if (_buildLogDataSource != null)
            {
                _buildLogDataSource.MessagesChanged += OnMessagesChanged;
                _buildLogDataSource.ObservableStatus.IsInprogressChanged += OnInprogressChanged;
            }

            Reload();
            // Set after Reload so a build already running suppresses pushing messages to the
            // document from the next reload on.
            IsInProgress = _buildLogDataSource?.ObservableStatus?.IsInProgress ?? false;
        }
    }

    void OnInprogressChanged(object sender, EventArgs e)
    {
        _uiContext.Schedule(HandleInProgressChange);
    }

    bool IsInProgress
    {
        get => _isInProgress;
        set
        {
            if (value == _isInProgress)
                return;
            _isInProgress = value;
            Reload();
        }
    }

    void OnMessagesChanged(BuildLogBase sender, MessageChangeEventArgs e)
    {
        // While a build runs, added messages are appended and only the new tail is raised; any
        // other change, or an add after the build, rebuilds the whole list.
        if (e is MessageChangeEventArgs.MessagesAddedArgs blce && _isInProgress)
        {
            if (_filter != FilterMode.Disabled)
            {
                var newIndex = ConvertToLogRecords(blce.GetMessages(), null);
                // newIndex is the count before appending, so with 5 old and 3 new messages the
                // slice from 5 holds just the 3 new ones.
                MessagesChanged?.Invoke(this, new MessageChangeEventArgs.MessagesAddedArgs(newIndex, _allIndexedSummaries.Skip(newIndex)));
            }
        }
        else
        {
            Reload();
        }
    }

    public void Dispose()
    {
        Source = null;
        Log = null;
    }

    public event TypedEventHandler<BuildLogBase, MessageChangeEventArgs> MessagesChanged;

    public BuildMessage2[] AllMessages => _allIndexedSummaries.ToArray();

    public ProjectFilterModel ProjectFilters => ((BuildLogBase)_buildLogDataSource)?.ProjectFilters;

    static ParsedBuildMessageType ConvertToType(BuildMessageKind type)
    {
        switch (type)
        {
        // Comments and Info both map to Message, so a round trip through Bounds turns Comments
        // into Info.
        case BuildMessageKind.Comments:
        case BuildMessageKind.Info:
            return ParsedBuildMessageType.Message;
        case BuildMessageKind.Warning:
            return ParsedBuildMessageType.Warning;
        case BuildMessageKind.Error:
            return ParsedBuildMessageType.Error;
        default:
            throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }

    void HandlePrimaryErrorMessageSourceChange(object sender, EventArgs e)
    {
        // The existing-message cache and the message list are only touched on the UI thread;
        // progress changes are dispatched there too.
        _uiContext.VerifyAccess();

        var src = _primaryBuildErrorInfoSource?.Messages ?? Array.Empty<SourceMessage>();
        _cachedProblemSummariesFromPrimarySource = src.ArraySelect(ps => new ExistingMessage(ps));
        // Existing messages are grouped because several can share one file, line and kind.
        _cachedProblemSummariesFromPrimarySourceDictionary = _cachedProblemSummariesFromPrimarySource.GroupBy(m => new MessageKey(m.Record)).ToDictionary(g => g.Key, g => g.ToArray());
        Reload();
    }

    void Reload()
    {
        // State is saved before the list is cleared, because the new ProjectMessage objects are
        // built fresh and would otherwise lose edited ranges and match flags.
        var savedState = new Dictionary<MessageKey, MessageState>();
        foreach (var m in _allIndexedSummaries.OfType<ProjectMessage>())
            m.SaveState(savedState);

        _allIndexedSummaries.Clear();
        // Match flags are cleared here and set again while log messages are converted; existing
        // messages left unmatched are then appended as well.
        foreach (var m in _cachedProblemSummariesFromPrimarySource ?? Array.Empty<ExistingMessage>())
            m.isMatched = false;

        // Disabled drops log messages entirely and Hidden drops the unmatched existing ones;
        // Enabled keeps both, log messages first.
        if (_filter != FilterMode.Disabled)
            ConvertToLogRecords(((BuildLogBase)_buildLogDataSource)?.AllMessages, savedState);

        if (_filter != FilterMode.Hidden)
            _allIndexedSummaries.AddRange(_cachedProblemSummariesFromPrimarySource.EnsureNotNull().Where(m => !m.isMatched));

        // Messages are only pushed to the document once the build has finished; during a build
        // they are streamed through MessagesChanged instead.
        if (!IsInProgress)
        {
            var source = Source;
            if (source != null)
            {
                var path = source.DocumentPath;
                // Only messages whose path equals the source's document path are given to it.
                source.SetMessages(_allIndexedSummaries.ArrayWhere(m => m.Record.Location.File == path));
            }
        }

        MessagesChanged?.Invoke(this, new MessageChangeEventArgs.ResetArgs());
    }

    int ConvertToLogRecords(BuildMessage2[] data, Dictionary<MessageKey, MessageState> oldDictionary = null)
    {
        // The count before appending is returned so callers can tell which entries were added by
        // this call.
        var start = _allIndexedSummaries.Count;

        foreach (var m in data ?? Array.Empty<BuildMessage2>())
        {
            var isActive = false;
            var key = new MessageKey(m.Record);
            // Every existing message sharing this file, line and kind is marked matched, so
            // duplicates on one line are all hidden by a single log message.
            if (_cachedProblemSummariesFromPrimarySourceDictionary.TryGetValue(key, out var existing))
            {
                isActive = true;
                foreach (var r in existing)
                    r.isMatched = true;
            }

            var features = oldDictionary == null ? default(MessageState) : oldDictionary.GetOrDefault(key);
            // A range kept from before a reload is only trusted while the message still matches an
            // existing message; otherwise the message falls back to an empty range at its logged
            // start.
            if (features.WasEditedInside && !isActive)
            {
                features.Range = null;
            }
            else
            {
                if (features.EverMatchedToQuickCheck && !isActive)
                {
                    features.Range = null;
                }
            }

            // A log message counts as matched if it matches an existing message now or matched one
            // before a reload, so a match survives the existing message going away.
            _allIndexedSummaries.Add(new ProjectMessage(m, isActive || features.EverMatchedToQuickCheck, features.Range, features.WasEditedInside));
        }

        return start;
    }

    public void Reset()
    {
        Source = null;
        Log = null;
    }

    void HandleInProgressChange()
    {
        IsInProgress = _buildLogDataSource?.ObservableStatus?.IsInProgress ?? false;
    }

    public record struct MessageState(SourceRange? Range, bool WasEditedInside, bool EverMatchedToQuickCheck);

    abstract class MessageBase : BuildMessage2, IEditorMessage
    {
        protected bool wasEditedInside;
        IMessageBinding _binding;
        SourceRange _range = SourceRange.Invalid;

        public abstract string TargetName { get; }
        public abstract string TranslationUnitHint { get; }
        public abstract IProjectScope ProjectScope { get; }
        public abstract BuildMessage3 AttachableMessage { get; }

        public MessageBase(BuildMessageRecord record, SourceRange? range = default, bool wasEditedInside = false)
        {
            Record = record;
            _range = range ?? SourceRange.MakeEmpty(record.Location.Position);
            this.wasEditedInside = wasEditedInside;
        }

        public BuildMessageRecord Record { get; protected set; }

        public virtual int? Index => null;

        public IMessageBinding Owner
        {
            set
            {
                // When the binding is removed, its current range and edit flag are copied in so
                // they survive without it.
                if (value == null && _binding != null)
                {
                    _range = _binding.Range;
                    wasEditedInside |= _binding.HasEdits;
                }
                _binding = value;
            }
        }

        public string Text => Record.Text;

        /// <summary>
        /// A live binding's range wins over the stored one.
        /// </summary>
        public SourceRange Range => _binding?.Range ?? _range;

        public bool WasEdited => (_binding?.HasEdits ?? false) || wasEditedInside;

        public BuildMessageKind Bounds
        {
            get
            {
                switch (Record.Type)
                {
                case ParsedBuildMessageType.Message:
                    return BuildMessageKind.Info;
                case ParsedBuildMessageType.Warning:
                    return BuildMessageKind.Warning;
                case ParsedBuildMessageType.Error:
                    return BuildMessageKind.Error;
                default:
                    // Unknown kinds are shown as errors.
                    return BuildMessageKind.Error;
                }
            }
        }
    }

    class ProjectMessage : MessageBase
    {
        readonly BuildMessage2 _message;
        public bool QuickCheckMatched;

        public ProjectMessage(BuildMessage2 message, bool quickCheckMatched, SourceRange? range = default, bool wasEditedInside = false)
            : base(message.Record, range, wasEditedInside)
        {
            _message = message;
            QuickCheckMatched = quickCheckMatched;
        }

        public override string TargetName => _message?.TargetName;
        public override string TranslationUnitHint => _message.TranslationUnitHint;
        public override IProjectScope ProjectScope => _message.ProjectScope;
        public override BuildMessage3 AttachableMessage => _message.AttachableMessage;

        public override int? Index
        {
            get
            {
                // Secondary messages get index 8, all others 0.
                if ((Record.Flags & ParsedBuildMessageFlag.Secondary) != 0)
                    return 8;
                return 0;
            }
        }

        internal void SaveState(Dictionary<MessageKey, MessageState> state)
        {
            var key = new MessageKey(_message.Record);
            SourceRange? range = null;
            // A range is saved only when it has moved off the logged start; otherwise null lets
            // the message rebuild an empty range at its start.
            if (_message.Record.Location.Position != Range.InclusiveStart)
                range = Range;
            state[key] = new MessageState(range, WasEdited, QuickCheckMatched);
        }
    }

    partial class ExistingMessage : MessageBase
    {
        public bool isMatched;

        public override string TargetName => null;
        public override string TranslationUnitHint => null;
        public override IProjectScope ProjectScope => null;
        public override BuildMessage3 AttachableMessage => null;
    }

    /// <summary>
    /// Messages are matched by file, start line and kind only, so column and text differences are
    /// ignored.
    /// </summary>
    record struct MessageKey(DocumentPath Path, int Line, ParsedBuildMessageType Kind)
    {
        public MessageKey(SourceMessage message)
            : this(message.Path, message.Range.InclusiveStart.Line, ConvertToType(message.Kind))
        {
        }

        public MessageKey(BuildMessageRecord record)
            : this(record.Location.File, record.Location.Position.Line, record.Type)
        {
        }
    }

    public interface IMessageBinding
    {
        SourceRange Range { get; }
        bool HasEdits { get; }
    }

    public enum FilterMode
    {
        Disabled = 0,
        Hidden = 1,
        Enabled = 2,
    }

    public interface IMessageSource
    {
        DocumentPath DocumentPath { get; }
        SourceMessage[] Messages { get; }
        void SetMessages(IEditorMessage[] messages);
        event EventHandler SourceChanged;
    }
}
