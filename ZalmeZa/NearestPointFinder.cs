/*
 * Finds, for a position given in data coordinates, the series point nearest on screen and the
 * linearly interpolated series value at x. Compute starts from the index of the previous hit, or
 * from a fresh search, and steps through valid rows towards x until row X crosses x, bracketing x
 * between a left and a right index. Both candidates are converted through the calculator, and the
 * one with the smaller squared screen distance is returned.
 */
using System;

/// <summary>Result of a nearest point search</summary>
public class NearestHit
{
	/// <summary>Index of the point</summary>
	public readonly int Index;
	/// <summary>The point</summary>
	public readonly SimpleGraphPoint Segment;
	/// <summary>Squared distance on screen</summary>
	public readonly double DistanceSquared;

	/// <summary>Construct</summary>
	public NearestHit(int index, SimpleGraphPoint segment, double distanceSquared)
	{
		Index = index;
		Segment = segment;
		DistanceSquared = distanceSquared;
	}
}

/// <summary>Finds the data point closest to a given position</summary>
public class NearestPointFinder : IGeometry
{
	private readonly IRowSource _source;
	/// <summary>
	/// -1 means no previous hit. Each successful search stores its index here, so nearby repeat
	/// queries walk only a few rows.
	/// </summary>
	private int _lastIndex = -1;

	/// <summary>Construct</summary>
	public NearestPointFinder(IRowSource source)
	{
		_source = source;
	}

	/// <summary>Find the nearest point and the interpolated value at <paramref name="x" /></summary>
	public NearestHit Compute(double x, double y, IRateCalculator calculator, out double value)
	{
		value = double.NaN;
		int count = _source.RowCount;
		if (count == 0)
			return null;

		int start = _lastIndex;
		// A remembered index that is now out of range, for example after rows were removed,
		// triggers a fresh search.
		if (start < 0 || start >= count)
			start = SeriesExtensions.FindLastIndexBelow(_source, x);
		if (start < 0 || start >= count)
			return null;

		double currentDelta = _source.GetHeight(start) - x;
		// If the start row's X is at or past x, the walk goes left; otherwise it goes right.
		int step = currentDelta >= 0 ? -1 : 1;
		int left = -1, right = -1;
		int current = start;

		double nextX;
		int next = SeriesExtensions.FindNextValidIndex(_source, start, step, out nextX);
		while (next >= 0 && next < count)
		{
			double nextDelta = nextX - x;
			// A sign change between consecutive valid rows means x lies between them. Example: X
			// values 1, 3, 5, x=4 and start 0 give deltas -3, -1, 1, so left=1 and right=2.
			if ((currentDelta >= 0) != (nextDelta >= 0))
			{
				if (step > 0)
				{
					left = current;
					right = next;
				}
				else
				{
					left = next;
					right = current;
				}
				break;
			}
			current = next;
			currentDelta = nextDelta;
			next = SeriesExtensions.FindNextValidIndex(_source, next, step, out nextX);
		}

		// No crossing was found, so x lies beyond the data, and only the last row reached is used.
		if (left < 0 && right < 0)
		{
			if (step > 0)
				left = current;
			else
				right = current;
		}

		_lastIndex = left >= 0 ? left : right;

		double screenX = calculator.CalculateRate(x, ConnectionState.Disconnected);
		double screenY = calculator.CalculateYield(y, ConnectionState.Disconnected);

		if (left >= 0 && right >= 0)
		{
			SimpleGraphPoint leftPoint = SeriesExtensions.ValueAt(_source, left);
			SimpleGraphPoint rightPoint = SeriesExtensions.ValueAt(_source, right);
			double width = rightPoint.X - leftPoint.X;
			if (width != 0)
				value = leftPoint.Y + (x - leftPoint.X) / width * (rightPoint.Y - leftPoint.Y);
			else
				value = leftPoint.Y;

			double leftDx = calculator.CalculateRate(leftPoint.X, ConnectionState.Disconnected) - screenX;
			double leftDy = calculator.CalculateYield(leftPoint.Y, ConnectionState.Disconnected) - screenY;
			double rightDx = calculator.CalculateRate(rightPoint.X, ConnectionState.Disconnected) - screenX;
			double rightDy = calculator.CalculateYield(rightPoint.Y, ConnectionState.Disconnected) - screenY;
			double leftDistance = leftDx * leftDx + leftDy * leftDy;
			double rightDistance = rightDx * rightDx + rightDy * rightDy;

			// On a tie, the left point wins.
			if (leftDistance <= rightDistance)
				return new NearestHit(left, leftPoint, leftDistance);
			return new NearestHit(right, rightPoint, rightDistance);
		}

		int index = left >= 0 ? left : right;
		SimpleGraphPoint point = SeriesExtensions.ValueAt(_source, index);
		// Beyond the data the value is the edge point's Y and is not extrapolated.
		value = point.Y;
		double dx = calculator.CalculateRate(point.X, ConnectionState.Disconnected) - screenX;
		double dy = calculator.CalculateYield(point.Y, ConnectionState.Disconnected) - screenY;
		return new NearestHit(index, point, dx * dx + dy * dy);
	}
}
