using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MeldeTia.Tools
{
	public static partial class DataExtensions
	{
		/// <summary>
		/// The one item of the sequence, or the default when it holds none or more than one.
		/// </summary>
		public static T SingleOrDefaultNoThrow<T>(this IEnumerable<T> items)
		{
			T found = default(T);
			int count = 0;
			foreach (var item in items)
			{
				if (++count > 1)
					return default(T);
				found = item;
			}
			return found;
		}

		/// <summary>
		/// The index of the first item that matches, or null when none does.
		/// </summary>
		public static int? IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			int index = 0;
			foreach (var item in items)
			{
				if (predicate(item))
					return index;
				index++;
			}
			return null;
		}

		public static HashSet<T> ToHashSet2<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer = null)
		{
			return new HashSet<T>(items, comparer ?? EqualityComparer<T>.Default);
		}

		/// <summary>
		/// True when the text holds more than white space.
		/// </summary>
		public static bool IsNonTrivial(this string text)
		{
			return !string.IsNullOrWhiteSpace(text);
		}

		/// <summary>
		/// The index of the last item of a sorted array that compares less than or equal to the key,
		/// or -1 when the key sorts before all of them.
		/// </summary>
		public static int BinarySearchForLowerBound<T, TKey>(this T[] items, TKey key, Func<T, TKey, int> compare)
		{
			int low = 0, high = items.Length - 1, found = -1;
			while (low <= high)
			{
				int mid = low + (high - low) / 2;
				if (compare(items[mid], key) <= 0)
				{
					found = mid;
					low = mid + 1;
				}
				else
					high = mid - 1;
			}
			return found;
		}

		/// <summary>
		/// Windows-style %NAME% references become ${NAME}, which a Unix shell expands.
		/// </summary>
		public static string MakeHostAgnosticShellCommandLine(this string value)
		{
			if (value == null)
				return null;
			return Regex.Replace(value, @"%([A-Za-z_][A-Za-z0-9_]*)%", "${$1}");
		}
	}
}
