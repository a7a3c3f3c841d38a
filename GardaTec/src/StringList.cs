/*
 * Slash-joined list of strings whose default value, a null array, behaves as empty. Concat, Append
 * and RemoveLast return new StringList values and leave this one unchanged.
 */
using System;
using System.Linq;
using Dravidor.Core.Tools;

public struct StringList
{
	string[] _items;

	public string[] GetItems()
	{
		return _items ?? Array.Empty<string>();
	}

	public StringList(string[] items)
	{
		_items = items;
	}

	/// <summary>
	/// True even for an empty array; only the default, null-backed value reports false.
	/// </summary>
	public bool HasItems => _items != null;

	public StringList Concat(StringList other)
	{
		return new StringList(_items.EnsureNotNull().Concat(other._items.EnsureNotNull()).ToArray());
	}

	public StringList Append(string item)
	{
		return new StringList(_items.EnsureNotNull().AppendSlow(item).ToArray());
	}

	public StringList RemoveLast()
	{
		// A default or empty list gives back the default value rather than throwing.
		if (_items == null || _items.Length == 0)
			return default(StringList);

		var items = _items;
		// Array.Resize copies into a new, shorter array, so [a, b, c] gives [a, b] while the
		// original array stays intact.
		Array.Resize(ref items, items.Length - 1);
		return new StringList(items);
	}

	public override string ToString() => string.Join("/", GetItems());
}
