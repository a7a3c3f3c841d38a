using System;
using System.Collections.Generic;
using System.Xml;

namespace Dravidor.Core.Tools
{
	public static class CollectionExtensions
	{
		/// <summary>
		/// A dictionary of the items by key, where a later item with the same key replaces an
		/// earlier one.
		/// </summary>
		public static Dictionary<TKey, T> ToOverridingDictionary<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector)
		{
			var result = new Dictionary<TKey, T>();
			foreach (var item in items)
				result[keySelector(item)] = item;
			return result;
		}

		/// <summary>The same with a comparer of the keys (null for the default); no items (null) give an empty dictionary.</summary>
		public static Dictionary<TKey, T> ToOverridingDictionary<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer)
			=> items.ToOverridingDictionary(keySelector, item => item, comparer);

		/// <summary>A dictionary of values made from the items, by key; a later item with the same key replaces an earlier one.</summary>
		public static Dictionary<TKey, TValue> ToOverridingDictionary<T, TKey, TValue>(this IEnumerable<T> items, Func<T, TKey> keySelector, Func<T, TValue> valueSelector, IEqualityComparer<TKey> comparer)
		{
			var result = new Dictionary<TKey, TValue>(comparer);
			foreach (var item in items ?? Array.Empty<T>())
				result[keySelector(item)] = valueSelector(item);
			return result;
		}

		/// <summary>
		/// The value of the attribute, if the element has it.
		/// </summary>
		public static bool TryGetAttribute(this XmlElement element, string name, out string value)
		{
			var attribute = element.GetAttributeNode(name);
			value = attribute?.Value;
			return attribute != null;
		}
	}
}
