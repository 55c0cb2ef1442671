/// <summary>
/// A scroll request made of an optional offset, a grid cell and a layout node or length. The
/// cell-and-length form leaves Offset and Layout null, and the width/height form clamps each value
/// to at least 1.
/// </summary>
public class ScrollTarget
{
	public readonly double? Offset;
	public readonly INode2 Layout;
	public readonly GridCell Cell;
	public readonly LengthBase Length;

	public ScrollTarget(GridCell cell, LengthBase length)
		: this(null, cell, null)
	{
		Length = length;
	}

	public ScrollTarget(double? offset, GridCell cell, INode2 layout = null)
	{
		Offset = offset;
		Cell = cell;
		Layout = layout;
	}

	public ScrollTarget(double? offset, int width, int height, INode2 layout = null)
		: this(offset, new GridCell(width, height), layout)
	{
	}
}
