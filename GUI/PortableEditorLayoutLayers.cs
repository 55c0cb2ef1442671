/*
 * Visual pieces of an editor line, namely text runs, filled rectangles, wavy underlines and
 * invisible spacers, each measured and then placed by an ArrangeSlot. The visual ones derive from
 * LayoutElementBase, which is its own RenderOnceVisual, so arranging sets its Offset and clip
 * instead of calling WPF Arrange, and each draws in local coordinates. Text runs and spacers also
 * map between pixel positions and column indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using EventHandler = System.EventHandler;

public abstract class LayoutElementBase : RenderOnceVisual, IPresenterHost, ILineLayoutElement
{
	bool _isHidden;
	private readonly LayoutDestination _destination;
	private LayoutMode _layoutKind;

	public abstract System.Windows.Size Measure(System.Windows.Size availableSizeForLayer);

	public bool IsHidden
	{
		get { return _isHidden; }
		set { _isHidden = value; }
	}

	/// <summary>
	/// Exposes the element itself as the visual that ArrangeSlot positions.
	/// </summary>
	public RenderOnceVisual Context { get { return this; }}

	public LayoutDestination Destination { get { return _destination;} }

	public LayoutMode LayoutKind
	{
		get { return _layoutKind; }
		set { _layoutKind = value; }
	}

	public LayoutElementBase(LayoutDestination destination)
	{
		_destination = destination;
	}

	public virtual void ArrangeOnLayer(ILineRenderContext layout, ArrangeSlot arrangeParameters)
	{
		arrangeParameters.ApplyLayout(Context, Destination);
	}
}

public class TextRunElement : LayoutElementBase, IColumnMetrics, IPositioned
{
	private readonly Brush _brush;
	private readonly GlyphRun _drawing;
	private readonly double[] _advanceWidths;
	private readonly System.Windows.Size _renderSize;
	public readonly string Text;

	public int ColumnCount { get { return _advanceWidths.Length; } }
	public System.Windows.Size Extent { get { return _renderSize; } }

	public override string ToString()
	{
		return Text;
	}

	public TextRunElement(GlyphRun drawing, double[] advanceWidths, Brush brush, int height, LayoutDestination destination, string text):base(destination)
	{
		_brush = brush;
		Text = text;
		_advanceWidths = advanceWidths;
		_drawing = drawing;
		// Extent is fixed at construction as total advance width by the given height; Measure
		// returns it whatever space is offered.
		_renderSize = new System.Windows.Size(advanceWidths.Sum(), height);
	}

	public override void Render(System.Windows.Media.DrawingContext drawingContext)
	{
		// Draws at the glyph run's own origin; its place in the line comes from the Offset set
		// while arranging.
		drawingContext.DrawGlyphRun(_brush, _drawing);
	}

	public override System.Windows.Size Measure(System.Windows.Size availableSizeForLayer)
	{
		return Extent;
	}

	/// <summary>
	/// Returns the first column whose midpoint is at or right of the position, so a position snaps
	/// to the nearer boundary: with widths [8,8,8], x 12 gives 1 and x 13 gives 2, and anything
	/// past the last midpoint gives the column count.
	/// </summary>
	public int GetColumnIndex(double horizontalPosition)
	{
		double coord = 0;
		for(int i = 0; i < _advanceWidths.Length; i++)
		{
			if(coord + _advanceWidths[i]/2 >= horizontalPosition)
				return i;
			coord += _advanceWidths[i];
		}
		return _advanceWidths.Length;
	}

	/// <summary>
	/// Sums the widths of the first textCoordinate columns; values past the end give the full
	/// width, and zero or negative give 0.
	/// </summary>
	public double GetColumnOffset(int textCoordinate)
	{
		return _advanceWidths.Take(textCoordinate).Sum();
	}

	/// <summary>
	/// IPositioned reads the visual's Offset, as set by ArrangeSlot.
	/// </summary>
	System.Windows.Vector IPositioned.Offset { get { return Offset; } }
}

public class RectangleElement : LayoutElementBase, ILineLayoutElement
{
	private readonly Brush _brush;
	public readonly Rect Bounds;

	public RectangleElement(LayoutDestination destination, Brush brush, Rect rect) : base(destination)
	{
		_brush = brush;
		Bounds = rect;
	}

	public override System.Windows.Size Measure(System.Windows.Size availableSizeForLayer)
	{
		// Reports size from the origin to the rectangle's far corner, so a left or top margin
		// counts toward the extent.
		return new System.Windows.Size(Bounds.Right, Bounds.Bottom);
	}

	public override void Render(System.Windows.Media.DrawingContext dc)
	{
		dc.DrawRectangle(_brush, null, Bounds);
	}

	public override void ArrangeOnLayer(ILineRenderContext layout, ArrangeSlot arrangeParameters)
	{
		base.ArrangeOnLayer(layout, arrangeParameters);
	}
}

/// <summary>
/// Takes up the width of a number of characters without drawing anything: Context is null, and
/// arranging only records the slot bounds that Offset and Extent report.
/// </summary>
class SpacerElement : IPresenterHost, ILineLayoutElement, IColumnMetrics, IPositioned
{
	private readonly LayoutDestination _destination;
	private readonly int _numberOfCharacters;
	private double _charWidth;
	private Rect _rect;

	public RenderOnceVisual Context { get { return null; } }

	public LayoutMode LayoutKind { get { return LayoutMode.Unset; } }

	public LayoutDestination Destination { get { return _destination; } }

	public int ColumnCount { get { return _numberOfCharacters; } }

	public System.Windows.Vector Offset { get { return new System.Windows.Vector(_rect.Left, _rect.Top); } }

	public System.Windows.Size Extent { get { return _rect.Size; } }

	public SpacerElement(LayoutDestination destination, int numberOfCharacters, double charWidth)
	{
		_destination = destination;
		_charWidth = charWidth;
		_numberOfCharacters = numberOfCharacters;
	}

	public void ArrangeOnLayer(ILineRenderContext layout, ArrangeSlot arrangeParameters)
	{
		_rect = arrangeParameters.Bounds;
	}

	public System.Windows.Size Measure(System.Windows.Size availableSizeForLayer)
	{
		// Width is character width times count; height takes whatever the layer offers.
		return new System.Windows.Size(_charWidth * ColumnCount, availableSizeForLayer.Height);
	}

	/// <summary>
	/// Treats the whole spacer as one unit: any coordinate above 0 maps to its full width, although
	/// ColumnCount reports the character count.
	/// </summary>
	public double GetColumnOffset(int textCoordinate)
	{
		if (textCoordinate > 0)
			return _charWidth * ColumnCount;
		return 0;
	}

	public int GetColumnIndex(double horizontalPosition)
	{
		// Positions past the halfway point map to 1: with 4 characters of 7 pixels the split is at
		// 14, so 14 gives 0 and 15 gives 1.
		if(horizontalPosition > _charWidth * ColumnCount / 2)
			return 1;
		return 0;
	}
}

public class WavyUnderlineElement : LayoutElementBase, ILineLayoutElement
{
	private readonly int _lineHeight;
	private readonly int _waveLength;
	private readonly int _lineThickness;
	private readonly int _extraHeight;
	private readonly WaveSpan[] _spans;

	public WavyUnderlineElement(LayoutDestination destination, int lineHeight, IEnumerable<WaveSpan> spans, int waveLength, int lineThickness, int extraHeight) : base(destination)
	{
		_lineHeight = lineHeight;
		_waveLength = waveLength;
		_lineThickness = lineThickness;
		_extraHeight = extraHeight;
		_spans = spans.ToArray();
		LayoutKind = LayoutMode.Stretch;
	}

	public override System.Windows.Size Measure(System.Windows.Size availableSizeForLayer)
	{
		// Width comes from the last span's EndX only (0 with no spans), and height adds
		// extraHeight below the line.
		return new System.Windows.Size(_spans.LastOrDefault().EndX, _lineHeight + _extraHeight);
	}

	public override void Render(System.Windows.Media.DrawingContext drawingContext)
	{
		foreach (var line in _spans)
		{
			// Spans without a stroke or without positive width draw nothing.
			if(line.Stroke == null || line.EndX <= line.StartX)
				continue;
			var pen = new System.Windows.Media.Pen(line.Stroke, 1);
			try
			{
				// Clipping to the span's own columns trims the last wave segment, which the loop
				// lets run past EndX.
				var clip = new Rect(line.StartX, 0, line.EndX - line.StartX, _lineHeight + _extraHeight);
				
				drawingContext.PushClip(new System.Windows.Media.RectangleGeometry(clip));
				var sections = new List<PathSegment>();
				int absoluteLineHeight = _lineHeight + _extraHeight;
				// The wave alternates between the bottom (lineHeight + extraHeight) and a level
				// lineThickness above it: with 16, 3 and 2 that is y 18 and y 15.
				int lowLinePosition = _lineHeight - _lineThickness + _extraHeight;
				bool isDown = false;
				// The integer division happens before conversion, so a wave length of 5 gives 2,
				// not 2.5.
				double halfWidth = _waveLength / 2;

				// Each step adds one Bezier segment a wave length wide in the opposite direction,
				// until a segment ends beyond EndX; the wave length has to be positive for x to
				// get there.
				for(int x = line.StartX + _waveLength; ; x += _waveLength)
				{
					double y = isDown ? absoluteLineHeight : lowLinePosition;
					sections.Add(new BezierSegment()
					{
						Point1 = new Point(x - _waveLength + halfWidth, isDown ? lowLinePosition : absoluteLineHeight),
						Point2 = new Point(x - halfWidth, y),
						Point3 = new Point(x, y),
						IsStroked = true
					});
					if (x > line.EndX)
						break;
					isDown = !isDown;
				}

				var geo = new System.Windows.Media.PathGeometry();
				geo.Figures.Add(new System.Windows.Media.PathFigure()
				{
					StartPoint = new Point(line.StartX, absoluteLineHeight),
					Segments = new PathSegmentCollection(sections),
					IsClosed = false
				});

				drawingContext.DrawGeometry(null, pen, geo);
			}
			finally
			{
				// Removes this span's clip before the next span pushes its own.
				drawingContext.Pop();
			}
		}
	}

	public override void ArrangeOnLayer(ILineRenderContext layout, ArrangeSlot arrangeParameters)
	{
		base.ArrangeOnLayer(layout, arrangeParameters);
	}

	public bool SpansEqual(List<WaveSpan> positions)
	{
		// Compares spans in order with the struct's default field-by-field equality.
		return _spans.SequenceEqual(positions);
	}

	public struct WaveSpan
	{
		public readonly int StartX;
		public readonly int EndX;
		public readonly Brush Stroke;

		public WaveSpan(int startX, int endX, Brush stroke)
		{
			StartX = startX;
			EndX = endX;
			Stroke = stroke;
		}
	}
}
