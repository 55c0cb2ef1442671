/*
 * Two small clickable controls drawn directly in OnRender: a bordered glyph run that raises
 * Clicked on any mouse press, and a down-pointing arrow that opens a context menu below itself on
 * a left click. Both size themselves in MeasureOverride from their content, not from the
 * constraint width.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

class ClickableGlyphRun : PortableSimpleControl
{
	private GlyphRun _drawing;
	double[] _advanceWidths;
	private readonly Brush _background;
	private Brush _foreground;
	private int _height;
	string _tooltip;
	int _leftPadding, _rightPadding;
	
	public event System.EventHandler Clicked;

	public ClickableGlyphRun(GlyphRun drawing, double[] advanceWidths, Brush background, Brush foreground, int height, string tooltip)
	{
		_drawing = drawing;
		_advanceWidths = advanceWidths;
		_background = background;
		_foreground = foreground;
		_height = height;
		_tooltip = tooltip;
		_leftPadding = 2;
		_rightPadding = 2;
		Cursor = System.Windows.Input.Cursors.Hand;
	}

	/// <summary>
	/// Width is the glyph advances plus twice both paddings, so with the default 2 and 2 a 30-pixel
	/// run measures 38.
	/// </summary>
	protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
	{
		return new System.Windows.Size(_advanceWidths.Sum() + 2 * (_leftPadding + _rightPadding), _height);
	}
	
	protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);
		var renderSize = WpfExtensions.GetRenderSize(this);
		
		// The border runs from the left padding to the left padding short of the right edge, and
		// the glyphs are shifted by both paddings: at width 38 the border covers x 2 to 36 and the
		// text starts at x 4.
		drawingContext.DrawRectangle(_background, new System.Windows.Media.Pen(_foreground, 1), new Rect(_leftPadding, 0, renderSize.Width - _leftPadding * 2, renderSize.Height));
		var pt = new System.Windows.Media.TranslateTransform( _leftPadding + _rightPadding, 0);
		drawingContext.PushTransform(pt);
		drawingContext.DrawGlyphRun(_foreground, _drawing);
		drawingContext.Pop();
	}

	protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		// Exceptions thrown by Clicked handlers are caught and discarded, so they do not leave the
		// mouse handler.
		try
		{
			if (Clicked != null)
				Clicked(this, System.EventArgs.Empty);
		}
		catch
		{
		}
	}
}

class DropDownArrow : PortableSimpleControl
{
	private readonly object _menuSource;
	private readonly Brush _foreground;
	double _size;
	public int ArrowWidth = 5;
	
	public DropDownArrow(object menuSource, Brush foreground)
	{
		_menuSource = menuSource;
		_foreground = foreground;
		Cursor = System.Windows.Input.Cursors.Hand;
	}

	/// <summary>
	/// Records the height for OnRender and reserves ArrowWidth extra, so a 20-pixel height measures
	/// 25 wide.
	/// </summary>
	protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
	{
		_size = constraint.Height;
		return new System.Windows.Size(ArrowWidth + constraint.Height, constraint.Height);
	}
	
	protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
	{
		// A transparent fill over the whole area lets the space around the arrow take mouse
		// presses too.
		drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, _size + ArrowWidth, _size));
		// Triangle between x = ArrowWidth and x = _size, base at 30% of the height and tip at 70%:
		// at height 20 the base runs from (5,6) to (20,6) and the tip sits at (12.5,14).
		var geo = ShapeGeometry.CreateArrow(PortableDirection.Bottom, _size * 0.3, ArrowWidth, _size, _size * 0.7);
		drawingContext.DrawGeometry(_foreground, null, geo);
		base.OnRender(drawingContext);
	}

	protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		if (WpfExtensions.GetClickedButtonAction(e) == ClickedButtonAction.LeftPressed)
		{
			// Only sources implementing IMenuSource open a menu; any other object makes the click
			// do nothing.
			if(_menuSource is IMenuSource menuSource)
			{
				var cm = ContextMenuBuilder.BuildContextMenu(menuSource, AppHost.FromElement(this, false));
				cm.PlacementTarget = this;
				cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				cm.IsOpen = true;
			}
		}
	}
}
