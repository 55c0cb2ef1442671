/*
 * Hosts a completion panel in a WPF popup that positions itself through a custom placement
 * callback next to its target. GetPlacements offers a position above and one below the target,
 * ordered by the alignment given at construction, and starts horizontally at the SmartTextBox's
 * anchor character when the target is one. ShowAt limits MaxHeight to the space between the target
 * and the edge of the work area, never below 200, before opening.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
    public class SelfPositioningPopup: Popup
    {
        /// <summary>
        /// The panel is given a reference back to this popup, so the two point at each other.
        /// </summary>
        public readonly BasicCompletionPopup CompletionPanel;
        public SelfPositioningPopup(BasicCompletionPopup p, UIElement placement, VerticalAlignment verticalAlignment)
        {
            Placement = PlacementMode.Custom;
            PlacementTarget = placement;

            CustomPopupPlacementCallback += GetPlacements;


            Child = CompletionPanel = p;
            p.Popup = this;

            _VerticalAlignment = verticalAlignment;
        }

        readonly VerticalAlignment _VerticalAlignment;

        /// <summary>
        /// Does nothing if already open. For Top, the height is the space from point p up to the
        /// work area top; for example, screen Y 150 with the top at 0 gives 150, which is raised to
        /// 200. Otherwise the space is measured below the control's preferred height, scaled by the
        /// vertical device factor. Any exception falls back to 200. This alignment is separate from
        /// the one used for placement.
        /// </summary>
        public void ShowAt(VerticalAlignment alignment, Point p = new Point())
        {
            if (IsOpen)
                return;

            try
            {
                if (alignment == VerticalAlignment.Top)
                {
                    var rect = PlacementTarget.PointToScreen(p);
                    if (MonitorNative.GetWorkAreaForElement(PlacementTarget) is Rect re)
                        MaxHeight = Math.Max(200, (int)rect.Y - re.Top);
                }
                else
                {
                    double offset = LayoutMetrics.PreferredHeightOfControl((PlacementTarget as FrameworkElement));
                    var location = PresentationSource.FromVisual(this)?.CompositionTarget.TransformToDevice.M22 ?? 1.0;
                    offset *= location;

                    var s = PlacementTarget.PointToScreen(new Point(0, offset));
                    if (MonitorNative.GetWorkAreaForElement(PlacementTarget) is Rect rectn)
                        MaxHeight = Math.Max(200, rectn.Bottom - (int)s.Y);
                }
            }
            catch (Exception)
            {
                MaxHeight = 200;
            }

            IsOpen = true;
        }
        
        /// <summary>
        /// Returns null for a target that is not a FrameworkElement. A null Text makes the length
        /// comparison false, so the offset stays 0. The below position uses the target height times
        /// the vertical device scale, and WPF tries the returned placements in array order.
        /// </summary>
        public CustomPopupPlacement[] GetPlacements(Size size, Size targetSize, Point offset)
        {
            if (!(PlacementTarget is FrameworkElement e))
                return null;

            double horizontalOffset = 0;
            if (e is SmartTextBox tb)
            {
                if (tb.AnchorCursorPosition >= 0 && tb.AnchorCursorPosition <= tb.Text?.Length)
                {
                    horizontalOffset = tb.GetRectFromCharacterIndex(tb.AnchorCursorPosition).Left;
                }
            }

            var presentation = PresentationSource.FromVisual(e);
            double scale = presentation?.CompositionTarget.TransformToDevice.M22 ?? 1.0;


            var displayAbove = new CustomPopupPlacement(new Point(horizontalOffset, -size.Height), PopupPrimaryAxis.Vertical);
            var displayBelow = new CustomPopupPlacement(new Point(horizontalOffset, e.ActualHeight * scale), PopupPrimaryAxis.Vertical);

            if (_VerticalAlignment == VerticalAlignment.Top)
                return new CustomPopupPlacement[] { displayAbove, displayBelow };
            else
                return new CustomPopupPlacement[] { displayBelow, displayAbove };

        }
    }
}
