/*
 * Places a popup at a fixed point relative to its placement target by switching to custom
 * placement and supplying a callback.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

public class PopupPlacer
{
    public static void PlacePopup(Popup popup, double x, double y)
    {
        popup.Placement = PlacementMode.Custom;
        // The offsets are reset so they are not added to the point the callback returns.
        popup.VerticalOffset = popup.HorizontalOffset = 0;
        popup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
        {
            PresentationSource presentationSource = PresentationSource.FromVisual(popup.PlacementTarget);
            // The callback works in device pixels while x and y are device-independent. M22 (the
            // vertical scale) is used for both axes: at 150% scaling, (100, 40) becomes (150, 60).
            // Without a presentation source the factor is 1.
            double dpiFactor = presentationSource == null ? 1 : presentationSource.CompositionTarget.TransformToDevice.M22;
            Point point = new Point(x * dpiFactor, y * dpiFactor);
            return new CustomPopupPlacement[] { new CustomPopupPlacement(point, PopupPrimaryAxis.Vertical) };
        };
    }
}
