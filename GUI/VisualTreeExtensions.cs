/*
 * Static helpers for WPF interop: walking the visual and logical trees up or down, and converting
 * colors, fonts and images between System.Drawing and WPF types. Font conversions translate point
 * sizes to WPF's 96-per-inch units, and image conversions go through an in-memory PNG.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public static class VisualTreeExtensions
{
    /// <summary>
    /// The element itself is tested first, so an element of type T returns itself. The walk follows
    /// visual parents until it reaches null.
    /// </summary>
    public static T FindVisualAncestor<T>(System.Windows.DependencyObject element) where T : class
    {
        for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
        {
            T match;
            if ((((match = (current as T))) != null))
                return match;
        }
        return null;
    }
    /// <summary>
    /// Same walk as FindVisualAncestor, but over logical parents.
    /// </summary>
    public static T FindLogicalAncestor<T>(System.Windows.DependencyObject element) where T : class
    {
        for (var current = element; ((current) != null); current = System.Windows.LogicalTreeHelper.GetParent(current))
        {
            T match;
            if ((((match = (current as T))) != null))
                return match;
        }
        return null;
    }
    /// <summary>
    /// Lazy sequence that starts with the element itself. Parents are read only as the sequence is
    /// enumerated.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<DependencyObject> EnumerateVisualAncestors(System.Windows.DependencyObject element)
    {
        for (var current = element; ((current) != null); current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            yield return current;
    }
    public static System.Collections.Generic.IEnumerable<DependencyObject> EnumerateLogicalAncestors(System.Windows.DependencyObject element)
    {
        for (var current = element; ((current) != null); current = System.Windows.LogicalTreeHelper.GetParent(current))
            yield return current;
    }
    /// <summary>
    /// A supplied alpha replaces the color's own, so alpha 128 on opaque red gives 128,255,0,0.
    /// </summary>
    public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color color, byte? alpha = default(byte?))
    {
        return System.Windows.Media.Color.FromArgb(alpha ?? color.A, color.R, color.G, color.B);
    }
    public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color color, byte? alpha = default(byte?))
    {
        return System.Drawing.Color.FromArgb(alpha ?? color.A, color.R, color.G, color.B);
    }
    public static System.Windows.Media.SolidColorBrush ToBrush(this System.Drawing.Color color)
    {
        return new System.Windows.Media.SolidColorBrush(color.ToMediaColor());
    }
    public static System.Windows.Media.SolidColorBrush ToBrush(this System.Drawing.Color color, System.Windows.Media.SolidColorBrush fallback)
    {
        // Only the default, empty Color triggers the fallback. Named Transparent or a zero-alpha
        // ARGB color does not.
        if (color == default(System.Drawing.Color))
            return fallback;
        return color.ToBrush();
    }
    public static System.Windows.Media.SolidColorBrush ToBrush(this System.Drawing.Color color, System.Drawing.Color fallback)
    {
        if (color == default(System.Drawing.Color))
            color = fallback;
        return color.ToBrush();
    }
    public static Typeface ToTypeface(this System.Drawing.Font font, out double size)
    {
        // Converts points to WPF units, so 12 pt gives 16. Only italic and bold carry over, and
        // underline and strikeout are dropped.
        size = font.Size * 96f / 72f;
        return new Typeface(new System.Windows.Media.FontFamily(font.FontFamily.Name), font.Style.HasFlag(System.Drawing.FontStyle.Italic) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, font.Style.HasFlag(System.Drawing.FontStyle.Bold) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
    }
    public static System.Drawing.Font ToFont(this Typeface typeface, double size)
    {
        var style = System.Drawing.FontStyle.Regular;
        // Only the exact Italic style and the exact Bold weight map across. Oblique or SemiBold
        // become regular.
        if ((typeface.Style == System.Windows.FontStyles.Italic))
            style |= System.Drawing.FontStyle.Italic;
        if ((typeface.Weight == System.Windows.FontWeights.Bold))
            style |= System.Drawing.FontStyle.Bold;
        // Inverse of ToTypeface's size rule: 16 units gives 12 pt.
        return new System.Drawing.Font(typeface.FontFamily.Source, (float)(size * 72d / 96d), style);
    }
    public static Dravidor.GUI.Portable.Theming.PortableFontSpecifier ToFontSpecifier(this System.Drawing.Font font)
    {
        // Size is truncated, not rounded: 10 pt gives 13.33, which becomes 13.
        return new Dravidor.GUI.Portable.Theming.PortableFontSpecifier() {
        FontFamily = font.FontFamily.Name,
        Size = (int)(font.Size * 96f / 72f)};
    }
    public static Dravidor.GUI.Portable.Theming.PortableFontSpecifier ToFontSpecifier(this Typeface typeface, double size)
    {
        // The size is taken as already in WPF units and truncated, so 14.7 gives 14.
        return new Dravidor.GUI.Portable.Theming.PortableFontSpecifier() {
        FontFamily = typeface.FontFamily.Source,
        Size = (int)size};
    }
    /// <summary>
    /// Skips the square root so callers can compare against a squared threshold: (0,0) and (3,4)
    /// give 25.
    /// </summary>
    public static double SquaredDistance(System.Windows.Point first, System.Windows.Point second)
    {
        return (((first.X - second.X) * (first.X - second.X)) + ((first.Y - second.Y) * (first.Y - second.Y)));
    }
    public static System.Windows.Media.Imaging.BitmapImage ToBitmapImage(this Image i)
    {
        if (i == null)
            return null;
        var ms = new System.IO.MemoryStream();

        i.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

        // The rewind after Save lets BitmapImage read the PNG from the start. The stream stays
        // referenced as StreamSource and is not disposed here.
        ms.Position = 0;
        var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.StreamSource = ms;
        bitmapImage.EndInit();
        return bitmapImage;

    }
    public static byte[] ToPngBytes(this Image i)
    {
        if (i == null)
            return null;
        var ms = new System.IO.MemoryStream();

        i.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // ToArray copies the whole stream regardless of its position, so no rewind is needed.
        return ms.ToArray();
    }
    /// <summary>
    /// Depth-first and pre-order: each child is tested before its own subtree, in child index
    /// order, and the first match is returned. The element itself is never tested.
    /// </summary>
    public static T FindVisualDescendant<T>(System.Windows.DependencyObject element) where T : System.Windows.DependencyObject
    {
        if (element == null)
            return null;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            var child = VisualTreeHelper.GetChild(element, index);
            var found = (child as T) ?? FindVisualDescendant<T>(child);
            if (found != null)
                return found;
        }
        return null;

    }

    /// <summary>
    /// Gives the same result as ToBrush with a brush fallback, but it is not an extension method
    /// and always keeps the color's own alpha.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush ToBrushOrDefault(System.Drawing.Color color, System.Windows.Media.SolidColorBrush fallback)
    {
        if (color == default(System.Drawing.Color))
            return fallback;
        return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
    }
}
