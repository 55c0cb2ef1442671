/*
 * Draws a small vector glyph chosen by the Glyph property, building its geometry with
 * ShapeGeometry each time it renders instead of loading an image. OnRender first fills the
 * optional Background over the whole control. It then draws the glyph in the Foreground brush, at
 * a size capped by both the control's Bounds and BaseSize. The hollow arrow is stroked with a
 * one-unit pen, while the other glyphs are filled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class ComputedGlyphPresenter : PortableSimpleControl
	{
		public static readonly TypedProperty<ComputedGlyphType> GlyphProperty = DependencyPropertyFactory<ComputedGlyphType>.RegisterFrameworkProperty<ComputedGlyphPresenter>("Glyph", ComputedGlyphType.HollowLeftArrow, PropertyOptions.Cached);

		public ComputedGlyphType Glyph
		{
			get { return GlyphProperty.GetValue(this); }
			set { GlyphProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<Brush> BackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<ComputedGlyphPresenter>("Background", null, PropertyOptions.None);

		public Brush Background
		{
			get { return BackgroundProperty.GetValue(this); }
			set { BackgroundProperty.SetValue(this, value);}
		}

		/// <summary>
		/// This is the upper limit for the glyph's side. The drawn size is the smaller of this
		/// value and the shorter side of Bounds.
		/// </summary>
		public int BaseSize { get; set; } = 16;

		protected override Size MeasureOverride(Size availableSize)
		{
			return base.MeasureOverride(availableSize);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			// Without a Foreground brush nothing is drawn at all, not even the Background.
			var fg = GetValue(Control.ForegroundProperty) as Brush;
			if (fg == null)
				return;
			var bg = Background;
			if(bg != null)
				drawingContext.DrawRectangle(bg, null, new Rect(0, 0, ActualWidth, ActualHeight));
			// For example, bounds of 24 by 12 with BaseSize 16 give a 12-unit glyph, so the glyph
			// never exceeds the shorter side.
			var baseSize = Math.Min(Math.Min(Bounds.Width, Bounds.Height), BaseSize);

			PathGeometry geom = null;
			bool isStroke = false;
			// Every geometry is built starting at 0,0. A Glyph value not listed in this switch
			// leaves geom null, so only the background is drawn.
			switch (Glyph)
			{
				case ComputedGlyphType.HollowLeftArrow:
					isStroke = true;
					geom = ShapeGeometry.CreateLeftArrow(0, 0, baseSize);
					break;
				case ComputedGlyphType.DownTriangle:
					geom = ShapeGeometry.CreateArrow(PortableDirection.Bottom, 0, 0, baseSize, baseSize);
					break;
				case ComputedGlyphType.RightTriangle:
					geom = ShapeGeometry.CreateArrow(PortableDirection.Right, 0, 0, baseSize, baseSize);
					break;
				case ComputedGlyphType.Plus:
					geom = ShapeGeometry.CreateCross(0, 0, baseSize, baseSize, 0.25);
					break;
				// Close is drawn with the star builder rather than a dedicated close shape.
				case ComputedGlyphType.Close:
					geom = ShapeGeometry.CreateStar(0, 0, baseSize, baseSize, 0.25);
					break;
			}

			if (geom == null)
				return;

			if (isStroke)
				drawingContext.DrawGeometry(null, new Pen(fg, 1), geom);
			else
				drawingContext.DrawGeometry(fg, null, geom);
		}
	}

	public enum ComputedGlyphType
	{
		HollowLeftArrow,
		DownTriangle,
		RightTriangle,
		Plus,
		Close,
	}
}
