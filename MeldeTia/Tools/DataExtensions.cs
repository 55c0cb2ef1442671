using System;
using System.Collections.Generic;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Array helpers; partial, so that each part adds the helpers it uses.
	/// </summary>
	public static partial class DataExtensions
	{
		public static T[] EnsureNotNull<T>(this T[] array)
		{
			return array ?? new T[0];
		}

		public static bool IsNullOrEmpty<T>(T[] array)
		{
			return array == null || array.Length == 0;
		}

		public static T[] NullIfEmpty<T>(this T[] array)
		{
			return array == null || array.Length == 0 ? null : array;
		}

		/// <summary>
		/// Null for a null sequence.
		/// </summary>
		public static TOut[] ArraySelect<TIn, TOut>(this IEnumerable<TIn> items, Func<TIn, TOut> selector)
		{
			if (items == null)
				return null;
			List<TOut> result = new List<TOut>();
			foreach (TIn item in items)
				result.Add(selector(item));
			return result.ToArray();
		}
	}
}
