/*
 * Draws a horizontal bar from spans whose Start and End are fractions of its width, and lets the
 * user point at and click the labeled parts. RebuildBlocks turns ItemsSource into whole-pixel
 * UtilizationBlocks held in _ResizedBlocks. In doing so it fills gaps with BarBackground, enforces
 * minimum widths and merges neutral spans that are too narrow to show alone. OnRender paints those
 * blocks, then a highlight outline and the border, using pens cached in OnPropertyChanged. Mouse
 * handlers hit-test the same blocks to set SelectedBlock and raise the selection, click and
 * double-click events.
 */
using System;
using System.Windows;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Windows.Input;

public class UtilizationBar : FrameworkElement
{
    /// <summary>
    /// A change here triggers RebuildBlocks through OnPropertyChanged; only items of type
    /// UtilizationSpan are used.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register("ItemsSource", typeof(object), typeof(UtilizationBar));
    /// <summary>
    /// These spans are outlined with the highlight pen whenever no block is hovered. A change only
    /// redraws the bar and does not rebuild the blocks.
    /// </summary>
    public static readonly DependencyProperty ExtraHighlightsSourceProperty =
        DependencyProperty.Register("ExtraHighlightsSource", typeof(IEnumerable), typeof(UtilizationBar), new PropertyMetadata(null));
    public static readonly DependencyProperty RedDeltaBrushProperty =
        DependencyProperty.Register("RedDeltaBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.Red));

    public static readonly DependencyProperty BarBackgroundProperty =
        DependencyProperty.Register("BarBackground", typeof(Brush), typeof(UtilizationBar));

    public static readonly DependencyProperty GreenDeltaBrushProperty =
        DependencyProperty.Register("GreenDeltaBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.Green));

    /// <summary>
    /// Neutral blocks alternate between OddBrush and EvenBrush, and a background gap of at least 4
    /// px restarts the sequence at OddBrush.
    /// </summary>
    public static readonly DependencyProperty OddBrushProperty =
        DependencyProperty.Register("OddBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.LightBlue));

    public static readonly DependencyProperty EvenBrushProperty =
        DependencyProperty.Register("EvenBrush", typeof(Brush), typeof(UtilizationBar), new PropertyMetadata(Brushes.LightSkyBlue));

    public static readonly DependencyProperty BorderBrushProperty =
        DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(UtilizationBar));

    /// <summary>
    /// Also used in OnRender as the top and bottom inset of the highlight outlines.
    /// </summary>
    public static readonly DependencyProperty BorderWidthProperty =
        DependencyProperty.Register("BorderWidth", typeof(double), typeof(UtilizationBar), new PropertyMetadata(1.0));

    /// <summary>
    /// Has no default, so neither the hover outline nor the extra highlights are drawn until this
    /// is set; the click events still fire.
    /// </summary>
    public static readonly DependencyProperty HighlightBrushProperty =
        DependencyProperty.Register("HighlightBrush", typeof(Brush), typeof(UtilizationBar));

    public static readonly DependencyProperty HighlightBorderWidthProperty =
        DependencyProperty.Register("HighlightBorderWidth", typeof(double), typeof(UtilizationBar), new PropertyMetadata(1.0));

    /// <summary>
    /// Start and End are fractions of the bar width. RebuildBlocks sorts spans by Start and clamps
    /// both values to 0..1 before mapping them to pixels.
    /// </summary>
    public class UtilizationSpan
    {
        public SpanKind Kind;
        public double Start;
        public double End;

        public override string ToString()
        {
            return string.Format("{0} : {1:f2} .. {2:f2}", Kind, Start, End);
        }
    }

    /// <summary>
    /// Only blocks that hold a labeled span react to the mouse, and the label reaches listeners
    /// through UtilizationBlockEventArgs.
    /// </summary>
    public class LabeledUtilizationSpan : UtilizationSpan
    {
        public string Label;
        public override string ToString()
        {
            return string.Format("{0} ({1}) : {2:f2} .. {3:f2}", Label, Kind, Start, End);
        }
    }

    /// <summary>
    /// Neutral spans get the alternating Odd/Even brushes and a 4 px minimum width. Increase and
    /// Decrease use GreenDeltaBrush and RedDeltaBrush with a 1 px minimum.
    /// </summary>
    public enum SpanKind
    {
        Neutral,
        Decrease,
        Increase
    };


    public event EventHandler<UtilizationBlockEventArgs> BlockDoubleClicked;
    public event EventHandler<UtilizationBlockEventArgs> BlockClicked;

    public class UtilizationBlockEventArgs : EventArgs
    {
        public readonly LabeledUtilizationSpan[] LabeledSpans;
        /// <summary>
        /// LabeledSpans ends up either null or a non-empty array with no null entries. A merged
        /// block gives its labeled spans, and a single block gives its span if it is labeled. For
        /// example, a merged block holding only unlabeled spans gives an empty array, whose
        /// FirstOrDefault is null, so LabeledSpans becomes null; a null range also ends as null.
        /// </summary>
        internal UtilizationBlockEventArgs(UtilizationBlock range) {
            LabeledSpans = range?.Spans?.OfType<LabeledUtilizationSpan>().ToArray() ?? new LabeledUtilizationSpan[] { range?.Span as LabeledUtilizationSpan };
            if (LabeledSpans.FirstOrDefault() == null)
                LabeledSpans = null;
        }
    }
    /// <summary>
    /// The block under the mouse, or null. OnRender outlines it, and OnMouseDown reports it.
    /// </summary>
    UtilizationBlock _HighlightedBlock;
    internal UtilizationBlock SelectedBlock
    {
        get => _HighlightedBlock;
        // Assigning the current block again does nothing, so moving within one block raises no
        // repeated SelectedBlockChanged.
        private set
        {
            if (value == _HighlightedBlock)
                return;

            _HighlightedBlock = value;
            var evt = new UtilizationBlockEventArgs(value);
            SelectedBlockChanged?.Invoke(this, evt);
            InvalidateVisual();
        }
    }

    public event EventHandler<UtilizationBlockEventArgs> SelectedBlockChanged;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var pos = e.GetPosition(this);
        // Only blocks with a labeled span can be selected. ContainsX includes both ends, so on a
        // shared edge the earlier block in the array wins: at x 60, with blocks 0..60 and 60..61,
        // the first one is chosen.
        SelectedBlock = _ResizedBlocks?.FirstOrDefault(b => b.HasLabeledSpan && b.ContainsX(pos.X));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (_HighlightedBlock != null)
        {
            var arg = new UtilizationBlockEventArgs(_HighlightedBlock);
            // WPF raises MouseDown with ClickCount 1 on the first press of a double-click, so a
            // double-click raises BlockClicked first and then BlockDoubleClicked.
            if (e.ClickCount >= 2)
                BlockDoubleClicked?.Invoke(this, arg);
            else
                BlockClicked?.Invoke(this, arg);
        }

    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        SelectedBlock = null;
    }

    /// <summary>
    /// Pixel thresholds. MinimalDistance is the smallest gap or neutral block, and also the
    /// distance within which edges snap together; MinimalInterval is the smallest Increase or
    /// Decrease block.
    /// </summary>
    const int MinimalDistance = 4, MinimalInterval = 1;
    /// <summary>
    /// A whole-pixel slice of the bar. Span holds a single span; once narrow neutral spans are
    /// merged into the block, Spans holds them all and Span is null. Background blocks have
    /// neither.
    /// </summary>
    internal class UtilizationBlock
    {
        public int StartX;
        public int EndX;
        public Brush Brush;
        public UtilizationSpan Span;
        public List<UtilizationSpan> Spans;
        public bool HasLabeledSpan => Span is LabeledUtilizationSpan || (Spans?.OfType<LabeledUtilizationSpan>().FirstOrDefault() != null);
        public bool ContainsX(double pos) => pos >= StartX && pos <= EndX;
        public override string ToString() => $"{StartX} .. {EndX}: {Brush}";
    }


    /// <summary>
    /// Output of RebuildBlocks in left-to-right order. It is null before the first successful
    /// rebuild and after a failed one.
    /// </summary>
    UtilizationBlock[] _ResizedBlocks;

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    /// <summary>
    /// Clamps a fraction to 0..1 so that spans outside the range are pinned to the bar's ends; for
    /// example, Start -0.2 becomes 0 and End 1.3 becomes 1.
    /// </summary>
    static double Saturate(double val)
    {
        if (val > 1)
            return 1;
        else if (val < 0)
            return 0;
        else
            return val;
    }
    private void RebuildBlocks()
    {
        try
        {
            var resized = new List<UtilizationBlock>();
            // The width is truncated to whole pixels. At zero width the method returns before
            // InvalidateVisual and keeps the old blocks.
            int w = (int)ActualWidth;
            if (w == 0)
                return;

            var items = (ItemsSource?.OfType<UtilizationSpan>()).EnsureNotNull().OrderBy(i => i.Start).ToArray();

            // With no items, or only zero-length ones, the whole bar becomes a single background
            // block.
            if (items.FirstOrDefault(i => i.End != i.Start) == null)
                resized.Add(new UtilizationBlock { Brush = BarBackground, StartX = 0, EndX = w });
            else
            {
                UtilizationBlock prev = null;
                bool useOddBrush = true;
                foreach (var item in items)
                {
                    // For example, with w 200 a span from 0.3 to 0.305 maps to pixels 60..61.
                    int resizedStart = (int)Math.Round(Saturate(item.Start) * w), resizedEnd = (int)Math.Round(Saturate(item.End) * w);
                    if (prev == null)
                    {
                        // A first span that starts within 4 px of the left edge is stretched to 0
                        // instead of leaving a sliver of background.
                        if (resizedStart < MinimalDistance)
                            resizedStart = 0;
                        else
                            resized.Add(new UtilizationBlock() { Brush = BarBackground, StartX = 0, EndX = resizedStart });
                    }

                    if (prev != null)
                    {
                        var prevEnd = prev.EndX;
                        // A gap of at least 4 px becomes a background block. A smaller gap is
                        // closed by starting this span at the previous block's end.
                        if (resizedStart - prevEnd >= MinimalDistance)
                        {
                            resized.Add(new UtilizationBlock { Brush = BarBackground, StartX = prevEnd, EndX = resizedStart });
                            useOddBrush = true;
                        }
                        else
                        {
                            resizedStart = prevEnd;
                            if (item.Kind != SpanKind.Neutral)
                            {
                                // A delta block shorter than 1 px is moved left to keep 1 px,
                                // which can overlap the previous block. For example, a zero-length
                                // span at 60 after a block ending at 60 becomes 59..60 and is
                                // painted over that block.
                                if (resizedEnd - resizedStart < MinimalInterval)
                                    resizedStart = resizedEnd - MinimalInterval;
                            }
                            else
                            {
                                // A neutral span under 4 px wide either takes 4 px from a previous
                                // unmerged block that is at least 8 px wide, or is merged into the
                                // previous block.
                                if (resizedEnd - resizedStart < MinimalDistance)
                                {
                                    if (prev.EndX - prev.StartX >= MinimalDistance * 2 && prev.Spans == null)
                                    {
                                        // For example, with a previous block 0..10 and a span
                                        // 10..12, the span becomes 8..12 and the previous block
                                        // shrinks to 0..8.
                                        resizedStart = resizedEnd - MinimalDistance;
                                        prev.EndX = resizedStart;
                                    }
                                    else
                                    {
                                        // When merging, the previous block's Span moves into
                                        // Spans, the item joins it and the block grows to cover
                                        // the item's end. No new block is added, and the odd/even
                                        // brush does not flip.
                                        if (prev.Spans == null)
                                        {
                                            prev.Spans = new List<UtilizationSpan> { prev.Span };
                                            prev.Span = null;
                                        }
                                        prev.Spans.Add(item);
                                        prev.EndX = Math.Max(prev.EndX, resizedEnd);
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    // minWidth is an end coordinate: the start plus the minimum width for the
                    // span's kind, capped at w. For example, a neutral span starting at 198 with w
                    // 200 ends at 200, not 202.
                    int minWidth = Math.Min(w, resizedStart + (item.Kind == SpanKind.Neutral ? MinimalDistance : MinimalInterval));
                    if (resizedEnd < minWidth)
                        resizedEnd = minWidth;
                    Brush brush;

                    if (item.Kind == SpanKind.Neutral)
                    {
                        brush = useOddBrush ? OddBrush : EvenBrush;
                        useOddBrush = !useOddBrush;
                    }
                    else
                        brush = (item.Kind == SpanKind.Increase) ? GreenDeltaBrush : RedDeltaBrush;
                    resized.Add(prev = new UtilizationBlock { Brush = brush, StartX = resizedStart, EndX = resizedEnd, Span = item});
                }
                // resized cannot be empty here, because the first item always adds a block.
                // Trailing space under 4 px is absorbed into the last block; otherwise a
                // background block fills it.
                var last = resized[resized.Count - 1];
                if (w - last.EndX < MinimalDistance)
                    last.EndX = w;
                else
                    resized.Add(new UtilizationBlock { Brush = BarBackground, StartX = last.EndX, EndX = w });
            }

            _ResizedBlocks = resized.ToArray();
        }
        catch (Exception ex)
        {
            // After a failure the bar shows no blocks, and the exception is passed to
            // StickyWindowHelper.ReportToCurrent.
            StickyWindowHelper.ReportToCurrent(ex, "failed to place utilization blocks");
            _ResizedBlocks = null;
        }
        InvalidateVisual();
    }

    public IEnumerable ItemsSource
    {
        get { return (IEnumerable)GetValue(ItemsSourceProperty); }
        set { SetValue(ItemsSourceProperty, value); }
    }
    public IEnumerable ExtraHighlightsSource
    {
        get { return (IEnumerable)GetValue(ExtraHighlightsSourceProperty); }
        set { SetValue(ExtraHighlightsSourceProperty, value); }
    }
    public Brush RedDeltaBrush
    {
        get { return (Brush)GetValue(RedDeltaBrushProperty); }
        set { SetValue(RedDeltaBrushProperty, value); }
    }

    public Brush BarBackground
    {
        get { return (Brush)GetValue(BarBackgroundProperty); }
        set { SetValue(BarBackgroundProperty, value); }
    }

    public Brush GreenDeltaBrush
    {
        get { return (Brush)GetValue(GreenDeltaBrushProperty); }
        set { SetValue(GreenDeltaBrushProperty, value); }
    }


    public Brush OddBrush
    {
        get { return (Brush)GetValue(OddBrushProperty); }
        set { SetValue(OddBrushProperty, value); }
    }

    public Brush EvenBrush
    {
        get { return (Brush)GetValue(EvenBrushProperty); }
        set { SetValue(EvenBrushProperty, value); }
    }

    public Brush BorderBrush
    {
        get { return (Brush)GetValue(BorderBrushProperty); }
        set { SetValue(BorderBrushProperty, value); }
    }

    public double BorderWidth
    {
        get { return (double)GetValue(BorderWidthProperty); }
        set { SetValue(BorderWidthProperty, value); }
    }

    public Brush HighlightBrush
    {
        get { return (Brush)GetValue(HighlightBrushProperty); }
        set { SetValue(HighlightBrushProperty, value); }
    }

    public double HighlightBorderWidth
    {
        get { return (double)GetValue(HighlightBorderWidthProperty); }
        set { SetValue(HighlightBorderWidthProperty, value); }
    }

    /// <summary>
    /// Built in OnPropertyChanged from the matching brush and width properties, and null while the
    /// matching brush is null.
    /// </summary>
    Pen _BorderPen, _HighlightPen;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        double height = ActualHeight;

        try
        {
            // Blocks fill the full height and have no outline.
            foreach (var r in _ResizedBlocks.EnsureNotNull())
                drawingContext.DrawRectangle(r.Brush, null, new Rect(r.StartX, 0, r.EndX - r.StartX, height));

            if (_HighlightPen != null)
            {
                // The hovered block's outline replaces the extra highlights. Extra spans are
                // placed by their raw fractions times ActualWidth, not by the pixel-snapped
                // blocks.
                if (_HighlightedBlock != null)
                    drawingContext.DrawRectangle(null, _HighlightPen, new Rect(_HighlightedBlock.StartX, BorderWidth, _HighlightedBlock.EndX - _HighlightedBlock.StartX, height - BorderWidth * 2));
                else
                    foreach (var item in ExtraHighlightsSource.EnsureNotNull().OfType<UtilizationSpan>())
                        drawingContext.DrawRectangle(null, _HighlightPen, new Rect(item.Start * ActualWidth, BorderWidth, (item.End - item.Start) * ActualWidth, height - BorderWidth * 2));


            }

            // Drawn last so that the border sits on top of the blocks and highlights.
            drawingContext.DrawRectangle(null, _BorderPen, new Rect(0, 0, ActualWidth, height));
        }
        catch(Exception ex)
        {
            StickyWindowHelper.ReportToCurrent(ex, "failed to render memory bar");
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Only changes to the items or the width require a rebuild. Brush and width changes only
        // replace the cached pen.
        if (e.Property == ItemsSourceProperty || e.Property == ActualWidthProperty)
            RebuildBlocks();
        else if (e.Property == BorderBrushProperty || e.Property == BorderWidthProperty)
        {
            if (BorderBrush != null)
                _BorderPen = new Pen(BorderBrush, BorderWidth);
            else
                _BorderPen = null;
        }
        else if (e.Property == HighlightBrushProperty || e.Property == HighlightBorderWidthProperty)
        {
            if (HighlightBrush != null)
                _HighlightPen = new Pen(HighlightBrush, HighlightBorderWidth);
            else
                _HighlightPen = null;
        }
        else if (e.Property == ExtraHighlightsSourceProperty)
            this.InvalidateVisual();
    }
}
