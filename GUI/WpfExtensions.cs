/*
 * Extension helpers over WPF elements, mouse events, drawing contexts, points, sizes, colors and
 * rectangles.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

public static class WpfExtensions
{
	public static Point? TranslatePointNullable(this UIElement self, Point p, UIElement to) => self.TranslatePoint(p, to);
	public static Size GetRenderSize(this UIElement self) => self.RenderSize;
	public static bool IsElementVisible(this UIElement self) => self.IsVisible;

	/// <summary>
	/// Maps a mouse button and its state to an action: one for press and another for
	/// release, for each of left, right and middle. Other buttons give OtherButton.
	/// </summary>
	public static ClickedButtonAction GetClickedButtonAction(this MouseButtonEventArgs target)
	{
		switch(target.ChangedButton)
		{
			case MouseButton.Left:
				// ChangedButton says which button fired, and its current state tells press from
				// release; during a button-up event it reads as released.
				if(target.LeftButton != MouseButtonState.Pressed)
					return ClickedButtonAction.LeftReleased;
				else
					return ClickedButtonAction.LeftPressed;
			case MouseButton.Right:
				if(target.RightButton != MouseButtonState.Pressed)
					return ClickedButtonAction.RightReleased;
				else
					return ClickedButtonAction.RightPressed;
			case MouseButton.Middle:
				if(target.MiddleButton != MouseButtonState.Pressed)
					return ClickedButtonAction.MiddleReleased;
				else
					return ClickedButtonAction.MiddlePressed;
			default:
				return ClickedButtonAction.OtherButton;
		}
	}

	public static void DrawRoundedRectangleUniform(this DrawingContext dc, Brush b, Pen p, Rect rect, double r) => dc.DrawRoundedRectangle(b, p, rect, r, r);

    /// <summary>
    /// Captures the mouse to the recipient when setCaptured is true, and releases the capture
    /// otherwise.
    /// </summary>
    public static void SetMouseCapture(this MouseEventArgs target, FrameworkElement recepient, bool setCaptured)
    {
        if(setCaptured)
            recepient.CaptureMouse();
        else
            recepient.ReleaseMouseCapture();
    }

    public static bool IsLeftButtonDown(this MouseEventArgs target, FrameworkElement recepient) => target.LeftButton == MouseButtonState.Pressed;
    public static bool IsMiddleButtonDown(this MouseEventArgs target, FrameworkElement recepient) => target.MiddleButton == MouseButtonState.Pressed;
    public static bool IsRightButtonDown(this MouseEventArgs target, FrameworkElement recepient) => target.RightButton == MouseButtonState.Pressed;
    public static bool IsHovered(this IInputElement target) => target.IsMouseOver;

	public static Point WithY(this Point self, double y) => new Point(self.X, y);
	public static Point WithX(this Point self, double x) => new Point(x, self.Y);

	/// <summary>
	/// WithHeight replaces Width and keeps Height, and WithWidth replaces Height, whatever their
	/// parameter names say.
	/// </summary>
	public static Size WithHeight(this Size self, double width) => new Size(width, self.Height);
	public static Size WithWidth(this Size self, double height) => new Size(self.Width, height);

	/// <summary>
	/// Disposing the result pops the most recent push, so scopes must be disposed in reverse order
	/// of pushing, as nested using blocks do.
	/// </summary>
	public static IDisposable PushClipScope(this DrawingContext self, Rect rc)
	{
		self.PushClip(new RectangleGeometry(rc));
		return new DisposeHelper(self.Pop);
	}

	public static Color ToColor(this HexColor b)
	{
		uint val = b.GetRawValue();
		// Alpha is taken from the top byte, then red, green and blue. For example, 0x80FF0000
		// gives A 128, R 255, G 0 and B 0.
		return Color.FromArgb((byte)(val >> 24 & 0xff), (byte)(val >> 16 & 0xff), (byte)(val >> 8 & 0xff), (byte)(val & 0xff));
	}

	public static HexColor ToPackedArgb(this Color c) => new HexColor(c.A, c.R, c.G, c.B);

	public static Rect OffsetBy(this Rect r, Vector d) => new Rect(r.X + d.X, r.Y + d.Y, r.Width, r.Height);

	public static Rect InflateBy(this Rect r, double dx, double dy)
	{
		// Rect.Inflate throws on Rect.Empty, so an empty rectangle is returned unchanged. r is a
		// struct copy, so the caller's value is untouched.
		if(r.IsEmpty)
			return r;
		r.Inflate(dx, dy);
		return r;
	}
}
