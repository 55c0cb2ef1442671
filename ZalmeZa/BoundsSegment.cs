using System;
using System.Linq;
using System.Windows;

/// <summary>2D points collection</summary>
public struct BoundsSegment
{
	/// <summary>Left and right X coordinates</summary>
	public double X1, X2;

	/// <summary>Values at the left and right points</summary>
	public double Y1, Y2;

	/// <summary>Lowest and highest values</summary>
	public double MinY, MaxY;

	/// <summary>Direction of transition</summary>
	public LogLevel Trend;

	/// <summary>True if the segment covers a range rather than a single point</summary>
	public bool IsRange { get { return X1 != X2 || Y1 != Y2; } }

	/// <summary>True if contains invalid data (not a number)</summary>
	public bool HasNaN { get { return double.IsNaN(X1) || double.IsNaN(MinY) || double.IsNaN(MaxY); } }

	/// <summary>Construct</summary>
	public BoundsSegment(double x1, double x2, double y1, double y2, LogLevel trend)
	{
		// MinY and MaxY are taken from the two end values only, and the merger widens them later.
		X1 = x1; X2 = x2; Y1 = y1; Y2 = y2; MinY = Math.Min(y1, y2); MaxY = Math.Max(y1, y2);
		Trend = trend;
	}

	/// <summary>Construct from single point</summary>
	public BoundsSegment(double x, double y) : this(x, x, y, y, LogLevel.Error) { }

	/// <summary>Human-readable description</summary>
	public override string ToString()
	{
		if (!IsRange)
			return string.Format("X={0:f2}, Y={1:f2}", X1, MinY);
		else
			return string.Format("X={0:f2}..{1:f2}, Y={2:f2}->{3:f2} ({4})", X1, X2, Y1, Y2, Trend);
	}

	/// <summary>Combine two transition directions</summary>
	public static LogLevel CombineTrend(LogLevel a, LogLevel b)
	{
		// Trace wins over everything, Error is neutral and gives way to the other side, and two
		// differing directions become Trace.
		if (a == LogLevel.Trace || b == LogLevel.Trace)
			return LogLevel.Trace;
		if (a == LogLevel.Error)
			return b;
		if (b == LogLevel.Error)
			return a;
		if (a == b)
			return a;
		return LogLevel.Trace;
	}

	/// <summary>Points collection with NaN value</summary>
	public static readonly BoundsSegment NaN = new BoundsSegment(double.NaN, double.NaN, double.NaN, double.NaN, LogLevel.Trace);
}

/// <summary>	Merges consecutive points into segments. A segment can be:
///	- a valid point, where X1 == X2 and Y1 == Y2;
///	- an invalid point, containing NaN values;
/// - a range of points, where X1 is the left point, X2 is the right point, Y1 is the value
///		at the left point, Y2 is the value at the right point, and the transition may go any direction.
///
/// 	Points are merged until the horizontal span exceeds the jump threshold or validity changes.</summary> 
public struct SegmentMerger
{
	double _jumpThreshold;
	System.Nullable<BoundsSegment> _acc;

	/// <summary>Construct</summary>
	public SegmentMerger(double jumpThreshold) { _jumpThreshold = jumpThreshold; _acc = null; }

	/// <summary>Add point</summary>
	public System.Nullable<BoundsSegment> AddSample(double x, double y) { return AddSegment(new BoundsSegment(x, y)); }

	/// <summary>Add segment</summary>
	public System.Nullable<BoundsSegment> AddSegment(BoundsSegment val)
	{
		if (_acc == null)
		{
			_acc = new System.Nullable<BoundsSegment>(val);
			return null;
		}
		var a = _acc.Value;

		bool newIsNaN = val.HasNaN, accIsNaN = a.HasNaN;
		// A change between valid and NaN data always closes the current segment, so gaps are never
		// merged into valid data.
		if (accIsNaN != newIsNaN)
		{
			_acc = new System.Nullable<BoundsSegment>(val);
			return new System.Nullable<BoundsSegment>(a);
		}
		// Consecutive NaN segments fold into the first one, which keeps its X values.
		if (newIsNaN)
			return null;

		// The span is measured from the accumulated start to the new end. Example: with threshold
		// 5, a start at X=0 and a new X2 of 6 closes the segment.
		if (val.X2 - a.X1 > _jumpThreshold)
		{
			_acc = new System.Nullable<BoundsSegment>(val);
			return new System.Nullable<BoundsSegment>(a);
		}

		LogLevel accDirection = a.Trend, dataDirection;
		// The direction compares the new start value with the previous end value, then combines it
		// with both the accumulated trend and the incoming segment's own trend.
		if (val.Y1 > a.Y2)
			dataDirection = LogLevel.Debug;
		else if (val.Y1 < a.Y2)
			dataDirection = LogLevel.Info;
		else
			dataDirection = LogLevel.Error;

		var combinedDirection = BoundsSegment.CombineTrend(accDirection, dataDirection);
		combinedDirection = BoundsSegment.CombineTrend(combinedDirection, val.Trend);

		a.X2 = val.X2;
		a.Y2 = val.Y2;
		a.MinY = Math.Min(a.MinY, val.MinY);
		a.MaxY = Math.Max(a.MaxY, val.MaxY);
		a.Trend = combinedDirection;
		_acc = new System.Nullable<BoundsSegment>(a);
		return null;
	}

	/// <summary>Retrieve the accumulated data</summary>
	public System.Nullable<BoundsSegment> GetPending() { return _acc; }
}
