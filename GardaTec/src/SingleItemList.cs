/*
 * Presents one value as a fixed, read-only list through the generic and non-generic list
 * interfaces. All members are explicit interface implementations, so callers can reach the list
 * only through those interfaces. Count is always 1, index 0 is the only valid index, and every
 * mutating member throws NotSupportedException. Each enumeration gets a fresh enumerator that
 * yields the stored value once.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A read-only list that holds exactly one element.
/// </summary>
sealed class SingleItemList<T> : IEnumerable, ICollection, IList, IEnumerable<T>, ICollection<T>, IList<T>
{
    readonly T _item;
    public SingleItemList(T item) { _item = item; }

    #region Non-generic implementation

    IEnumerator IEnumerable.GetEnumerator()
    {
        return new SingleItemEnumerator(_item);
    }

    int ICollection.Count { get { return 1; } }
    bool ICollection.IsSynchronized { get { return false; } }
    /// <summary>
    /// The list itself serves as the lock object.
    /// </summary>
    object ICollection.SyncRoot { get { return this; } }

    void ICollection.CopyTo(Array array, int index)
    {
        // Writes the single value at index; Array.SetValue throws if the index is outside the
        // array or the element type does not fit.
        array.SetValue(_item, index);
    }

    object IList.this[int index]
    {
        get
        {
            if (index != 0) throw new IndexOutOfRangeException();

            return _item;
        }
        set { throw new NotSupportedException(); }
    }

    bool IList.IsFixedSize { get { return true; } }
    bool IList.IsReadOnly { get { return true; } }

    int IList.Add(object value) { throw new NotSupportedException(); }

    void IList.Clear() { throw new NotSupportedException(); }

    /// <summary>
    /// The cast throws if value is not a T, rather than returning false.
    /// </summary>
    bool IList.Contains(object value) { return EqualityComparer<T>.Default.Equals(_item, (T)value); }

    int IList.IndexOf(object value)
    {
        if (!EqualityComparer<T>.Default.Equals(_item, (T)value)) return -1;
        return 0;
    }

    void IList.Insert(int index, object value) { throw new NotSupportedException(); }
    void IList.Remove(object value) { throw new NotSupportedException(); }
    void IList.RemoveAt(int index) { throw new NotSupportedException(); }

    #endregion

    #region Generic implementation

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return new SingleItemEnumerator(_item);
    }
    int ICollection<T>.Count
    {
        get { return 1; }
    }
    bool ICollection<T>.IsReadOnly
    {
        get { return true; }
    }
    void ICollection<T>.Add(T item) { throw new NotSupportedException(); }
    void ICollection<T>.Clear() { throw new NotSupportedException(); }
    bool ICollection<T>.Contains(T item)
    {
        return EqualityComparer<T>.Default.Equals(_item, item);
    }

    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
    {
        // Only one slot is written. An arrayIndex outside the array throws
        // IndexOutOfRangeException from the array access.
        array[arrayIndex] = _item;
    }

    bool ICollection<T>.Remove(T item) { throw new NotSupportedException(); }

    T IList<T>.this[int index]
    {
        get
        {
            if (index != 0) throw new IndexOutOfRangeException();

            return _item;
        }
        set { throw new NotSupportedException(); }
    }

    int IList<T>.IndexOf(T item)
    {
        if (!EqualityComparer<T>.Default.Equals(_item, item)) return -1;
        return 0;
    }

    void IList<T>.Insert(int index, T item) { throw new NotSupportedException(); }
    void IList<T>.RemoveAt(int index) { throw new NotSupportedException(); }

    #endregion

    /// <summary>
    /// Current returns the value at any time, even before MoveNext or after the end, because no
    /// position is checked.
    /// </summary>
    sealed class SingleItemEnumerator : IDisposable, IEnumerator, IEnumerator<T>
    {
        readonly T _item;
        bool _moved;

        public SingleItemEnumerator(T item)
        {
            _item = item;
        }

        object IEnumerator.Current { get { return _item; } }
        T IEnumerator<T>.Current { get { return _item; } }

        bool IEnumerator.MoveNext()
        {
            // The assignment yields true, so the first call reports one element and every later
            // call returns false until Reset.
            if (!_moved) return (_moved = true);
            else return false;
        }

        void IEnumerator.Reset()
        {
            _moved = false;
        }

        void IDisposable.Dispose() { }
    }
}
