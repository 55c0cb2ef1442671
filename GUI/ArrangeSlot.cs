/*
 * Holds the rectangle a layout element is placed in plus an optional clip, and applies both either
 * to a WPF element through Arrange or to a RenderOnceVisual through its Offset. The clip uses the
 * same coordinates as Bounds and is moved into the element's local space before it is set.
 */
using System.Windows;
using System.Windows.Media;

public struct ArrangeSlot
{
	public readonly Rect Bounds;
	private Rect _clipRect;
	public bool ForceClip;

	public bool HasClip { get { return _clipRect.Width > 0; } }

	public ArrangeSlot(Rect bounds)
	{
		Bounds = bounds;
		ForceClip = false;
		_clipRect = default(Rect);
	}

	/// <summary>
	/// Moves the left edge right by offset and narrows the width to match, carrying the clip and
	/// ForceClip over so the indented slot clips the same way.
	/// </summary>
	public ArrangeSlot Indent(int offset)
	{
		return new ArrangeSlot(new Rect(Bounds.Left + offset, Bounds.Top, Bounds.Width - offset, Bounds.Height)) { _clipRect = _clipRect, ForceClip = ForceClip };
	}

	public void ApplyLayout(UIElement element, LayoutDestination destination)
	{
		// A destination that implements IRectHitFilter and accepts the element skips Arrange, but
		// the clip below is still updated.
		var filter = destination as IRectHitFilter;
		if (filter == null || !filter.Accepts(element, Bounds))
			element.Arrange(Bounds);

		Rect? clip = ComputeClip();
		if (clip == null)
		{
			if (element.Clip != null)
				element.Clip = null;
		}
		else
		{
			// Updating an existing RectangleGeometry in place avoids allocating a new one on every
			// arrange.
			var geometry = element.Clip as RectangleGeometry;
			if (geometry != null)
				geometry.Rect = clip.Value;
			else
				element.Clip = new RectangleGeometry(clip.Value);
		}
	}

	internal void ApplyLayout(RenderOnceVisual visual, LayoutDestination destination)
	{
		visual.Offset = new Vector(Bounds.Left, Bounds.Top);

		Rect? clip = ComputeClip();
		if (clip == null)
		{
			if (visual.Clip != null)
				visual.Clip = null;
		}
		else
		{
			var geometry = visual.Clip as RectangleGeometry;
			if (geometry != null)
				geometry.Rect = clip.Value;
			else
				visual.Clip = new RectangleGeometry(clip.Value);
		}
	}

	/// <summary>
	/// Returns null when no clip is set or, unless ForceClip, when Bounds lies within the clip
	/// horizontally (only left and right are compared). Otherwise the clip is shifted by
	/// -Bounds.Left and -Bounds.Top: Bounds at (100,20), 250 wide, with clip (80,0,200,40) gives
	/// (-20,-20,200,40).
	/// </summary>
	private Rect? ComputeClip()
	{
		if (_clipRect.Width == 0)
			return null;
		if (Bounds.Left >= _clipRect.Left && Bounds.Right <= _clipRect.Right && !ForceClip)
			return null;
		return WpfExtensions.OffsetBy(_clipRect, new Vector(-Bounds.Left, -Bounds.Top));
	}

	public void SetClipRect(Rect clipRect)
	{
		_clipRect = clipRect;
	}
}
