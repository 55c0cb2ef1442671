/*
 * Holds an X range and a Y range as one value, with per-axis union and member-wise equality and
 * hashing. IsNaN is true if either axis is NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public struct DoubleRangeBounds : IEquatable<DoubleRangeBounds>
{
	Range1D _x, _y;

	public DoubleRangeBounds(Range1D x, Range1D y)
	{
		_x = x;
		_y = y;
	}

	public Range1D XRange
	{
		get => _x;
		set => _x = value;
	}

	public Range1D YRange
	{
		get => _y;
		set => _y = value;
	}

	/// <summary>
	/// The first two values form XRange and the last two form YRange.
	/// </summary>
	public DoubleRangeBounds(double x1, double y1, double x2, double y2)
		: this(new Range1D(x1, y1), new Range1D(x2, y2))
	{
	}

	public bool IsNaN => XRange.IsNaN || YRange.IsNaN;

	public static DoubleRangeBounds Union(DoubleRangeBounds a, DoubleRangeBounds b)
	{
		return new DoubleRangeBounds(Range1D.Union(a.XRange, b.XRange), Range1D.Union(a.YRange, b.YRange));
	}

	/// <summary>
	/// The sequence is enumerated once per axis, so a lazy query runs twice.
	/// </summary>
	public static DoubleRangeBounds Union(IEnumerable<DoubleRangeBounds> bounds)
	{
		return new DoubleRangeBounds(
			Range1D.Union(bounds.Select(b => b.XRange)),
			Range1D.Union(bounds.Select(b => b.YRange)));
	}

	/// <summary>
	/// Output has the form TwoDimensionalBounds { X = ..., Y = ..., IsNaN = ... }.
	/// </summary>
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("TwoDimensionalBounds");
		sb.Append(" { ");
		if (PrintMembers(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}

	bool PrintMembers(StringBuilder sb)
	{
		sb.Append("X = ");
		sb.Append(this.XRange.ToString());
		sb.Append(", Y = ");
		sb.Append(this.YRange.ToString());
		sb.Append(", IsNaN = ");
		sb.Append(this.IsNaN.ToString());
		return true;
	}

	public static bool operator !=(DoubleRangeBounds left, DoubleRangeBounds right)
		=> !(left == right);
	public static bool operator ==(DoubleRangeBounds left, DoubleRangeBounds right)
		=> left.Equals(right);
	
	/// <summary>
	/// Hash and equality read the current ranges, which the setters can change, so a value altered
	/// after use as a dictionary key hashes differently.
	/// </summary>
	public override int GetHashCode()
		=> EqualityComparer<Range1D>.Default.GetHashCode(this._x) * -1521134295 + EqualityComparer<Range1D>.Default.GetHashCode(_y);
	public override bool Equals(object? obj)
		=> obj is DoubleRangeBounds && this.Equals((DoubleRangeBounds)obj);


	public bool Equals(DoubleRangeBounds other)
		=> EqualityComparer<Range1D>.Default.Equals(this._x, other._x) && EqualityComparer<Range1D>.Default.Equals(_y, other._y);
	

	public void Deconstruct(out Range1D x, out Range1D y)
	{
		x = this.XRange;
		y = this.YRange;
	}
}
