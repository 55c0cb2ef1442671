/*
 * Builds straight-line WPF path geometry from a list of points.
 */
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;

public class GeometryFactory
{
	public static PathFigure CreatePathFigure(bool isClosed, params Point[] src)
	{
		// Null or empty input gives null; a single point gives a figure with no segments.
		if(DataExtensions.IsNullOrEmpty(src))
			return null;
		// n points make n-1 line segments. For example, three points start at p0 and draw lines to
		// p1 and p2, and isClosed adds the line back to p0.
		var segs = new LineSegment[src.Length - 1];
		for(int i = 1; i < src.Length; i++)
			segs[i - 1] = new LineSegment { Point = src[i], IsStroked = true };
		return new PathFigure { StartPoint = src[0], Segments = new PathSegmentCollection(segs), IsClosed = isClosed };
	}

	public static PathGeometry CreatePathGeometry(bool isClosed, params Point[] src)
	{
		var fig = CreatePathFigure(isClosed, src);
		if(fig == null)
			return null;
		return new PathGeometry { Figures = { fig } };
	}

	/// <summary>
	/// Rect is a struct, so ref is needed for the change to reach the caller's copy.
	/// </summary>
	public static void SetRectX(ref Rect r, double x) => r.X = x;
	public static void SetRectY(ref Rect r, double y) => r.Y = y;
}
