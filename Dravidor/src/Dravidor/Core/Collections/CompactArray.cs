using System;
using System.Collections;
using System.Collections.Generic;

namespace Dravidor.Core.Collections
{
    /// <summary>
    /// A growable array addressed by index. Asking for a slot past the end grows the array by the
    /// growth ratio given to the constructor (numerator / denominator) and extends Length to it.
    /// </summary>
    public class CompactArray<T> : IEnumerable<T>
    {
        readonly int _growNumerator, _growDenominator;
        T[] _buffer;
        int _length;

        public CompactArray(int initialCapacity, int growNumerator, int growDenominator)
        {
            _buffer = new T[Math.Max(1, initialCapacity)];
            _growNumerator = growNumerator;
            _growDenominator = growDenominator;
        }

        public int Length => _length;

        public ref T this[int index]
        {
            get
            {
                if (index < 0 || index >= _length)
                    throw new IndexOutOfRangeException();
                return ref _buffer[index];
            }
        }

        void EnsureCapacity(int capacity)
        {
            if (capacity <= _buffer.Length)
                return;
            int newSize = _buffer.Length;
            while (newSize < capacity)
                newSize = Math.Max(newSize + 1, (int)((long)newSize * _growNumerator / _growDenominator));
            Array.Resize(ref _buffer, newSize);
        }

        /// <summary>The slot at <paramref name="index"/>, made part of the array if it was past the end.</summary>
        public ref T ProvideSlot(int index)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            EnsureCapacity(index + 1);
            if (index >= _length)
                _length = index + 1;
            return ref _buffer[index];
        }

        /// <summary>The element at <paramref name="index"/>, or the default value outside the array.</summary>
        public T TryGet(int index) => index >= 0 && index < _length ? _buffer[index] : default;

        public void Resize(int length)
        {
            EnsureCapacity(length);
            if (length < _length)
                Array.Clear(_buffer, length, _length - length);
            _length = length;
        }

        public void AddRange(T[] items, int offset, int count)
        {
            EnsureCapacity(_length + count);
            Array.Copy(items, offset, _buffer, _length, count);
            _length += count;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
                ProvideSlot(_length) = item;
        }

        public void ClearPreservingInternalBuffer()
        {
            Array.Clear(_buffer, 0, _length);
            _length = 0;
        }

        /// <summary>The storage itself: its first Length elements are the array's.</summary>
        public T[] GetUnderlyingBuffer() => _buffer;

        public TOut[] ArraySelect<TOut>(Func<T, TOut> selector)
        {
            var result = new TOut[_length];
            for (int i = 0; i < _length; i++)
                result[i] = selector(_buffer[i]);
            return result;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _length; i++)
                yield return _buffer[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
