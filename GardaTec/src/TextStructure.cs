/*
 * Keeps a list of annotated spans over an editor document in step with a fresh set of value and
 * range pairs. Spans whose exact range survives are reused and the rest are disposed. The generic
 * store merges the old and new lists in one pass by start position and can give each span a label
 * built from its key, with a counter that tells repeats apart. The folding store builds on this
 * for code fold nodes: it keeps collapsed state by label across rebuilds, and when a syntax
 * snapshot with a matching filter version arrives it collapses unchanged nodes and adds collapsed
 * regions over changed code. Change notifications are held back during a rebuild and raised once
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using System.IO;
using Dravidor;
using DravidorDevTools.SyntaxParsing;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor;
using Dravidor.IDE.Framework.Languages;

/// <summary>
/// Owns the spans it creates: each span is disposed when a rebuild drops it or when the store
/// itself is disposed.
/// </summary>
public abstract class TrackedRangeStore<T> : IDisposable
{
    protected readonly EditorDocument2 host;
    /// <summary>
    /// Kept in ascending start order by UpdateRanges, which swaps in a new list only when something
    /// was added or removed.
    /// </summary>
    List<AnnotatedSpan<T>> _entries = new List<AnnotatedSpan<T>>();
    public bool IsEmpty => _entries.Count == 0;
    protected IEnumerable<AnnotatedSpan<T>> Entries => _entries;

    public TrackedRangeStore(EditorDocument2 host)
    {
        this.host = host;
    }

    protected abstract AnnotatedSpan<T> CreateEntry(T value, SourceRange range, string label);

    /// <summary>
    /// Both lists are walked in start order with a single cursor into the old list. Old spans that
    /// fall behind the cursor are disposed. An old span is reused only when both its start and end
    /// match the new element exactly; otherwise a new span is created. Returns true when any span
    /// was created or disposed.
    /// </summary>
    protected bool UpdateRanges(IEnumerable<ValueRange> newElements, bool HasHierarchicalIds = false)
    {
        // New elements with an invalid start are dropped. The rest are sorted by start, and by end
        // for equal starts, so the merge below can move forward only.
        var sortedElements = newElements.EnsureNotNull().Where(x => x.Range.InclusiveStart.Valid).OrderBy(x => x.Range.InclusiveStart, SourceCoordinates.Comparer).ThenBy(x=>x.Range.ExclusiveEnd, SourceCoordinates.Comparer).ToArray();
        List<NodePath> lineage = null;
        NodePath firstLineageEntry = null;
        if (HasHierarchicalIds)
        {
            lineage = new List<NodePath>();
            firstLineageEntry = new NodePath();
        }
        var newList = new List<AnnotatedSpan<T>> { Capacity = sortedElements.Count() };
        bool hasChanges = false;
        int oldPos = 0;
        foreach (var el in sortedElements)
        {
            // New elements arrive in ascending start order, so an old span that starts earlier, or
            // whose range became invalid, can never match again.
            while (oldPos < _entries.Count && (!_entries[oldPos].Range.IsValid || _entries[oldPos].StartCoordinates < el.Range.InclusiveStart))
            {
                _entries[oldPos++].Dispose();
                hasChanges = true;
            }

            // The lineage list is a stack of still-open enclosing spans. Entries that end at or
            // before this element's start are popped from the top. For example, with ends [50, 20]
            // and a start of 30, the entry ending at 20 is removed and the one ending at 50 stays.
            if (lineage != null)
            {
                int firstOutdatedIndex = -1;
                for (int i = lineage.Count - 1; i >= 0; i--)
                {
                    if (!(lineage[i].End <= el.Range.InclusiveStart))
                        break;
                    firstOutdatedIndex = i;
                }
                if (firstOutdatedIndex >= 0)
                    lineage.RemoveRange(firstOutdatedIndex, lineage.Count - firstOutdatedIndex);
            }

            NodePath parentLineage = null;
            if (lineage != null)
            {
                // The innermost open entry, or the root placeholder when none is open, holds the
                // per-key counters used to build this element's label.
                var last = lineage != null ? lineage.LastOrDefault() : null;
                if (last == null)
                    last = firstLineageEntry;
                parentLineage = new NodePath(last, GetKey(el.Value));
            }

            AnnotatedSpan<T> newEl;
            // A reused span keeps its identity, but its value and label are overwritten in place.
            // This happens even if the new list is later discarded.
            if (oldPos < _entries.Count && _entries[oldPos].StartCoordinates == el.Range.InclusiveStart && _entries[oldPos].EndCoordinates == el.Range.ExclusiveEnd)
            {
                newEl = _entries[oldPos++];
                newEl.Value = el.Value;
                newEl.Label = parentLineage?.Path;
                newList.Add(newEl);
            }
            else
            {
                newList.Add(newEl = CreateEntry(el.Value, el.Range, parentLineage?.Path));
                hasChanges = true;
            }

            // A span is flagged when at least one enclosing span was still open when it was
            // placed.
            newEl.IsFlagged = lineage?.Count > 0;

            if (lineage != null)
            {
                bool Inserted = false;
                // The new span is inserted just above the topmost entry that ends at or after it.
                // If there is no such entry, it goes to the bottom of the stack.
                for (int i = lineage.Count; i > 0; i--)
                {
                    if (el.Range.ExclusiveEnd <= lineage[i - 1].End)
                    {
                        lineage.Insert(i, new NodePath { Entry = newEl, End = el.Range.ExclusiveEnd });
                        Inserted = true;
                        break;
                    }
                }
                if (!Inserted)
                    lineage.Insert(0, new NodePath() { Entry = newEl, End = el.Range.ExclusiveEnd });
            }
        }
        // Old spans past the last new element have no match and are disposed.
        while (oldPos < _entries.Count)
        {
            _entries[oldPos++].Dispose();
            hasChanges = true;
        }

        // When nothing changed, the old list is kept, since every span in it was reused.
        if (hasChanges)
            _entries = newList;
        return hasChanges;
    }

    /// <summary>
    /// Returning null makes NodePath use an empty key, so labels become numbered forms such as "#1"
    /// and "#2".
    /// </summary>
    protected virtual string GetKey(T value) => null;

    public void Dispose()
    {
        DisposeHelper.DisposeAll(_entries);
        _entries.Clear();
    }

    /// <summary>
    /// One input element for UpdateRanges: a value together with the source range it should cover.
    /// </summary>
    protected struct ValueRange
    {
        public T Value;
        public SourceRange Range;

        public ValueRange(T value, SourceRange range)
        {
            Value = value;
            Range = range;
        }

        public ValueRange WithRange(SourceRange srcRange) => new ValueRange(this.Value, srcRange);
    }

    /// <summary>
    /// Serves two roles: a lineage stack entry, which holds a span and its end, and a label
    /// builder, which holds Path. Each parent counts how often each key has been used beneath it.
    /// </summary>
    class NodePath
    {
        public AnnotatedSpan<T> Entry;
        public SourceCoordinates End;
        private Dictionary<string, int> _keyCounts;
        public readonly string Path;

        public NodePath() { }

        /// <summary>
        /// Counts the key under the parent and adds "#n" when the key is empty or repeated. For
        /// example, the first "Foo" gives "Foo", the second gives "Foo#2", and two null keys give
        /// "#1" and "#2". The result is prefixed with "parent/" only when the parent has a Path.
        /// </summary>
        public NodePath(NodePath parent, string stableID)
        {
            if (stableID == null)
                stableID = "";
            if (parent._keyCounts == null)
                parent._keyCounts = new Dictionary<string, int>();

            parent._keyCounts.TryGetValue(stableID, out int index);
            parent._keyCounts[stableID] = ++index;
            if (string.IsNullOrEmpty(stableID) || index > 1)
                stableID = $"{stableID}#{index}";
            if (parent.Path == null)
                Path = stableID;
            else
                Path = $"{parent.Path}/{stableID}";
        }

        public override string ToString() => $"{Entry} => {End}";
    }
}


/// <summary>
/// A document span tagged with a highlight kind. ClearKind resets the kind to its default value.
/// </summary>
public class TextHighlight : SourceSpan, ITextHighlight2, IHighlightSource, IRegionState, IHighlightMarker
{
    AdvancedTextHighlightKind _kind;
    public TextHighlight(EditorDocument2 document, SourceRange range, AdvancedTextHighlightKind kind) : base(document, range)
    {
        this.Kind = kind;
    }

    public AdvancedTextHighlightKind Kind
    {
        get => _kind;
        private set
        {
            _kind = value;
        }
    }

    public void ClearKind()
    {
        Kind = default(AdvancedTextHighlightKind);
    }
}

/// <summary>
/// Supplies code folding regions to the outlining view. Region state is kept in a label-keyed map
/// so that collapsed or expanded choices survive rebuilds and can be saved and restored.
/// </summary>
public class CollapsibleRegionStore : TrackedRangeStore<CodeFoldNode>, ICollapsibleRegionProvider
{
    readonly IOutliningView Editor;
    /// <summary>
    /// Set when a region reports a change while events are paused, so that UpdateRegions raises a
    /// single notification afterwards.
    /// </summary>
    bool HasChildren;
    int FilterVersion;
    /// <summary>
    /// The last saved state passed in. GetCollapsedStates hands it back unchanged while the store
    /// has no regions.
    /// </summary>
    CollapsibleRegionState[] OriginalCollapsibleState;
    SyntaxSnapshot Filter;
    ChangedRegionTracker Mapper;

    void RaiseEvents()
    {
        // The flag passed to the view is true when any region is collapsed or a change tracker is
        // active.
        Editor.RaiseStructureServiceChanged(Entries.Any(x => (x as CollapsibleRegion)?.IsCollapsed == true) || (Mapper != null));
    }

    UpdateGuard _eventsPaused = new UpdateGuard();
    /// <summary>
    /// Maps labels to explicit collapsed values. SetCollapsed stores only values that differ from a
    /// region's default.
    /// </summary>
    Dictionary<string, bool> _explicitlyCollapsedRegions = new Dictionary<string, bool>();

    public CollapsibleRegionStore(EditorDocument2 document) : base(document)
    {
        Editor = document.GetEditor();
    }

    protected override AnnotatedSpan<CodeFoldNode> CreateEntry(CodeFoldNode value, SourceRange range, string actualID)
    {
        return new CollapsibleRegion(this, value, range, actualID);
    }

    /// <summary>
    /// Events are paused while rebuilding, because region constructors and Dispose call OnChanged.
    /// A snapshot whose filter version matches is re-applied even when no region changed.
    /// </summary>
    public bool UpdateRegions(IEnumerable<CodeFoldNode> elements, int filterVersion)
    {
        FilterVersion = filterVersion;
        bool hasChanges;
        using (_eventsPaused.UseRaii())
        {
            hasChanges = UpdateRanges(elements?.Select(x => new ValueRange(x, x.SourceRange)), true);
        }
        if (Filter?.FilterVersion == FilterVersion)
            EnsureFilterApplied();
        if (!hasChanges)
            return false;
        if (HasChildren)
        {
            HasChildren = false;
            RaiseEvents();
        }
        return true;
    }

    private void OnChanged(CollapsibleRegion obj)
    {
        if (_eventsPaused.IsActive())
        {
            HasChildren = true;
            return;
        }
        RaiseEvents();
    }

    public bool HasCollapsed => Entries.Any(x => (x as CollapsibleRegion)?.IsCollapsed ?? false);

    /// <summary>
    /// Regions still in their default state return a state with no IsCollapsed value, so they are
    /// filtered out.
    /// </summary>
    public CollapsibleRegionState[] GetCollapsedStates()
    {
        if (IsEmpty)
            return OriginalCollapsibleState;
        return Entries.OfType<CollapsibleRegion>().Select(x => x.ToState()).Where(x => x.IsCollapsed.HasValue).ToArray();
    }

    /// <summary>
    /// Replaces the whole label map and then reapplies it to the existing regions. If the state is
    /// null or empty and the store has no regions, nothing is raised.
    /// </summary>
    public void SetCollapsedStates(CollapsibleRegionState[] state)
    {
        OriginalCollapsibleState = state;
        _explicitlyCollapsedRegions.Clear();
        if (!state.IsNullOrEmpty())
        {
            foreach (var s in state.EnsureNotNull())
            {
                var local = s;
                if (local.ID != null && local.IsCollapsed.HasValue)
                    _explicitlyCollapsedRegions[local.ID] = local.IsCollapsed.Value;
            }
            foreach (var el in Entries.OfType<CollapsibleRegion>())
            {
                el.RestoreState();
            }
        }
        else if (IsEmpty)
            return;
        RaiseEvents();
    }

    protected override string GetKey(CodeFoldNode value)
    {
        return value.NodeAlias;
    }

    /// <summary>
    /// Applies the snapshot at once when its version matches the last UpdateRegions call. Clearing
    /// it disposes the tracker, which reopens the regions it collapsed.
    /// </summary>
    public void SetSyntaxSnapshot(SyntaxSnapshot filter)
    {
        Filter = filter;
        if (Filter?.FilterVersion == FilterVersion)
        {
            EnsureFilterApplied();
            return;
        }
        if (filter == null)
        {
            DisposeHelper.Dispose(ref Mapper);
            RaiseEvents();
        }
    }

    /// <summary>
    /// Runs in this order: collect matches whose old and new nodes are the same object; build the
    /// new tracker; dispose the old tracker, which expands what it collapsed and drops its changed
    /// regions; then collapse the unchanged regions.
    /// </summary>
    private void EnsureFilterApplied()
    {
        var unchangedNodes = new Dictionary<SyntaxNodeKey, SyntaxSnapshot.NodeMatch>();
        var matches = Filter?.GetMatches();
        if (matches == null)
            return;
        foreach (var match in matches)
        {
            if (ReferenceEquals(match.OldNode, match.NewNode))
            {
                var key = match.OldNode?.Key;
                if (key != null)
                    unchangedNodes[key] = match;
            }
        }
        var tracker = new ChangedRegionTracker(this, matches);
        DisposeHelper.Dispose(ref Mapper);
        foreach (var region in Entries.OfType<CollapsibleRegion>())
        {
            // Only regions that are still expanded are collapsed and tracked. Disposing the
            // tracker therefore reopens only the regions it closed itself.
            if (region.Value.SyntaxKey != null && unchangedNodes.TryGetValue(region.Value.SyntaxKey, out _) && !region.IsCollapsed)
            {
                // The tracker is an ILayoutChangeSource, so this collapse leaves the region's
                // explicit state as it was, and ToState still reports the user's own choice.
                region.SetCollapsed(true, tracker);
                tracker.Track(region);
            }
        }
        Mapper = tracker;
        RaiseEvents();
    }

    public void ExpandAll()
    {
        foreach (var el in Entries.OfType<CollapsibleRegion>())
            el.SetCollapsed(false, null);
        RaiseEvents();
    }

    public Folding.FoldingDescriptor[] GetFoldings()
    {
        var items = Entries.OfType<CollapsibleRegion>().Select(x => x.ToDescriptor()).ToList();
        if (Mapper != null)
        {
            foreach (var node in Mapper.GetChangedFoldings())
            {
                items.Add(node);
            }
        }
        // Sorted by start; on equal starts the longer range comes first. For example, ranges
        // (5,20) and (5,10) are ordered (5,20), then (5,10).
        items.Sort((a, b) =>
        {
            var val = a.Range.InclusiveStart.CompareTo(b.Range.InclusiveStart);
            if (val == 0)
                return -a.Range.ExclusiveEnd.CompareTo(b.Range.ExclusiveEnd);
            return val;
        });
        return items.ToArray();
    }

    /// <summary>
    /// The header shown for a folded region. GetEdge returns the span start for edge 0 and the span
    /// end for any other value.
    /// </summary>
    public class RegionPlaceholder : IOutlineTextSource, IOutlineDataSource, IOutlineDecorated, IRegionTextProvider
    {
        readonly SourceSpan _span;
        readonly FoldingRegion _region;
        readonly string _text;
        readonly object _data;
        RegionDecoration _decoration;

        public RegionPlaceholder(SourceSpan span, FoldingRegion region, string text)
        {
            _span = span;
            _region = region;
            _text = text;
        }

        public string Text => _text;
        public object Data => _data;

        public RegionDecoration Decoration
        {
            get => _decoration;
            set => _decoration = value;
        }

        public int Layer => 1;
        public AdornmentKind Mode => default(AdornmentKind);

        public SourceCoordinates GetEdge(int edge)
        {
            if (edge == 0)
                return _span.StartCoordinates;
            return _span.EndCoordinates;
        }

        public void Collapse()
        {
            // Passes false with a NullCollapseCallback. Since that callback is not an
            // ILayoutChangeSource, a CollapsibleRegion records the change as explicit.
            _region.SetCollapsed(false, new NullCollapseCallback());
        }
    }

    /// <summary>
    /// A fold region backed by a syntax fold node. Its label is the key for saved state, and it
    /// tells the store whenever its collapsed state changes.
    /// </summary>
    public class CollapsibleRegion : AnnotatedSpan<CodeFoldNode>, FoldingRegion, IRegionState, IHighlightMarker
    {
        readonly CollapsibleRegionStore _store;
        bool _isCollapsed;
        bool _explicitState;
        IRegionTextProvider _header;

        /// <summary>
        /// Regions without a label skip the map and start in the default state (false). A region
        /// that starts collapsed notifies the store, which is usually paused inside UpdateRegions
        /// at this point.
        /// </summary>
        public CollapsibleRegion(CollapsibleRegionStore store, CodeFoldNode value, SourceRange range, string stableID) : base(store.host, range, value, stableID)
        {
            _store = store;
            if (stableID != null)
                RestoreState();
            if (IsCollapsed)
                _store.OnChanged(this);
        }

        public override string ToString() => Value.NodeAlias ?? Value.Title;

        public bool IsCollapsed => _isCollapsed;

        /// <summary>
        /// Before collapsing, moves the caret to the region start when the caret or either
        /// selection endpoint lies inside the region. A touching selection is also cleared.
        /// </summary>
        public void SetCollapsed(bool collapsed, ICollapseCallback callback)
        {
            if (collapsed == _isCollapsed)
                return;
            if (collapsed)
            {
                var range = Range;
                var view = _store.host.GetTextView();
                var caret = view.GetCaretPosition();
                var selection = view.GetSelection();
                if (selection.IsValid && (range.Contains(selection.InclusiveStart) || range.Contains(selection.ExclusiveEnd)))
                {
                    view.SetSelection(SourceRange.Invalid);
                    view.SetCaretPosition(Range.InclusiveStart);
                }
                else if (caret.Valid && range.Contains(caret))
                    view.SetCaretPosition(Range.InclusiveStart);
            }

            if (!(callback is ILayoutChangeSource))
                _explicitState = collapsed;

            if (Label != null)
            {
                // The compare uses the new collapsed value. So an entry is removed when the
                // region returns to its default state and is stored when it leaves it.
                if (collapsed == Value.CollapsedByDefault)
                    _store._explicitlyCollapsedRegions.Remove(Label);
                else
                    _store._explicitlyCollapsedRegions[Label] = collapsed;
            }
            _isCollapsed = collapsed;
            _store.OnChanged(this);
        }

        /// <summary>
        /// The label map takes priority over the node's default. Both the visible state and the
        /// explicit state are set from it.
        /// </summary>
        internal void RestoreState()
        {
            if (Label == null || !_store._explicitlyCollapsedRegions.TryGetValue(Label, out bool collapsed))
                collapsed = Value.CollapsedByDefault;
            _isCollapsed = _explicitState = collapsed;
        }

        /// <summary>
        /// Created on first use. The header uses the node title, or "..." when the title is null.
        /// </summary>
        public IRegionTextProvider Header => _header ?? (_header = new RegionPlaceholder(this, this, Value.Title ?? "..."));

        /// <summary>
        /// Returns the default state when the explicit choice matches the node default, which
        /// GetCollapsedStates then filters out.
        /// </summary>
        public CollapsibleRegionState ToState()
        {
            if (_explicitState == Value.CollapsedByDefault)
                return default(CollapsibleRegionState);
            var range = Range;
            return new CollapsibleRegionState
            {
                ID = Label,
                IsCollapsed = _explicitState,
                StartLine = range.InclusiveStart.Line,
                StartPos = range.InclusiveStart.CharOffset,
                EndLine = range.ExclusiveEnd.Line,
                EndPos = range.ExclusiveEnd.CharOffset
            };
        }

        internal Folding.FoldingDescriptor ToDescriptor() => new Folding.FoldingDescriptor(Range, (Header as RegionPlaceholder)?.Text, IsCollapsed);

        /// <summary>
        /// Removing a collapsed region changes the layout, so the store is told.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (IsCollapsed)
                _store.OnChanged(this);
        }
    }

    /// <summary>
    /// Follows one applied snapshot. It holds the regions it collapsed and the extra regions it
    /// built over changed code, and undoes both when it is disposed.
    /// </summary>
    class ChangedRegionTracker : ILayoutChangeSource, ICollapseCallback, IDisposable
    {
        readonly CollapsibleRegionStore _store;
        readonly List<SyntaxSnapshot.NodeMatch> _matches;
        readonly List<CollapsibleRegion> _trackedRegions = new List<CollapsibleRegion>();
        readonly List<ChangedRegion> _changedRegions = new List<ChangedRegion>();

        public ChangedRegionTracker(CollapsibleRegionStore store, List<SyntaxSnapshot.NodeMatch> matches)
        {
            _store = store;
            _matches = matches;
            foreach (var match in matches)
            {
                // Only matches where both nodes exist but differ are used. The range runs from the
                // old node's start edge to the new node's end edge and is kept only when it spans
                // more than one line.
                if (!ReferenceEquals(match.OldNode, match.NewNode) && match.OldNode != null && match.NewNode != null)
                {
                    var start = match.OldNode.GetEdgeLocationSlow(false);
                    var end = match.NewNode.GetEdgeLocationSlow(true);
                    if (start.Valid && end.Valid && end.Line > start.Line)
                        _changedRegions.Add(new ChangedRegion(_store, new SourceRange(start, end), match.GetDescription() ?? "(unchanged code)"));
                }
            }
        }

        /// <summary>
        /// Tracked regions are expanded with this tracker as the callback, so their explicit state
        /// is left alone. Changed regions are expanded and then disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (var region in _trackedRegions)
                region.SetCollapsed(false, this);
            foreach (var region in _changedRegions)
            {
                region.SetCollapsed(false, null);
                region.Dispose();
            }
        }

        internal void Track(CollapsibleRegion region)
        {
            _trackedRegions.Add(region);
        }

        public IEnumerable<Folding.FoldingDescriptor> GetChangedFoldings()
        {
            return _changedRegions.Select(x => new Folding.FoldingDescriptor(x.Range, (x.Header as RegionPlaceholder)?.Text, x.IsCollapsed));
        }

        /// <summary>
        /// Starts collapsed. SetCollapsed ignores the callback and raises store events directly,
        /// without checking the pause guard.
        /// </summary>
        class ChangedRegion : SourceSpan, FoldingRegion, IRegionState, IHighlightMarker
        {
            readonly CollapsibleRegionStore _store;
            readonly IRegionTextProvider _header;
            bool _isCollapsed = true;

            public ChangedRegion(CollapsibleRegionStore store, SourceRange range, string text) : base(store.host, range)
            {
                _header = new RegionPlaceholder(this, this, text);
                _store = store;
            }

            public bool IsCollapsed
            {
                get => _isCollapsed;
                private set => _isCollapsed = value;
            }

            public IRegionTextProvider Header => _header;

            public void SetCollapsed(bool collapsed, ICollapseCallback callback)
            {
                IsCollapsed = collapsed;
                _store.RaiseEvents();
            }
        }
    }
}

/// <summary>
/// A callback with no members. Because it is not an ILayoutChangeSource, collapse changes made with
/// it count as explicit.
/// </summary>
public class NullCollapseCallback : ICollapseCallback
{
}
