using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Bounds of 1-dimensional object</summary>
public struct Range1D : IEquatable<Range1D>
{
	double _min, _max;
	/// <summary>Construct bounds</summary>
	public Range1D(double min, double max)
	{
		_min = min;
		_max = max;
		// Size is computed once here; setting Min or Max later does not update it, so Size,
		// equality and MoveTo keep the width from construction.
		Size = max - min;
	}

	/// <summary>start</summary>
	public double Min { get { return _min; } set { _min = value; } }

	/// <summary>end</summary>
	public double Max { get { return _max; } set { _max = value; } }

	/// <summary>Size</summary>
	public double Size;

	/// <summary>True if bounds are NaN</summary>
	public bool IsNaN { get { return double.IsNaN(Min) || double.IsNaN(Max); } }

	/// <summary>Check if value lies within bounds</summary>
	public bool Contains(double value) { return value >= Min && value <= Max; }

	/// <summary>Shift bounds while keeping the size</summary>
	public Range1D MoveTo(double stx) { return new Range1D(stx, stx + Size); }

	/// <summary>Get combined bounds for <paramref name="a" /> and <paramref name="b" /></summary>
	public static Range1D Union(Range1D a, Range1D b)
	{
		// Example: (1..3) and (2..5) give 1..5; a NaN bound in either input makes Math.Min or
		// Math.Max return NaN.
		return new Range1D(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
	}

	/// <summary>Get the common part of <paramref name="a" /> and <paramref name="b" />; Min exceeds Max when they do not overlap</summary>
	public static Range1D Intersect(Range1D a, Range1D b)
	{
		return new Range1D(Math.Max(a.Min, b.Min), Math.Min(a.Max, b.Max));
	}

	/// <summary>Get combined bounds for bounds collection</summary>
	public static Range1D Union(IEnumerable<Range1D> bounds)
	{
		// Starts as NaN so the first bound that is not NaN sets both ends; if every bound is NaN
		// or the collection is empty, the result is a NaN range.
		double min = double.NaN, max = double.NaN;
		foreach (var b in bounds)
			if (!b.IsNaN)
			{
				if (double.IsNaN(min) || b.Min < min)
					min = b.Min;
				if (double.IsNaN(max) || b.Max > max)
					max = b.Max;
			}
		return new Range1D(min, max);
	}

	/// <summary>Debug print</summary>
	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("SingleDimensionalBounds");
		sb.Append(" { ");
		if (PrintMembers(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}

	///<summary>Prints members to a StringBuilder, used by ToString()</summary>
	private bool PrintMembers(System.Text.StringBuilder stringBuilder)
	{
		stringBuilder.Append("Min = ");
		stringBuilder.Append(Min.ToString());
		stringBuilder.Append(", Max = ");
		stringBuilder.Append(Max.ToString());
		stringBuilder.Append(", Size = ");
		stringBuilder.Append(Size.ToString());
		stringBuilder.Append(", IsNaN = ");
		stringBuilder.Append(IsNaN.ToString());
		return true;
	}

#pragma warning disable 1591 // "Missing XML comment" is disabled because these members are not designed for public access
#pragma warning disable 1573

	/// <summary>
	/// Equality also compares Size, so two ranges with the same Min and Max can differ if one had
	/// Min or Max changed after construction.
	/// </summary>
	public static bool operator !=(Range1D left, Range1D right) { return !(left == right); }

	public static bool operator ==(Range1D left, Range1D right) { return left.Equals(right); }

	public override int GetHashCode()
	{
		return ((((((EqualityComparer<double>.Default.GetHashCode(_min) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(_max)) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(Size))));
	}

	public override bool Equals(object obj)
	{
		return (((((obj is Range1D) && Equals((Range1D)obj)))));
	}

	public bool Equals(Range1D obj)
	{
		return (((EqualityComparer<double>.Default.Equals(_min, obj._min) && EqualityComparer<double>.Default.Equals(_max, obj._max)) && EqualityComparer<double>.Default.Equals(Size, obj.Size)));
	}

	public void Deconstruct(out double minBound, out double maxBound)
	{
		minBound = Min;
		maxBound = Max;
	}
#pragma warning restore 1573, 1591
}
