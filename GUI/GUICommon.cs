/*
 * Small WPF building blocks. They cover a drawing visual that draws its content once, when it
 * first gets a parent; a variant that hit testing never finds; a container exposing its child
 * collection; a plain bounds struct; an image holder with an optional square fit size; and an
 * empty placeholder element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public abstract class RenderOnceVisual : DrawingVisual
{
	/// <summary>
	/// Set on the first parent change, so later reparenting or detaching never redraws the content.
	/// </summary>
	bool _Rendered;
    public abstract void Render(DrawingContext dc);

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        if(!_Rendered)
        {
            _Rendered = true;
            // Close commits what Render drew as the visual's content.
            var dc = RenderOpen();
            Render(dc);
            dc.Close();
        }
    }
}

public abstract class NonHitTestableVisual : RenderOnceVisual
{
    /// <summary>
    /// Returning null from both overloads means neither point nor geometry hit tests ever report
    /// this visual.
    /// </summary>
    protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters e) => null;

    protected override HitTestResult HitTestCore(PointHitTestParameters e) => null;
}

public abstract class ChildVisualContainer : ContainerVisual
{
	public VisualCollection ChildVisuals => Children;
}

public struct BoxBounds
{
	public double Width;
	public double Height;
	public double X, Y;
	public double Right => X + Width;
	public double Bottom => Y + Height;
}

public struct SizedImage
{
	public readonly ImageSource Source;
	public readonly string SourcePath;
	public int? FitSize;
	/// <summary>
	/// FitSize wins, then the source width truncated to int, then 0. For example, with no fit size
	/// a 32.7-wide source gives 32.
	/// </summary>
	public int Width => FitSize ?? (int?)Source?.Width ?? 0;
	public int Height => FitSize ?? (int?)Source?.Height ?? 0;

	/// <summary>
	/// The path must be an absolute URI, or the Uri constructor throws.
	/// </summary>
	public SizedImage(string path) : this(new System.Windows.Media.Imaging.BitmapImage(new Uri(path, UriKind.Absolute)), null, path)
	{
	}

	public SizedImage(ImageSource img, int? fitToSize = null, string path = null)
	{
		Source = img;
		SourcePath = path;
		// Zero or negative sizes become null, meaning no fit; a null input compares false here and
		// stays null.
		if(fitToSize <= 0)
			fitToSize = null;
		FitSize = fitToSize;
	}

	public bool HasSource => Source != null;

	public Image CreateImageControl()
	{
		if(!HasSource)
			return null;
		var result = new Image { Source = Source };
		// The fit size sets both width and height, so fitted images are always square.
		if(FitSize.HasValue)
			result.Width = result.Height = FitSize.Value;
		return result;
	}

	public override string ToString()
	{
		return Source?.ToString() ?? "(empty)";
	}
}

public class PlaceholderElement : FrameworkElement
{
}
