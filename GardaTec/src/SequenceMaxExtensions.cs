using System;
using System.Collections.Generic;

/// <summary>
/// The largest value a selector gives over a sequence, or null for an empty sequence (where
/// Enumerable.Max would throw).
/// </summary>
public static class SequenceMaxExtensions
{
	public static int? MaxOrDefault<T>(this IEnumerable<T> items, Func<T, int> selector)
	{
		int? max = null;
		if (items == null)
			return null;
		foreach (var item in items)
		{
			int value = selector(item);
			if (max == null || value > max.Value)
				max = value;
		}
		return max;
	}
}
