/*
 * Draws one bitmap over another at the top-left corner and renders the result into a new bitmap
 * with the back image's pixel size and DPI. If either input is not a BitmapSource, the back image
 * is returned unchanged.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


/// <summary>
/// image related functions.
/// </summary>
public class ImageComposer
{
	public static ImageSource Overlay(ImageSource backImage, ImageSource frontImage)
	{
		var ss1 = backImage as BitmapSource;
		if (ss1 == null)
			return backImage;
		var ss2 = frontImage as BitmapSource;
		if (ss2 == null)
			return backImage;

		DrawingVisual drawingVisual = new DrawingVisual();
		using (DrawingContext drawingContext = drawingVisual.RenderOpen())
		{
			// Sizes are in device-independent units, pixels × 96 / DPI; for example, 192 pixels at
			// 192 DPI become 96 units.
			drawingContext.DrawImage(ss1, new Rect(0, 0, ss1.PixelWidth * 96.0 / ss1.DpiX, ss1.PixelHeight * 96.0 / ss1.DpiY));
			// The front image is scaled with the back image's DPI so its pixels map one to one
			// onto the output. Anything beyond the back image's size is cut off.
			drawingContext.DrawImage(ss2, new Rect(0, 0, ss2.PixelWidth * 96.0 / ss1.DpiX, ss2.PixelHeight * 96.0 / ss1.DpiY));
		}
		RenderTargetBitmap bmp = new RenderTargetBitmap(ss1.PixelWidth, ss1.PixelHeight, ss1.DpiX, ss1.DpiY, System.Windows.Media.PixelFormats.Pbgra32);
		bmp.Render(drawingVisual);

		return bmp;
	}
}
