/*
 * Lets the user resize the window that hosts this control by dragging eight edge and corner
 * thumbs. Each thumb's DragDelta handler passes a fixed direction to PerformResize, which changes
 * the host window's position and size by the drag deltas. When a left or top edge is dragged, the
 * window moves by the delta and shrinks by the same amount, so the opposite edge stays put. Widths
 * and heights are never set below zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace Dravidor.GUI.Portable.Controls.Specialized
{
    public partial class ResizeThumbGroupControl : UserControl
    {
        public ResizeThumbGroupControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Right and bottom edges only change the size. Left and top edges also move the window.
        /// Example: dragging the left edge by -10 changes Left from 100 to 90 and Width from 300 to
        /// 310.
        /// </summary>
        private void PerformResize(ResizeDirection direction, DragDeltaEventArgs e)
        {
            // GetWindow returns null when the control is not inside a window; the drag is then
            // ignored.
            var w = Window.GetWindow(this);
            if (w == null)
                return;
            var deltaHorizontal = e.HorizontalChange;
            var deltaVertical = e.VerticalChange;
            switch (direction)
            {
                // Top-left corner: both origin coordinates follow the drag and both sizes shrink
                // by the same amounts.
                case ResizeDirection.TopLeft:
                    w.Left += deltaHorizontal;
                    w.Top += deltaVertical;
                    w.Width = System.Math.Max(0, w.Width - deltaHorizontal);
                    w.Height = System.Math.Max(0, w.Height - deltaVertical);
                    break;
                case ResizeDirection.Top:
                    w.Top += deltaVertical;
                    w.Height = System.Math.Max(0, w.Height - deltaVertical);
                    break;
                case ResizeDirection.TopRight:
                    w.Top += deltaVertical;
                    w.Width = System.Math.Max(0, w.Width + deltaHorizontal);
                    w.Height = System.Math.Max(0, w.Height - deltaVertical);
                    break;
                // Right edge: only the width changes and the window does not move.
                case ResizeDirection.Right:
                    w.Width = System.Math.Max(0, w.Width + deltaHorizontal);
                    break;
                case ResizeDirection.BottomRight:
                    w.Width = System.Math.Max(0, w.Width + deltaHorizontal);
                    w.Height = System.Math.Max(0, w.Height + deltaVertical);
                    break;
                case ResizeDirection.Bottom:
                    w.Height = System.Math.Max(0, w.Height + deltaVertical);
                    break;
                // Bottom-left: horizontally like the left edge, vertically like the bottom edge.
                case ResizeDirection.BottomLeft:
                    w.Left += deltaHorizontal;
                    w.Width = System.Math.Max(0, w.Width - deltaHorizontal);
                    w.Height = System.Math.Max(0, w.Height + deltaVertical);
                    break;
                case ResizeDirection.Left:
                    w.Left += deltaHorizontal;
                    w.Width = System.Math.Max(0, w.Width - deltaHorizontal);
                    break;
            }
        }

        /// <summary>
        /// One value per thumb, naming the edge or corner being dragged.
        /// </summary>
        public enum ResizeDirection
        {
            TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left
        }

        private void TopLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.TopLeft, e);
        }

        private void TopThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.Top, e);
        }

        private void TopRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.TopRight, e);
        }

        private void RightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.Right, e);
        }

        private void BottomRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.BottomRight, e);
        }

        private void BottomThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.Bottom, e);
        }

        private void BottomLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.BottomLeft, e);
        }

        private void LeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            PerformResize(ResizeDirection.Left, e);
        }
    }
}
