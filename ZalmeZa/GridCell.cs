/*
 * A cell size of at least one in each direction, used to round lengths down to whole multiples of
 * its area.
 */
using System;
using System.Linq;

public struct GridCell
{
	public readonly int Width;
	public readonly int Height;
	public int Area => Width * Height;

	public GridCell(int width, int height)
	{
		// Clamping small inputs to 1 keeps Area positive for Align's division.
		Width = Math.Max(1, width);
		Height = Math.Max(1, height);
	}

	public long Align(long length)
	{
		var area = Area;
		// Integer division drops the remainder: a 2x3 cell aligns 20 to 18, and -7 to -6.
		return ((length / area) * area);
	}

	public ulong Align(ulong length)
	{
		var area = (uint)Area;
		return ((length / area) * area);
	}
	public static bool operator ==(GridCell a, GridCell b) => a.Width == b.Width && a.Height == b.Height;
	public static bool operator !=(GridCell a, GridCell b) => !(a == b);
	public override bool Equals(object obj)
	{
		if (obj is GridCell)
		{
			GridCell d = (GridCell)obj;
			return this == d;
		}

		return false;
	}

	public override int GetHashCode() => Width << 2 ^ Height;
}
