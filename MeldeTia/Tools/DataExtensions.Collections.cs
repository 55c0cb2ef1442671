using System;
using System.Collections.Generic;

namespace MeldeTia.Tools
{
	public static partial class DataExtensions
	{
		/// <summary>
		/// The item at index, or the default value when the list is null or the index is outside it.
		/// </summary>
		public static T TryGet<T>(this IList<T> list, int index)
		{
			if (list == null || index < 0 || index >= list.Count)
				return default(T);
			return list[index];
		}

		/// <summary>
		/// The value under key; a missing key gets a new value, which is stored and returned.
		/// </summary>
		public static TValue GetOrInsertNew<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
		{
			TValue value;
			if (!dictionary.TryGetValue(key, out value))
				dictionary[key] = value = new TValue();
			return value;
		}

		/// <summary>
		/// The value under key; for a missing key, factory makes the value from the key, and it is
		/// stored and returned.
		/// </summary>
		public static TValue GetOrInsert<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> factory)
		{
			TValue value;
			if (!dictionary.TryGetValue(key, out value))
				dictionary[key] = value = factory(key);
			return value;
		}

		public static bool IsNullOrEmpty<T>(ICollection<T> items)
		{
			return items == null || items.Count == 0;
		}

		/// <summary>
		/// The index of the first value at or after start, looking at no more than maxCount items;
		/// -1 when there is none.
		/// </summary>
		public static int IndexOf<T>(this T[] array, T value, int start, int maxCount)
		{
			var comparer = EqualityComparer<T>.Default;
			long end = Math.Min((long)start + maxCount, array.Length);
			for (int i = start; i < end; i++)
				if (comparer.Equals(array[i], value))
					return i;
			return -1;
		}

		/// <summary>
		/// The index of the first item that matches; -1 when none does.
		/// </summary>
		public static int IndexOfArray<T>(this T[] array, Func<T, bool> predicate)
		{
			for (int i = 0; i < array.Length; i++)
				if (predicate(array[i]))
					return i;
			return -1;
		}

		/// <summary>
		/// The item at index, or null when the array is null or the index is outside it.
		/// </summary>
		public static T? TryGet2<T>(this T[] array, int index) where T : struct
		{
			if (array == null || index < 0 || index >= array.Length)
				return null;
			return array[index];
		}

		/// <summary>
		/// The items with one more in front.
		/// </summary>
		public static IEnumerable<T> PrependSlow<T>(this IEnumerable<T> items, T first)
		{
			yield return first;
			if (items != null)
				foreach (var item in items)
					yield return item;
		}

		/// <summary>
		/// The items with one more at the end.
		/// </summary>
		public static IEnumerable<T> AppendSlow<T>(this IEnumerable<T> items, T last)
		{
			if (items != null)
				foreach (var item in items)
					yield return item;
			yield return last;
		}

		public static T[] WhereNotNullArray<T>(this IEnumerable<T> items) where T : class
		{
			var result = new List<T>();
			foreach (var item in WhereNotNull(items))
				result.Add(item);
			return result.ToArray();
		}

		public static T[] ArrayWhere<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			var result = new List<T>();
			if (items != null)
				foreach (var item in items)
					if (predicate(item))
						result.Add(item);
			return result.ToArray();
		}

		/// <summary>
		/// A dictionary of the items by key; an item whose key came before replaces the earlier one.
		/// </summary>
		public static Dictionary<TKey, TValue> ToOverridingDictionary<TKey, TValue>(this IEnumerable<TValue> items, Func<TValue, TKey> keySelector, IEqualityComparer<TKey> comparer = null)
		{
			return ToOverridingDictionary(items, keySelector, item => item, comparer);
		}

		public static Dictionary<TKey, TValue> ToOverridingDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> items, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector, IEqualityComparer<TKey> comparer = null)
		{
			var result = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
			if (items != null)
				foreach (var item in items)
					result[keySelector(item)] = valueSelector(item);
			return result;
		}

		public static string NullIfEmpty(this string text)
		{
			return string.IsNullOrEmpty(text) ? null : text;
		}

		/// <summary>
		/// The items of a non-generic collection, such as an XmlNodeList; none when it is null.
		/// </summary>
		public static IEnumerable<object> EnsureNotNull(this System.Collections.IEnumerable items)
		{
			if (items == null)
				yield break;
			foreach (var item in items)
				yield return item;
		}

		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class
		{
			if (items == null)
				yield break;
			foreach (var item in items)
				if (item != null)
					yield return item;
		}
	}
}
