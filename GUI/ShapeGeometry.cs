/*
 * Builds outline vertex lists in pixel coordinates for small icon shapes (triangular arrows, block
 * arrows, a plus, an X, a diamond and a tag) and passes them to
 * GeometryFactory.CreatePathGeometry. Each shape fits the box given by its arguments, except that
 * the tag's point takes an absolute y.
 */
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

public static class ShapeGeometry
{
	/// <summary>
	/// Parameters come in top, left, right, bottom order. The tip sits mid-edge on the side named
	/// by dir and the base spans the opposite edge: Top with left 0, right 10, top 0 and bottom 6
	/// gives tip (5,0) and base (0,6) to (10,6). Any other value returns null.
	/// </summary>
	public static PathGeometry CreateArrow(PortableDirection dir, double top, double left, double right, double bottom)
	{
		switch(dir)
		{
			case PortableDirection.Top:
				return GeometryFactory.CreatePathGeometry(true, new Point[] { new Point(left + (right - left) / 2, top), new Point(left, bottom), new Point(right, bottom) });
			case PortableDirection.Bottom:
				return GeometryFactory.CreatePathGeometry(true, new Point[] { new Point(left + (right - left) / 2, bottom), new Point(left, top), new Point(right, top) });
			case PortableDirection.Left:
				return GeometryFactory.CreatePathGeometry(true, new Point[] { new Point(left, top + (bottom - top) / 2), new Point(right, top), new Point(right, bottom) });
			case PortableDirection.Right:
				return GeometryFactory.CreatePathGeometry(true, new Point[] { new Point(right, top + (bottom - top) / 2), new Point(left, top), new Point(left, bottom) });
		}
		return null;
	}
	/// <summary>
	/// Block arrow inside a size-by-size square: a shaft half the square's height from left to the
	/// horizontal centre, then a full-height head out to the tip at the right edge. Size 16 at the
	/// origin gives shaft y 4 to 12, head from x 8 and tip (16,8).
	/// </summary>
	public static PathGeometry CreateRightArrow(double left, double top, double size)
	{
		double halfLength = size / 2;
		double halfWidth = size * 0.5 / 2;
		double vCenter = top + size / 2;
		double topLine = vCenter - halfWidth, bottomLine = vCenter + halfWidth;
		double hCenter = left + halfLength;
		return GeometryFactory.CreatePathGeometry(true, new Point[] {
			new Point(left, topLine), new Point(hCenter, topLine), new Point(hCenter, top),
			new Point(left + size, vCenter), new Point(hCenter, top + size), new Point(hCenter, bottomLine), new Point(left, bottomLine) });
	}
	/// <summary>
	/// Mirror of CreateRightArrow: the shaft runs from the right edge to the centre and the tip
	/// sits at (left, vCenter).
	/// </summary>
	public static PathGeometry CreateLeftArrow(double left, double top, double size)
	{
		double halfLength = size / 2;
		double halfWidth = size * 0.5 / 2;
		double vCenter = top + size / 2;
		double topLine = vCenter - halfWidth, bottomLine = vCenter + halfWidth;
		double hCenter = left + halfLength;
		return GeometryFactory.CreatePathGeometry(true, new Point[] {
			new Point(left + size, topLine), new Point(hCenter, topLine), new Point(hCenter, top),
			new Point(left, vCenter), new Point(hCenter, top + size), new Point(hCenter, bottomLine), new Point(left + size, bottomLine) });
	}
	/// <summary>
	/// Plus sign whose vertical bar is width times ratio wide and whose horizontal bar is height
	/// times ratio tall: a 20 by 20 box with 0.25 gives bars from 7.5 to 12.5 around the centre 10.
	/// Vertices go clockwise from the top-left of the vertical bar.
	/// </summary>
	public static PathGeometry CreateCross(double left, double top, double width, double height, double innerToOuterLineWidthRatio = 0.25)
	{
		double rx = width * innerToOuterLineWidthRatio / 2;
		double ry = height * innerToOuterLineWidthRatio / 2;
		
		double hCenter = left + width / 2;
		double vCenter = top + height / 2;
		return GeometryFactory.CreatePathGeometry(true, new Point[] {
		                      new Point(hCenter - rx, top),
		                      new Point(hCenter + rx, top),
		                      new Point(hCenter + rx, vCenter - ry),
		                      new Point(left + width, vCenter - ry),
		                      new Point(left + width, vCenter + ry),
		                      new Point(hCenter + rx, vCenter + ry),
		                      new Point(hCenter + rx, top + height),
		                      new Point(hCenter - rx, top + height),
		                      new Point(hCenter - rx, vCenter + ry),
		                      new Point(left, vCenter + ry),
		                      new Point(left, vCenter - ry),
		                      new Point(hCenter - rx, vCenter - ry)
		                     });
	}
	
	/// <summary>
	/// Diagonal X whose arm offset comes from width alone (ry equals rx), so height only moves the
	/// corners: 20 by 20 with 0.25 gives rx 2.5, corner points such as (0,2.5) and (2.5,0), and
	/// inner points 2.5 from the centre.
	/// </summary>
	public static PathGeometry CreateStar(double left, double top, double width, double height, double innerToOuterLineWidthRatio = 0.25)
	{
		double rx = width * innerToOuterLineWidthRatio / 2;
		double ry = rx;
		
		double right =  left + width;
		double bottom = top + height;
		
		return GeometryFactory.CreatePathGeometry(
		                      true, new Point[] {
		                      new Point(left, top + ry),
		                      new Point(left + rx, top),
		                      new Point(left + width / 2, top + height / 2 - ry),
		                      new Point(right - rx, top),
		                      new Point(right, top + ry),
		                      new Point(left + width / 2 + rx, top + height / 2),
		                      new Point(right, bottom - ry),
		                      new Point(right - rx, bottom),
		                      new Point(left + width / 2, top + height / 2 + ry),
		                      new Point(left + rx, bottom),
		                      new Point(left, bottom - ry),
		                      new Point(left + width / 2 - rx, top + height / 2)
		                     });
	}

	/// <summary>
	/// Joins the midpoints of the box's four edges, starting at the top.
	/// </summary>
	public static PathGeometry CreateDiamond(double left, double top, double width, double height)
	{
		return GeometryFactory.CreatePathGeometry(true, new Point[] { new Point(left + width / 2, top),
		                                     new Point(left + width, top + height / 2),
		                                     new Point(left + width / 2, top + height),
		                                     new Point(left, top + height / 2) });
	}

	/// <summary>
	/// A body from right to right plus parallelogramWidth, between top and top plus height, with a
	/// point at (left, offset). offset is an absolute y, not added to top, and parallelLeft is the
	/// rightmost x. Left 0, top 0, width 6, parallelogram width 20, height 12 and offset 6 give
	/// point (0,6) and body x 6 to 26.
	/// </summary>
	public static PathGeometry CreateTag(double left, double top, double width, double parallelogramWidth, double height, double offset)
	{
		double right = left + width;
		double parallelLeft = right + parallelogramWidth;
		double parallelBottom = top + height;

	    return GeometryFactory.CreatePathGeometry(true, new Point[] {
	                                         new Point(left, offset), 
	                                         new Point(right, top), 
	                                         new Point(parallelLeft, top), 
	                                         new Point(parallelLeft, parallelBottom), 
	                                         new Point(right, parallelBottom) });
	}
}
