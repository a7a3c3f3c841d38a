using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>A read-only collection of exactly one item (a one-element list without an array).</summary>
public sealed class SingleItemCollection2<T> : IReadOnlyList<T>
{
	readonly T _Item;

	public SingleItemCollection2(T item)
	{
		_Item = item;
	}

	public int Count => 1;

	public T this[int index] => index == 0 ? _Item : throw new ArgumentOutOfRangeException(nameof(index));

	public IEnumerator<T> GetEnumerator()
	{
		yield return _Item;
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
