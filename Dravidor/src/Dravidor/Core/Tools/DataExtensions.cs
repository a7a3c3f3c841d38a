using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.Core.Tools
{
    /// <summary>
    /// Null-tolerant helpers over strings, arrays, sequences and dictionaries.
    /// </summary>
    public static class DataExtensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            if (items == null)
                return true;
            if (items is ICollection<T> c)
                return c.Count == 0;
            return !items.Any();
        }

        /// <summary>True for a string that holds more than whitespace.</summary>
        public static bool IsNonTrivial(this string s) => !string.IsNullOrWhiteSpace(s);

        public static string NullIfEmpty(this string s) => string.IsNullOrEmpty(s) ? null : s;

        public static T[] NullIfEmpty<T>(this T[] items) => items == null || items.Length == 0 ? null : items;

        public static T[] EnsureNotNull<T>(this T[] items) => items ?? Array.Empty<T>();

        public static IEnumerable<T> EnsureNotNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

        public static System.Collections.IEnumerable EnsureNotNull(this System.Collections.IEnumerable items) => items ?? Array.Empty<object>();

        /// <summary>True when both sequences hold the same number of elements and each pair matches.</summary>
        public static bool SequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, bool> matches)
        {
            var a = first.EnsureNotNull().ToList();
            var b = second.EnsureNotNull().ToList();
            return a.Count == b.Count && a.Zip(b, matches).All(x => x);
        }

        public static TOut[] ArraySelect<TIn, TOut>(this IEnumerable<TIn> items, Func<TIn, TOut> selector)
        {
            if (items == null)
                return Array.Empty<TOut>();
            if (items is IList<TIn> list)
            {
                var result = new TOut[list.Count];
                for (int i = 0; i < result.Length; i++)
                    result[i] = selector(list[i]);
                return result;
            }
            return items.Select(selector).ToArray();
        }

        public static T[] ArrayWhere<T>(this IEnumerable<T> items, Func<T, bool> predicate)
            => items?.Where(predicate).ToArray() ?? Array.Empty<T>();

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class
            => items.EnsureNotNull().Where(x => x != null);

        public static T[] WhereNotNullArray<T>(this IEnumerable<T> items) where T : class
            => items.WhereNotNull().ToArray();

        /// <summary>Up to <paramref name="count"/> elements from <paramref name="start"/>, as a new array.</summary>
        public static T[] Slice<T>(this T[] items, int start, int count)
        {
            if (items == null)
                return null;
            start = Math.Min(Math.Max(0, start), items.Length);
            count = Math.Max(0, Math.Min(count, items.Length - start));
            var result = new T[count];
            Array.Copy(items, start, result, 0, count);
            return result;
        }

        public static T[] Slice<T>(this List<T> items, int start, int count) => items?.ToArray().Slice(start, count);

        /// <summary>The element at <paramref name="index"/> of an array of values, or null outside it.</summary>
        public static T? TryGet2<T>(this T[] items, int index) where T : struct
            => items != null && index >= 0 && index < items.Length ? items[index] : null;

        /// <summary>The index of the first element that matches, or null when none does.</summary>
        public static int? IndexOf<T>(this T[] items, Func<T, bool> predicate)
        {
            for (int i = 0; i < (items?.Length ?? 0); i++)
                if (predicate(items[i]))
                    return i;
            return null;
        }

        /// <summary>A new array: the items (none for null) followed by <paramref name="item"/>.</summary>
        public static T[] AppendSlow<T>(this IEnumerable<T> items, T item) => items.EnsureNotNull().Append(item).ToArray();

        public static IEnumerable<T> PrependSlow<T>(this IEnumerable<T> items, T item) => items.EnsureNotNull().Prepend(item);

        /// <summary>The element at <paramref name="index"/>, or the default value outside the list.</summary>
        public static T TryGet<T>(this IList<T> items, int index)
            => items != null && index >= 0 && index < items.Count ? items[index] : default;

        public static TValue TryGet<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
            => dict.GetOrDefault(key);

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
            => dict != null && key != null && dict.TryGetValue(key, out var value) ? value : default;

        public static TValue GetOrInsert<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> factory)
        {
            if (!dict.TryGetValue(key, out var value))
                dict[key] = value = factory(key);
            return value;
        }

        public static TValue GetOrInsertNew<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) where TValue : new()
            => dict.GetOrInsert(key, k => new TValue());

        public static HashSet<T> ToHashSet2<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer = null)
            => new HashSet<T>(items.EnsureNotNull(), comparer);

        public static Dictionary<TKey, TValue[]> ToDictionaryOfArrays<TKey, TValue>(this IEnumerable<IGrouping<TKey, TValue>> groups)
            => groups.ToDictionary(g => g.Key, g => g.ToArray());
    }
}
