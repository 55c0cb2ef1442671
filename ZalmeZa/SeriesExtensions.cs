/*
 * Provides helpers over an IRowSource that read GetHeight as a row's X and GetOffset as its Y.
 * They search rows assumed ascending in X and step over rows whose X is NaN. FindLastIndexBelow
 * locates where a visible span starts, and GetYRange walks on from there to collect the Y extent.
 */
using System;
using System.Linq;

public static class SeriesExtensions
{
	
	public static SimpleGraphPoint ValueAt(this IRowSource dat, int index)
		=> new SimpleGraphPoint(dat.GetHeight(index), dat.GetOffset(index));

	/// <returns>Index of the next point or -1</returns>
	public static int FindNextValidIndex(this IRowSource dat, int index, int direction, out double y)
	{
		// Any direction that is not positive, zero included, searches backward. The starting row
		// itself is never checked, and y receives the found row's X.
		var step = direction > 0 ? 1 : -1;
		var N = dat.RowCount;
		var i = index + step;

		while (i >= 0 && i < N)
		{
			y = dat.GetHeight(i);
			if (!double.IsNaN(y))
				return i;
			i += step;
		}
		y = double.NaN;
		return -1;
	}

	/// <summary>
	/// Probes startIndex, then +1, -1, +2, -2 and so on within [minIndex, maxIndex], preferring the
	/// higher row at equal distance; only X is tested for NaN.
	/// </summary>
	static bool TryFindClosestValidPointToSpecifiedXIndex(IRowSource source, int startIndex, int minIndex, int maxIndex, out SimpleGraphPoint result, out int resultIndex)
	{
		var iOffset = 0;
		while (true)
		{
			var i = startIndex + iOffset;
			if (i >= minIndex && i <= maxIndex)
			{
				var y = source.GetHeight(i);
				if (!double.IsNaN(y))
				{
					result = new SimpleGraphPoint(y, source.GetOffset(i));
					resultIndex = i;
					return true;
				}
			}
			if (iOffset > 0)
			{
				i = startIndex - iOffset;
				if (i >= minIndex && i <= maxIndex)
				{
					var y = source.GetHeight(i);
					if (!double.IsNaN(y))
					{
						result = new SimpleGraphPoint(y, source.GetOffset(i));
						resultIndex = i;
						return true;
					}
				}
			}
			if (startIndex + iOffset > maxIndex && startIndex - iOffset < minIndex)
				break;
			iOffset++;
		}
		result = default;
		resultIndex = -1;
		return false;
	}
	
	/// <summary>
	/// Example: X values 1, 2, NaN, 4, 5 and target 4.5. The middle row is NaN, so row 3 (X 4) is
	/// probed and kept. Row 4 (X 5) is not below the target, so 3 is returned.
	/// </summary>
	public static int FindLastIndexBelow(this IRowSource source, double targetX)
	{
		var N = source.RowCount;
		if (N == 0)
			return -1;
		var iMin = 0;
		var iMax = N - 1;
		var resultIndex = -1;
		while (iMin <= iMax)
		{
			var iMid = iMin + (iMax - iMin) / 2;
			if (!TryFindClosestValidPointToSpecifiedXIndex(source, iMid, iMin, iMax, out var midPoint, out var midPointIndex))
				break;

			if (midPoint.X < targetX)
			{
				resultIndex = midPointIndex;
				iMin = iMid + 1;
			}
			else
				iMax = iMid - 1;
		}
		return resultIndex;
	}

	/// <summary>
	/// Also counts the Y of the last valid row left of the visible X range and of the first row
	/// past it, so a line crossing an edge is covered. Returns null when nothing is found or all Ys
	/// are equal.
	/// </summary>
	public static Range1D? GetYRange(this IRowSource source, Range1D visibleXRange)
	{
		var min = double.MaxValue;
		var max = double.MinValue;
		var gotValues = false;
		var done = false;
		SimpleGraphPoint? point = null;
		for (var i = Math.Max(0, source.FindLastIndexBelow(visibleXRange.Min)); i < source.RowCount; i++)
		{
			var candidate = source.GetHeight(i);
			if (double.IsNaN(candidate))
				continue;
			if (!done)
			{
				if (candidate < visibleXRange.Min)
				{
					var y = source.GetOffset(i);
					if (double.IsNaN(y))
						continue;
					point = new SimpleGraphPoint(candidate, y);
					continue;
				}
				done = true;
				if (point != null)
				{
					var pt = point.Value;
					if (pt.Y < min)
						min = pt.Y;
					if (pt.Y > max)
						max = pt.Y;
					gotValues = true;
				}
			}
			var point2 = source.GetOffset(i);
			if(double.IsNaN(point2))
				continue;
			if (point2 < min)
				min = point2;
			if (point2 > max)
				max = point2;
			gotValues = true;
			if (candidate > visibleXRange.Max)
				break;
		}
		if (!gotValues || min == max)
			return null;
		return new Range1D(min, max);
	}
}
