/*
 * Draws a corner grip of diagonal lines and, while the left button is held, resizes a window or
 * popup by the mouse movement. On a press it asks ProvideWindowResizer handlers for an
 * IDragDeltaTarget, falls back to a PopupResizer for an enclosing Popup, and captures the mouse.
 * Each move passes that target the total offset since the press, in device-independent units.
 * Releasing the button ends the capture and disposes the target.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

/// <summary>
/// Carries the resize target back from ProvideWindowResizer handlers; stays null when no handler
/// supplies one.
/// </summary>
public class ResizerRequestEventArgs : EventArgs
{
	IDragDeltaTarget _resizer;
	public IDragDeltaTarget Resizer { get => _resizer; set => _resizer = value; }
}

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class DiagonalResizeGrip : PortableSimpleControl
	{
		public event EventHandler<ResizerRequestEventArgs> ProvideWindowResizer;

		/// <summary>
		/// Side length of the square the grip requests when measured.
		/// </summary>
		private int _Size = 16;
		private int _LineStep = 4;

		private IDragDeltaTarget _ActiveResizer;

		private Point _CapturePoint;

		public DiagonalResizeGrip()
		{
			HorizontalAlignment = HorizontalAlignment.Right;
			VerticalAlignment = VerticalAlignment.Bottom;
			Cursor = Cursors.SizeNWSE;
		}

		public int Size { get => _Size; set { _Size = value; this.InvalidateVisual(); } }
		public int LineStep { get => _LineStep; set { _LineStep = value; this.InvalidateVisual(); } }

		protected override Size MeasureOverride(Size availableSize)
		{
			return new Size(_Size, _Size);
		}
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			double width = ActualWidth, height = ActualHeight;
			// Filling the whole area with a transparent brush makes every point of the grip
			// hit-testable, not just the lines.
			drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
			Pen pen = new Pen(GetValue(ForegroundProperty) as Brush ?? Brushes.Gray, 1);

			double maxExtent = Math.Min(width, height);
			double x1 = width, x2 = 0, y2 = height;

			// Each line runs from the right edge at height delta to the bottom edge at x2, so the
			// lines are parallel; with Size 16 and LineStep 4 there are five, and the last
			// collapses to the corner point.
			for (double delta = 0; delta <= maxExtent; delta += LineStep)
			{
				drawingContext.DrawLine(pen, new Point(x1, delta), new Point(x2, y2));
				x2 += LineStep;
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			if (WpfExtensions.GetClickedButtonAction(e) != ClickedButtonAction.LeftPressed)
				return;

			var arg = new ResizerRequestEventArgs();
			ProvideWindowResizer?.Invoke(this, arg);
			if (arg.Resizer == null)
			{
				Popup popup = WpfTreeHelper.FindAncestor<Popup>(this);
				if (popup != null)
					arg.Resizer = new PopupResizer(popup);
			}

			if (arg.Resizer == null)
				return;

			_ActiveResizer = arg.Resizer;
			// The press point is kept in screen coordinates so that the offset stays measurable
			// while the grip moves with the resized element.
			_CapturePoint = PointToScreen(e.GetPosition(this));
			WpfExtensions.SetMouseCapture(e, this, true);
			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_ActiveResizer == null)
				return;
			var newPos = e.GetPosition(this);
			// The offset is the total since the press, not since the last move.
			var delta = PointToScreen(newPos) - _CapturePoint;

			var source = PresentationSource.FromVisual(this);
			var transform = source?.CompositionTarget;
			if (transform != null)
			{
				// Screen points are in device pixels, and dividing by the device scale gives
				// device-independent units, so 30 pixels at a scale of 1.5 become 20.
				delta.X = delta.X / transform.TransformToDevice.M11;
				delta.Y = delta.Y / transform.TransformToDevice.M22;
			}
			_ActiveResizer.ApplyDelta(delta);
			e.Handled = true;
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (_ActiveResizer == null)
				return;

			WpfExtensions.SetMouseCapture(e, this, false);
			_ActiveResizer.Dispose();
			_ActiveResizer = null;

			e.Handled = true;
		}

		/// <summary>
		/// Adds each total offset to the popup's size at the start of the drag and clamps at zero,
		/// so a popup 200 wide dragged 30 left becomes 170.
		/// </summary>
		private class PopupResizer : IDragDeltaTarget, IDisposable
		{
			private readonly Popup _Target;
			private readonly double _InitialWidth, _InitialHeight;

			public PopupResizer(Popup target)
			{
				_Target = target;
				_InitialWidth = target.Width;
				_InitialHeight = target.Height;
			}

			public void ApplyDelta(Vector delta)
			{
				_Target.Width = Math.Max(0, _InitialWidth + delta.X);
				_Target.Height = Math.Max(0, _InitialHeight + delta.Y);
			}

			public void Dispose()
			{
			}
		}
	}
}
