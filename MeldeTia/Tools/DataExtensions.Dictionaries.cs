using System.Collections.Generic;

namespace MeldeTia.Tools
{
	public static partial class DataExtensions
	{
		/// <summary>
		/// The value stored under the key, or the type's default when there is none.
		/// </summary>
		public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
		{
			return dictionary.TryGetValue(key, out TValue value) ? value : default(TValue);
		}
	}
}
