/*
 * Draws the tree connector lines and expander box for rows of a tree-shaped list view, and handles
 * keyboard and mouse expansion. TreeGridCellHost supplies a cell template whose visual is a
 * TreeLineElement bound to the row's ITreeRow. That element sizes itself from the row depth,
 * renders dotted connectors and a plus/minus box, and keeps the box's hit area from its last
 * render so a click can toggle expansion. Key and mouse handlers on the host toggle expansion or
 * move the selection through the row interface. DrawingContextExtensions shifts lines by half a
 * pixel so that 1-pixel strokes land on whole pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

public class TreeGridCellHost : TreeGridViewBase
{
    public const double PixelCenterOffset = 0.5;
    public const double HalfPixelShift = 0.5;

    public TreeGridCellHost(Selector owner) : base(owner)
    {
    }

    protected override void OnInitializeVisuals()
    {
        base.OnInitializeVisuals();
    }

    /// <summary>
    /// The template is built once per host, and each cell created from it gets its own
    /// TreeLineElement whose DataContext is the row item.
    /// </summary>
    private readonly DataTemplate r_GridCellTemplate = CreateGridCellTemplate();
    public static DataTemplate CreateGridCellTemplate()
    {
        return new DataTemplate
        {
            VisualTree = new FrameworkElementFactory(typeof(TreeLineElement))
        };
    }

    public DataTemplate GridCellTemplate => r_GridCellTemplate;

    public void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a text box are left alone so that editing keeps its normal arrow-key
        // behaviour.
        if (Keyboard.FocusedElement is TextBox)
            return;
        var selectedItem = (sender as Selector)?.SelectedItem as ITreeRow;
        if (selectedItem == null)
            return;
        // Left collapses and Right expands, but only for rows with children; for leaves the key
        // stays unhandled and default handling runs. Up and Down are always marked handled and
        // call FindAndSelectVisibleItem with a step of 1 or -1.
        switch(e.Key)
        {
            case Key.Left:
                if(selectedItem.GetChildren().HasChildren)
                {
                    selectedItem.SetIsExpandedFromGUIThread(false, ExpansionChangeSource.User);
                    e.Handled = true;
                }
                break;
            case Key.Right:
                if (selectedItem.GetChildren().HasChildren)
                {
                    selectedItem.SetIsExpandedFromGUIThread(true, ExpansionChangeSource.User);
                    e.Handled = true;
                }
                break;
            case Key.Down:
                FindAndSelectVisibleItem(selectedItem, 1);
                e.Handled = true;
                break;
            case Key.Up:
                FindAndSelectVisibleItem(selectedItem, -1);
                e.Handled = true;
                break;
        }
    }

    public void OnCellMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The row comes from the clicked element's DataContext, and the event is not marked
        // handled.
        ITreeRow data = (e.OriginalSource as FrameworkElement)?.DataContext as ITreeRow;
        if (data != null)
            if(data.GetChildren().HasChildren)
                data.SetIsExpandedFromGUIThread(!data.IsExpanded, ExpansionChangeSource.User);
    }



    public class TreeLineElement : FrameworkElement
    {
        /// <summary>
        /// Each depth level adds 19 px. A level's lines sit 8 px into its column, and the measured
        /// width adds 16 px.
        /// </summary>
        const int DEF_ColumnWidth = 19;
        const int DEF_VisualIndent = 16;
        const int DEF_VisualIndentWithMargin = 8;
        Rect expanderBounds;
        Brush foreground;
        Pen forkPen, childPen;

        ITreeRow item { get { return DataContext as ITreeRow; } }
        public TreeLineElement()
        {
            // Aliased edges keep the 1-pixel dotted lines crisp, and the -1 bottom margin lets the
            // element reach one pixel into the next row.
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            Margin = new Thickness(0, 0, 0, -1);
            
        }
        protected override Size MeasureOverride(Size constraint)
        {
            var itm = item;
            if (itm == null)
                return base.MeasureOverride(constraint);
            // A height of 0 leaves the row height to the container. Example: depth 2 measures 16 +
            // 2 * 19 = 54 px wide.
            return new Size(DEF_VisualIndent + itm.GetChildren().RecursionDepth * DEF_ColumnWidth, 0);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return base.ArrangeOverride(arrangeBounds);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if(e.ChangedButton == MouseButton.Left)
            {
                if(item != null)
                {
                    var pt = e.GetPosition(this);
                    // Any left click on a row with an item is marked handled, even outside the
                    // box, so it does not bubble further.
                    if (expanderBounds.Contains(pt) && item.GetChildren().HasChildren)
                        item.SetIsExpandedFromGUIThread(!item.IsExpanded, ExpansionChangeSource.User);
                    e.Handled = true;
                }
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if(e.Property == DataContextProperty)
            {
                // Depth can differ from item to item, so the width is measured again before the
                // redraw.
                InvalidateMeasure();
                InvalidateVisual();
            }
            else if(e.Property == Control.ForegroundProperty)
            {
                foreground = e.NewValue as Brush;
                // The pens are rebuilt whenever Foreground changes: a solid pen for the expander
                // box and a dotted one for the connectors.
                forkPen = new Pen(foreground, 1);
                childPen = new Pen(foreground, 1) { DashStyle = DashStyles.Dot };
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var actualSize = new Size(ActualWidth, ActualHeight);
            Rect expBounds = default(Rect);
            if (item != null)
            {
                // A transparent fill makes the whole cell hit-testable, so mouse clicks reach
                // OnMouseDown.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, actualSize.Width, actualSize.Height - 1));
                var attribs = item.GetChildren();
                var fp = forkPen;
                var cp = childPen;

                var indentWithMargin = attribs.RecursionDepth * DEF_ColumnWidth + DEF_VisualIndentWithMargin;
                // Both values start at the integer row centre. With children, the upward line
                // stops 4 px above it and the downward line starts 4 px below, which keeps the 8
                // px expander box clear. Example: height 21 gives centre 10, so the lines end at 6
                // and start at 14.
                int expanderCenterYWithMargin, expanderCenterYWithoutMargin = expanderCenterYWithMargin = (int)Math.Round(actualSize.Height) / 2;
                if (attribs.HasChildren)
                {
                    expanderCenterYWithMargin -= 4;
                    expanderCenterYWithoutMargin += 4;
                }
                var strWidth = actualSize.Width - indentWithMargin;

                if (strWidth > 0)
                {
                    var rect = new Rect(indentWithMargin, -1, strWidth, actualSize.Height + 2);

                    // Middle siblings, and first children below the root, connect both up and
                    // down. A first root row with siblings connects only down. A last row, or a
                    // lone non-root child, connects only up. A lone root row draws no vertical
                    // connector.
                    if (!attribs.IsFirst && !attribs.IsLast || (attribs.IsFirst && !attribs.IsLast && attribs.RecursionDepth != 0))
                    {
                        dc.DrawVerticalLine(cp, rect.Left, expanderCenterYWithoutMargin, rect.Bottom);     //Fork pointing down to the treeView children
                        dc.DrawVerticalLine(cp, rect.Left, expanderCenterYWithMargin, rect.Top);     //Fork pointing up to the treeView children
                    }
                    else if (attribs.IsFirst && !attribs.IsLast && attribs.RecursionDepth == 0)
                    {
                        dc.DrawVerticalLine(cp, rect.Left, expanderCenterYWithoutMargin, rect.Bottom);     //Fork pointing down to the treeView children
                    }
                    else if(!attribs.IsFirst && attribs.IsLast || (attribs.IsFirst && attribs.IsLast && attribs.RecursionDepth != 0))
                    {
                        dc.DrawVerticalLine(cp, rect.Left, expanderCenterYWithMargin, rect.Top);     //Fork pointing up to the treeView children
                    }

                    // Bit i of HorizontalLinesMask draws a full-height line in ancestor column i,
                    // at x = 8 + 19 * i. Only bits 0 to 62 are checked; ContinuationIndices below
                    // adds columns by the same formula.
                    for (int i = 0; i < 63; i++)
                        if ((attribs.HorizontalLinesMask & (ulong)(1L <<i)) != 0)
                        {
                            //Vertical line continuing an ancestor level
                            rect = new Rect(DEF_VisualIndentWithMargin + DEF_ColumnWidth * i, rect.Y, rect.Width, rect.Height);
                            dc.DrawVerticalLine(cp, rect.Left, rect.Top, rect.Bottom);
                        }
                    if(attribs.ContinuationIndices != null)
                        foreach (var i in attribs.ContinuationIndices)
                        {
                            //Vertical line continuing an ancestor level
                            rect = new Rect(DEF_VisualIndentWithMargin + DEF_ColumnWidth * i, rect.Y, rect.Width, rect.Height);
                            dc.DrawVerticalLine(cp, rect.Left, rect.Top, rect.Bottom);
                        }
                    expBounds = DrawExpander(dc, actualSize, attribs.HasChildren, attribs.IsCollapsed, indentWithMargin, fp, cp);
                }
            }
            // The bounds are stored after drawing so that OnMouseDown tests against the box
            // actually shown. They stay a zero-sized default when no box was drawn.
            expanderBounds = expBounds;
        }

        public static Rect DrawExpander(DrawingContext dc, Size actualSize, bool hasChildren, bool isCollapsed, double indentWithMargin, Pen pen, Pen childPen)
        {
            if(!hasChildren)
            {
                // Leaves get only a dotted horizontal line from the line column to the right edge,
                // and no clickable area.
                dc.DrawHorizontalLine(childPen, indentWithMargin, actualSize.Width, ((int)Math.Round(actualSize.Height)) / 2, true);
                return default(Rect);
            }

            if (indentWithMargin < 0)
                return default(Rect);

            int expanderCenterY = ((int)Math.Round(actualSize.Height)) / 2;

            dc.DrawHorizontalLine(childPen, indentWithMargin + 4, actualSize.Width, expanderCenterY, true);

            // The 8 px box is centred on (indent, centre) with half-pixel offsets so its outline
            // lands on whole pixels. The hit area is a square as tall as the row around the same
            // x, so it is larger than the box. Example: indent 27 and height 20 put the box at
            // 23.5, 6.5 and the hit area from x 17 to 37.
            var tinyRect = new Rect(indentWithMargin - 4 + 0.5, expanderCenterY - 4 + 0.5, 8, 8);
            var expanderBounds = new Rect(indentWithMargin - actualSize.Height / 2, 0, actualSize.Height, actualSize.Height);

            //Code required to ensure the Mouse Click event gets fired when clicking on the node
            dc.DrawRectangle(Brushes.Transparent, null, expanderBounds);
            dc.DrawRectangle(null, pen, tinyRect);

            // The minus stroke is always drawn, and a collapsed row adds the vertical stroke to
            // make a plus. In the example above, the minus runs from x 25 to 30 and the vertical
            // stroke from y 8 to 13.
            dc.DrawHorizontalLine(pen, tinyRect.Left - 0.5 + 2, tinyRect.Right - 0.5 - 1, expanderCenterY);

            if (isCollapsed)
                dc.DrawVerticalLine(pen, tinyRect.Left - 0.5 + 4, tinyRect.Top - 0.5 + 2, tinyRect.Bottom - 0.5 - 1);
            return expanderBounds;
        }

        /// <summary>
        /// This uses the same width formula as MeasureOverride, for callers that lay out columns
        /// without an element.
        /// </summary>
        public static int ComputeIndentedWidth(int depth)
        {
            return depth * DEF_ColumnWidth + DEF_VisualIndent;
        }

        public static int ComputeLineX(int depth)
        {
            return depth * DEF_ColumnWidth + DEF_VisualIndentWithMargin;
        }

        public static RowGeometry BuildRowGeometry(NodeSlot info, Size renderSize)
        {
            var indentWithMargin = info.RecursionDepth * DEF_ColumnWidth + DEF_VisualIndentWithMargin;
            int expanderCenterYWithoutMargin = (int)Math.Round(renderSize.Height) / 2;
            // Y is the plain row centre, without the 4 px adjustments OnRender makes for rows with
            // children. The continuation index list is passed by reference, not copied.
            return new RowGeometry(indentWithMargin, expanderCenterYWithoutMargin, info.GetStyle(), info.RecursionDepth, info.HorizontalLinesMask, info.ContinuationIndices, info.HasChildren);
        }

        public struct RowGeometry
        {
            public readonly int X;
            public readonly int Y;
            public readonly NodeStyle Style;
            public readonly int Level;

            public readonly ulong ChildMask;
            public readonly List<int> ChildLevels;
            public readonly bool HasChildren;

            /// <summary>
            /// This matches the 8 px box drawn by DrawExpander.
            /// </summary>
            public const int ExpanderSize = 8;

            public RowGeometry(int x, int y, NodeStyle style, int level, ulong childMask, List<int> childLevels, bool hasChildren)
            {
                this.X = x;
                this.Y = y;
                this.Style = style;
                this.Level = level;
                this.ChildMask = childMask;
                this.ChildLevels = childLevels;
                this.HasChildren = hasChildren;

            }
        }
    }
}

public static class DrawingContextExtensions
{
    /// <summary>
    /// The x is always shifted by half a pixel so that a 1-pixel pen covers one pixel column
    /// instead of blurring across two. The flag also shifts both ends of the line.
    /// </summary>
    public static void DrawVerticalLine(this DrawingContext dc, Pen pen, double xAxis, double startYAxis, double endYAxis, bool toCompensateForClearType = false)
    {
        if (toCompensateForClearType)
        {
            startYAxis += 0.5;
            endYAxis += 0.5;
        }
        dc.DrawLine(pen, new Point(xAxis + 0.5, startYAxis), new Point(xAxis + 0.5, endYAxis));
    }

    /// <summary>
    /// This mirrors DrawVerticalLine: y always gets the half-pixel shift, and the flag shifts the x
    /// ends.
    /// </summary>
    public static void DrawHorizontalLine(this DrawingContext dc, Pen pen, double startXAxis, double endXAxis, double yPoint, bool toCompensateForClearType = false)
    {
        if (toCompensateForClearType)
        {
            startXAxis += 0.5;
            endXAxis += 0.5;
        }
        dc.DrawLine(pen, new Point(startXAxis, yPoint + 0.5), new Point(endXAxis, yPoint + 0.5));
    }

    public static void DrawGlyphRunAt(this DrawingContext dc, Brush brush, GlyphRun run, Point origin)
    {
        // Push and Pop must stay paired; otherwise later drawing in this context stays translated.
        dc.PushTransform(new TranslateTransform(origin.X, origin.Y));
        dc.DrawGlyphRun(brush, run);
        dc.Pop();	//Pops out the translate transform
    }

}
