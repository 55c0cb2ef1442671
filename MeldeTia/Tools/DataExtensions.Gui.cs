using System.Collections.Generic;
using System.Linq;

namespace MeldeTia.Tools
{
	/// <summary>
	/// The sequence helpers that part 008 uses.
	/// </summary>
	public static partial class DataExtensions
	{
		public static IEnumerable<T> EnsureNotNull<T>(this IEnumerable<T> items)
		{
			return items ?? Enumerable.Empty<T>();
		}
	}
}
