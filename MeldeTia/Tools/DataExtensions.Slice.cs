using System;
using System.Collections.Generic;

namespace MeldeTia.Tools
{
	public static partial class DataExtensions
	{
		/// <summary>
		/// A copy of count items from start on.
		/// </summary>
		public static T[] Slice<T>(this IList<T> list, int start, int count)
		{
			T[] result = new T[count];
			for (int i = 0; i < count; i++)
				result[i] = list[start + i];
			return result;
		}
	}
}
