/*
 * Small building blocks for the editor views: a popup host that wraps a Grid, a solid edge-docked
 * strip, the overlay mark and style structs drawn by the scroll bar, and the event arguments for
 * scroll changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

public class EditorHostAdapter : IPopupHost
{
	private readonly Grid _Parent;

	public EditorHostAdapter(Grid parent)
	{
		_Parent = parent;
	}

	public void AttachPopup(System.Windows.Controls.Primitives.Popup popup)
	{
	}

	public event EventHandler<KeyboardEventArgs> PreviewPortableKeyboardEvent;

	public FrameworkElement HostElement { get { return _Parent; } }
}

/// <summary>
/// A simple coloured rectangle.
/// </summary>
public class PortableEdgeBorder : Dravidor.GUI.Portable.Abstractions.PortableSimpleControl, IEdgeDockedControl
{
	Brush _Color;
	PortableDirection _Edge;
	readonly int _Size;

	public PortableDirection Edge
	{
		get { return _Edge; }
		private set { _Edge = value; }
	}

	public FrameworkElement Control
	{
		get { return this; }
	}
	public int Order
	{
		get { return 0; }
	}

	/// <summary>
	/// The fixed thickness goes to Width for left and right edges and to Height for the others.
	/// MeasureOverride asks for the same thickness and takes the full constraint along the edge.
	/// </summary>
	public PortableEdgeBorder(Brush color, PortableDirection edge, int size)
	{
		_Color = color;
		Edge = edge;
		_Size = size;
		if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
			this.Width = _Size;
		else
			this.Height = _Size;
	}

	protected override Size MeasureOverride(Size constraint)
	{
		if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
			return new Size(_Size, constraint.Height);
		else
			return new Size(constraint.Width, _Size);
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		Rect bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
		drawingContext.DrawRectangle(_Color, null, bounds);
	}

	public override string ToString()
	{
		return string.Format("{0} ({1})", _Color, Edge);
	}
}

/// <summary>
/// SecondaryFill is the only field that can be set after construction; the scroll bar uses it for
/// blocks split into two colors.
/// </summary>
public struct OverlayBlockStyle
{
	public readonly Brush Fill;
	public Brush SecondaryFill;
	public readonly bool IsBordered;

	public OverlayBlockStyle(Brush fill, bool isBordered = false)
	{
		Fill = fill;
		SecondaryFill = null;
		IsBordered = isBordered;
	}

	public override string ToString()
	{
		return Fill.ToString();
	}
}

/// <summary>
/// A mark spanning Length pixels from Start, where End is exclusive: Start 10 and Length 5 give
/// 10..15.
/// </summary>
public struct OverlaySegment
{
	public readonly int Start;
	public readonly int Length;
	public OverlayBlockStyle Style;
	public int End { get { return Start + Length; } }

	public OverlaySegment(OverlayBlockStyle attr, int pos, int length)
	{
		Style = attr;
		Start = pos;
		Length = length;
	}

	public override string ToString()
	{
		return string.Format("{0}..{1} = {2}", Start, End, Style);
	}
}

/// <summary>
/// Carries the clamped value the scroll bar has just stored.
/// </summary>
public class ScrollValueEventArgs : EventArgs
{
	public readonly double NewValue;
	public ScrollValueEventArgs(double newValue)
	{
		NewValue = newValue;
	}
}
