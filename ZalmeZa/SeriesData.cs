/*
 * Holds a named list of points and keeps running minimum and maximum bounds of their X and Y as
 * points are added. GetRow reports those bounds, with the X range cut to a window when one is set.
 * Every change raises RowChanged with a null argument and -1.
 */
using System;
using System.Collections.Generic;

public class SeriesData : IHasName, IRowSource
{
    private readonly string name;

    public string Name
    {
        get { return name; }
    }

    /// <summary>
    /// Kept in the order added and never sorted, so callers that walk heights in order depend on
    /// points arriving in ascending X.
    /// </summary>
    private List<SimpleGraphPoint> points = new List<SimpleGraphPoint>();
    private DoubleRangeBounds bounds = new DoubleRangeBounds(double.NaN, double.NaN, double.NaN, double.NaN);
    private Range1D window = new Range1D(double.NaN, double.NaN);

    public SeriesData(string name)
    {
        this.name = name;
    }

    public int RowCount
    {
        get { return points.Count; }
    }

    public event EventHandler<ChangeEventArgs> RowChanged;

    public DoubleRangeBounds GetRow()
    {
        if (window.IsNaN)
        {
            return bounds;
        }

        return new DoubleRangeBounds(Range1D.Intersect(bounds.XRange, window), bounds.YRange);
    }

    public SimpleGraphPoint GetPoint(int index)
    {
        return points[index];
    }

    public double GetHeight(int index)
    {
        return points[index].X;
    }

    public double GetOffset(int index)
    {
        return points[index].Y;
    }

    public void Clear()
    {
        points.Clear();
        // The window is left as it was.
        bounds = new DoubleRangeBounds(double.NaN, double.NaN, double.NaN, double.NaN);
        if (RowChanged != null)
            RowChanged(this, new ChangeEventArgs(null, -1));
    }

    public void AddPoints(IEnumerable<SimpleGraphPoint> newPoints)
    {
        foreach (SimpleGraphPoint point in newPoints)
        {
            bool wasEmpty = points.Count == 0;
            points.Add(point);
            DoubleRangeBounds pointBounds = new DoubleRangeBounds(point.X, point.X, point.Y, point.Y);
            // The first point replaces the all-NaN bounds instead of being unioned with them.
            // After that each point widens the bounds, which only shrink again on Clear.
            if (wasEmpty && bounds.IsNaN)
            {
                bounds = pointBounds;
            }
            else
            {
                bounds = DoubleRangeBounds.Union(bounds, pointBounds);
            }
        }

        // Raised once per call, after all points are added, even when newPoints is empty.
        if (RowChanged != null)
            RowChanged(this, new ChangeEventArgs(null, -1));
    }

    public void SetWindow(double start, double end)
    {
        window = new Range1D(start, end);
        if (RowChanged != null)
            RowChanged(this, new ChangeEventArgs(null, -1));
    }
}
