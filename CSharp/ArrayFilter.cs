using System;
using System.Collections.Generic;

static class ArrayFilter
{
	/// <summary>
	/// Replaces each run of adjacent items that match the predicate with the one item that wrap
	/// makes of the run; the other items keep their places.
	/// </summary>
	public static T[] WrapAdjacentRuns<T>(T[] items, Func<T, bool> predicate, Func<T[], T> wrap)
	{
		var result = new List<T>();
		var run = new List<T>();
		foreach (var item in items)
		{
			if (predicate(item))
			{
				run.Add(item);
				continue;
			}
			if (run.Count > 0)
				result.Add(wrap(run.ToArray()));
			run.Clear();
			result.Add(item);
		}
		if (run.Count > 0)
			result.Add(wrap(run.ToArray()));
		return result.ToArray();
	}
}
