using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Dravidor.Core.Tools;

/// <summary>
/// Wraps an IList and hands out anchors, trackers and selection sets that follow its items as the
/// list changes.
/// </summary>
public class ItemSelectionModel : ISettingsNode
{
    IList _source;
    /// <summary>
    /// Bumped on every change notification, so it counts changes seen rather than items in the
    /// list.
    /// </summary>
    int _Count;
    SelectionSet _ActiveSelection;

    public int Count
    {
        get { return _Count; }
        private set { _Count = value; }
    }

    public event TypedEventHandler<ISettingsNode, ListChangeEventArgs> ValueChanged;

    /// <summary>
    /// Trackers register themselves when built and leave on Dispose, so an undisposed tracker keeps
    /// being refreshed.
    /// </summary>
    readonly HashSet<ItemTracker> _AttachedTrackers = new HashSet<ItemTracker>();

    public ItemSelectionModel(IList source)
    {
        _source = source;
        // Lists that don't raise CollectionChanged are never refreshed until ReplaceItems is
        // called.
        INotifyCollectionChanged ncc = source as INotifyCollectionChanged;
        if (ncc != null)
            ncc.CollectionChanged += OnCollectionChanged;
    }

    /// <summary>
    /// Out-of-range indexes give null instead of throwing, so callers can probe past either end.
    /// </summary>
    object GetItemAt(int index)
    {
        if (index >= 0 && index < _source.Count)
            return _source[index];
        return null;
    }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        NotifyItemsChanged();
    }

    /// <summary>
    /// Any change, whatever its kind, refreshes every tracker before raising a reset, so listeners
    /// see updated indexes.
    /// </summary>
    void NotifyItemsChanged()
    {
        Count++;
        foreach (ItemTracker tr in _AttachedTrackers)
            tr.Refresh();
        _ActiveSelection?.NotifyChanged();
        ValueChanged?.Invoke(this, new ListChangeEventArgs.ResetEventArgs());
    }

    public void RequestSelection(object item)
    {
        if (item == null)
            return;

        // An item not in the list still raises the event, with an index of -1.
        int ix = _source.IndexOf(item);
        ValueChanged?.Invoke(this, new SelectionRequestEventArgs(this, item, ix));
    }

    public IStateNode Resolve(NavigationTarget target)
    {
        int ix = -1;
        // A null target behaves like the Collapsed edge and resolves to the first item.
        if (target == null)
            target = new NavigationTarget.EdgeTarget(ExpandState.Collapsed);

        if (target is NavigationTarget.EdgeTarget edge)
        {
            if (edge.Edge == ExpandState.Collapsed)
                ix = 0;
            else
                ix = _source.Count - 1;
        }
        else if (target is NavigationTarget.IndexTarget indexTarget)
            ix = (int)Math.Round(indexTarget.Index);

        // An empty list or an out-of-range index resolves to null.
        if (ix >= 0 && ix < _source.Count)
            return new ItemAnchor(this, ix);
        return null;
    }

    public VisibleItemRange Lookup(ViewportRequest request)
    {
        // No items or no segments gives an empty range and also keeps the division below from
        // dividing by zero.
        if (_source.Count == 0 || request.SegmentCount == 0)
            return new VisibleItemRange(0, 0, 0, false, false);

        // Non-ItemAnchor anchors count as index 0.
        int anchorIndex = Math.Min((request.StartAnchor as ItemAnchor)?.Index ?? 0, (request.EndAnchor as ItemAnchor)?.Index ?? 0);
        int count = _source.Count;
        // Example: extent 200 over 10 segments gives 20 per segment; offset 45 makes the first
        // visible row 2, and with 8 items 6 remain after it.
        double segmentLength = request.ExtentLength / request.SegmentCount;
        double firstVisible = Math.Floor(request.ScrollOffset / segmentLength);
        return new VisibleItemRange(anchorIndex, Math.Max(0, count - firstVisible), firstVisible, false, count > firstVisible);
    }

    internal void ReplaceItems(IList source)
    {
        // Unhook the old list first so its later changes no longer reach this model.
        INotifyCollectionChanged oldNcc = _source as INotifyCollectionChanged;
        if (oldNcc != null)
            oldNcc.CollectionChanged -= OnCollectionChanged;

        _source = source;

        INotifyCollectionChanged ncc = _source as INotifyCollectionChanged;
        if (ncc != null)
            ncc.CollectionChanged += OnCollectionChanged;

        // Trackers are refreshed against the new list, so an ObjectTracker whose item is gone gets
        // -1.
        NotifyItemsChanged();
    }

    /// <summary>
    /// Hands listeners a tracker that follows the requested item through later changes.
    /// </summary>
    private class SelectionRequestEventArgs : ListChangeEventArgs.ItemChangeEventArgs
    {
        private readonly ItemSelectionModel _Owner;
        private readonly int _Index;

        public SelectionRequestEventArgs(ItemSelectionModel owner, object item, int index) : base(item)
        {
            _Owner = owner;
            _Index = index;
        }

        public override ISubscope CreateTracker()
        {
            return new ObjectTracker(_Owner, Item, _Index, "SelectionRequest");
        }
    }

    /// <summary>
    /// Keeps an index into the owner's list valid across changes; subclasses choose how Refresh
    /// moves it.
    /// </summary>
    private abstract class ItemTracker : ISubscope, IDisposable
    {
        protected readonly ItemSelectionModel owner;
        protected readonly string name;
        protected int index;

        public abstract void Refresh();

        protected ItemTracker(ItemSelectionModel parent, int startIndex, string trackerName)
        {
            owner = parent;
            index = startIndex;
            name = trackerName;
            // Registers on construction; Dispose must be called to stop refreshes.
            owner._AttachedTrackers.Add(this);
        }

        public int Index
        {
            get { return index; }
        }

        public void Dispose()
        {
            owner._AttachedTrackers.Remove(this);
        }

        public IStateNode OpenScope()
        {
            if (index >= 0 && index < owner._source.Count)
                return new ItemAnchor(owner, index);
            return null;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(name))
                return base.ToString() + " (" + name + ")";
            return base.ToString();
        }
    }

    /// <summary>
    /// Follows the item itself, so its index moves with the item and becomes -1 once the item is
    /// removed.
    /// </summary>
    private class ObjectTracker : ItemTracker
    {
        private readonly object _Item;

        public ObjectTracker(ItemSelectionModel parent, object item, int startIndex, string trackerName) : base(parent, startIndex, trackerName)
        {
            _Item = item;
        }

        public override void Refresh()
        {
            // A null item is never looked up, so its index stays at the start value.
            if (_Item == null)
                return;

            index = owner._source.IndexOf(_Item);
        }
    }

    /// <summary>
    /// Keeps the position, only clamping it to the last row; with an empty list it becomes -1.
    /// </summary>
    private class IndexTracker : ItemTracker
    {
        public IndexTracker(ItemSelectionModel parent, int startIndex, string trackerName) : base(parent, startIndex, trackerName)
        {
        }

        public override void Refresh()
        {
            index = Math.Min(index, owner._source.Count - 1);
        }
    }

    /// <summary>
    /// Set of selected items plus a start tracker that range selection extends from.
    /// </summary>
    private class SelectionSet : ITransaction, IDisposable
    {
        private readonly ItemSelectionModel _RowBinding;
        private ItemTracker _Start;

        public object[] Items
        {
            get
            {
                // Order comes from the HashSet and does not follow list order.
                return _TrackingSet.ToArray();
            }
        }
        private readonly HashSet<object> _TrackingSet = new HashSet<object>();

        public SelectionSet(ItemSelectionModel owner, ItemAnchor start)
        {
            _RowBinding = owner;
            // Only one set is active per model; a newer one replaces the older as the active one.
            _RowBinding._ActiveSelection = this;
            _Start = start.CreateTracker(OpenMode.Read, "TrackingSetStart");
            _TrackingSet.Add(start.Payload);
        }

        public bool TryEnter(IStateNode location, bool trackRangesByDefault)
        {
            object item = location?.Payload;
            if (item == null)
                return false;

            bool result = false;

            // Toggles the item: true only when it was added, false when it was removed.
            if (!_TrackingSet.Remove(item))
            {
                _TrackingSet.Add(item);
                result = true;
            }

            // Moves the range start to this location so the next range extends from it.
            if (trackRangesByDefault && location is ItemAnchor rr)
                DisposableHelper.Replace(ref _Start, rr.CreateTracker(OpenMode.Read, "TrackingSetToggle"));
            return result;
        }

        public void ApplyFilter(IStateNode location, Predicate<object> match, bool trackRangesByDefault)
        {
            ItemAnchor loc2 = location as ItemAnchor;
            if (loc2 == null)
                return;

            int first = Math.Min(_Start.Index, loc2.Index);
            int last = Math.Max(_Start.Index, loc2.Index);
            // A start tracker at -1, possible once the list is empty, leaves the selection
            // unchanged.
            if (first < 0)
                return;
            // Adds matching items between both ends inclusive and never removes any, so earlier
            // picks survive.
            for (int i = first; i <= last; i++)
            {
                object item = _RowBinding.GetItemAt(i);
                if (item != null && match(item))
                    _TrackingSet.Add(item);
            }
            if (trackRangesByDefault)
                DisposableHelper.Replace(ref _Start, loc2.CreateTracker(OpenMode.Read, "TrackingSetRange"));
        }

        public bool Exists(IStateNode location)
        {
            return location != null && location.Payload != null && _TrackingSet.Contains(location.Payload);
        }

        /// <summary>
        /// Goes back to just the item now at the start index, or an empty set if that index is out
        /// of range.
        /// </summary>
        public void Rollback()
        {
            _TrackingSet.Clear();
            int ix = _Start.Index;
            object item = _RowBinding.GetItemAt(ix);
            if (item != null)
                _TrackingSet.Add(item);
        }

        public void Dispose()
        {
            _Start?.Dispose();
            // Clears the owner's slot only if no newer set has taken it.
            if (_RowBinding._ActiveSelection == this)
                _RowBinding._ActiveSelection = null;
        }

        public void NotifyChanged()
        {
        }
    }

    /// <summary>
    /// Fixed index into the owner's list; Payload reads the item live, so it can change after the
    /// list does.
    /// </summary>
    private class ItemAnchor : IStateNode
    {
        private readonly ItemSelectionModel _Owner;
        private readonly int _Index;
        private readonly int _Span;

        public int Index
        {
            get { return _Index; }
        }

        public int Span
        {
            get { return _Span; }
        }

        public ItemAnchor(ItemSelectionModel owner, int index)
        {
            _Owner = owner;
            _Index = index;
        }

        public object Payload
        {
            get { return _Owner.GetItemAt(_Index); }
        }

        public bool IsDirty
        {
            // True only for the first row.
            get { return _Index == 0; }
        }

        public ISettingsNode Context
        {
            get { return _Owner; }
        }

        /// <summary>
        /// Steps one row forward or back and gives null past either end.
        /// </summary>
        public IStateNode WithFlag(bool forward)
        {
            int ix = _Index + (forward ? 1 : -1);
            if (ix >= 0 && ix < _Owner._source.Count)
                return new ItemAnchor(_Owner, ix);
            return null;
        }

        public ISubscope OpenChild(OpenMode mode, string name)
        {
            return CreateTracker(mode, name);
        }

        /// <summary>
        /// Read follows the position, Write follows the current item; any other mode throws.
        /// </summary>
        public ItemTracker CreateTracker(OpenMode mode, string name)
        {
            if (mode == OpenMode.Read)
                return new IndexTracker(_Owner, _Index, name);
            if (mode == OpenMode.Write)
                return new ObjectTracker(_Owner, Payload, _Index, name);
            throw new ArgumentException();
        }

        public ITransaction CreateTransaction()
        {
            return new SelectionSet(_Owner, this);
        }
    }
}
