/*
 * Holds a mutable pair of doubles, X and Y, with member-wise equality and hashing, deconstruction
 * and a ToString of the form SimpleGraphPoint { X = ..., Y = ... }.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Collections;

public struct SimpleGraphPoint : IEquatable<SimpleGraphPoint>
{
	double _x, _y;

	public SimpleGraphPoint(double x, double y)
	{
		_x = x;
		_y = y;
	}

	public double X
	{
		get => _x;
		set => _x = value;
	}

	public double Y
	{
		get => _y;
		set => _y = value;
	}

	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("SimpleGraphPoint");
		sb.Append(" { ");
		if (PrintMembers(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}

	readonly bool PrintMembers(StringBuilder sb)
	{
		sb.Append("X = ");
		sb.Append(this.X.ToString());
		sb.Append(", Y = ");
		sb.Append(this.Y.ToString());
		return true;
	}

	public static bool operator !=(SimpleGraphPoint left, SimpleGraphPoint right)
		=> !(left == right);
	public static bool operator ==(SimpleGraphPoint left, SimpleGraphPoint right)
		=> left.Equals(right);

	/// <summary>
	/// Multiplies X's hash by -1521134295 and adds Y's, so swapping X and Y generally changes the
	/// hash.
	/// </summary>
	public override int GetHashCode()
		=> EqualityComparer<double>.Default.GetHashCode(this._x) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_y);
	public override bool Equals(object? obj)
		=> obj is SimpleGraphPoint && this.Equals((SimpleGraphPoint)obj);


	/// <summary>
	/// double.Equals treats NaN as equal to NaN, so points with NaN in the same coordinate compare
	/// equal when the other coordinate matches, and == follows this.
	/// </summary>
	public bool Equals(SimpleGraphPoint other)
		=> EqualityComparer<double>.Default.Equals(this._x, other._x) && EqualityComparer<double>.Default.Equals(_y, other._y);


	public void Deconstruct(out double x, out double y)
	{
		x = this.X;
		y = this.Y;
	}
}
