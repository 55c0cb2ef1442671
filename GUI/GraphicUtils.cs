/*
 * Builds overlays for the editor. GeometryMarker is a layout element that draws the outline of a
 * geometry taken from the host's styles. The extension methods wrap an IHighlightSource in a
 * CachedMarkerSet, which scales document ranges to the track height. It merges ranges that lie
 * close together and splits them where the kind changes, so no mark is shorter than the theme's
 * minimum. Results are reused until the track height, the whole height or the highlighter's
 * Generation changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

public class GeometryMarker : LayoutElementBase, IPositioned
{
    private readonly int _BorderThickness;
    private readonly Brush _Brush;
    private readonly int _LeftPadding;
    private readonly IconGeometry _FormattedText;
    private readonly Size _Size;

    public GeometryMarker(LayoutDestination destination, int borderThickness, Brush brush, AppHost host, object s, int leftPaddingInPixels, int rightPadding)
    :base(destination)
    {
        _BorderThickness = borderThickness;
        _Brush = brush;
        _LeftPadding = leftPaddingInPixels;
        _FormattedText = host.Styles.GetSettingResult(s, new IndexHolder { Index = borderThickness });

        // Width is the geometry's width plus both paddings, e.g. 20 + 2 + 3 = 25; height is
        // borderThickness.
        _Size = new Size(_FormattedText.Size.Width + leftPaddingInPixels + rightPadding, borderThickness);
    }

    public Size Extent => _Size;

    public override Size Measure(Size availableSize)
    {
        return Extent;
    }

    public override void Render(DrawingContext dc)
    {
        if (_FormattedText.Geometry != null)
        {
            // Draws the outline only: a 1-pixel pen in the marker's brush, using the geometry's
            // line join, with no fill.
            dc.DrawGeometry(null, new Pen(_Brush, 1.0)
            {
                LineJoin = _FormattedText.Join
            }, _FormattedText.Geometry);
        }
    }

    Vector IPositioned.Offset => Offset;
}

public static class ScrollBarMarkerExtensions
{
    public static IScrollMarkSource GetScrollBarMarkers<T>(this ThemeManager themeManager, IHighlightSource<T> highlighter) where T : struct, Enum
    {
        // If either argument is null, the method gives no marker source instead of throwing.
        if (highlighter == null || themeManager == null)
            return null;
        var brushMap = themeManager.GetColorProvider<T>(ThemeManager.LookupOptions.ThrowIfMissing);
        return new CachedMarkerSet<T>(highlighter, new MarkerAttributeProvider<T>(brushMap));
    }

    public static IScrollMarkSource CreateScrollBarMarkers<T>(IHighlightSource<T> highlighter, IAttributeMerger<T> merger) where T : struct, Enum
    {
        return new CachedMarkerSet<T>(highlighter, merger);
    }

    public class MarkerAttributeProvider<T> : IAttributeMerger<T> where T: Enum
    {
        private readonly IEnumBrushMap<T> _brushMap;

        public MarkerAttributeProvider(IEnumBrushMap<T> brushMap)
        {
            _brushMap = brushMap;
        }

        public OverlayBlockStyle GetAttributesForType(T value)
        {
            return new OverlayBlockStyle(_brushMap.GetBrush(value), false);
        }

        public T CombineValues(T left, T right)
        {
            // When marks merge, the kind with the larger underlying value wins; equal values
            // return right.
            return Convert.ToInt32(left) > Convert.ToInt32(right) ? left : right;
        }
    }

    private class CachedMarkerSet<T> : IScrollMarkSource where T : struct, Enum
    {
        private IHighlightSource<T> _highlighter;
        private readonly IAttributeMerger<T> _attributesForType;
        private OverlaySegment[] _itemsCached;
        private int _cachedItemHeight, _cachedWholeHeight, _cachedGeneration;
        private T _lastValue;

        public int Generation => _highlighter.Generation;

        EqualityComparer<T> _comparer = EqualityComparer<T>.Default;
        public CachedMarkerSet(IHighlightSource<T> highlighter, IAttributeMerger<T> attributesForType)
        {
            _highlighter = highlighter;
            _attributesForType = attributesForType;
            _itemsCached = null;
            _cachedItemHeight = -1;
            _cachedWholeHeight = -1;
            _cachedGeneration = -1;
        }

        public OverlaySegment[] GetScrollMarks(int viewportHeight, int wholeHeight, ScrollBarTheme theme)
        {
            if (_itemsCached != null && _cachedItemHeight == viewportHeight && _cachedWholeHeight == wholeHeight && _cachedGeneration == _highlighter.Generation)
                return _itemsCached;
            // The heights must be stored before GetItemsSlow runs, because ScaleToTrack reads
            // these fields.
            _cachedItemHeight = viewportHeight;
            _cachedWholeHeight = wholeHeight;
            _cachedGeneration = _highlighter.Generation;
            _itemsCached = GetItemsSlow(theme);
            return _itemsCached;
        }

        public int ScaleToTrack(int mouseY)
        {
            // Values outside 0..wholeHeight map to 0 rather than being clamped, and a zero height
            // avoids dividing by zero. Example: 500 with heights 200 and 1000 gives 500 × 200 /
            // 1000 = 100.
            if (mouseY < 0 || mouseY > _cachedWholeHeight || _cachedWholeHeight == 0)
                return 0;
            return mouseY * _cachedItemHeight / _cachedWholeHeight;
        }

        private OverlaySegment[] GetItemsSlow(ScrollBarTheme theme)
        {
            var marks = _highlighter.GetHighlightBlocks();

            List<OverlaySegment> result = new List<OverlaySegment>();
            OverlaySegment lastBlock = new OverlaySegment();
            foreach (var h in marks ?? new EnumRange<T>[0])
            {
                var s = ScaleToTrack(h.Start);
                var e = ScaleToTrack(h.End);
                // Can be zero or negative for a short range; the new-block branch raises it to
                // MinimumHighlightBlockLength.
                var newLength = e - s;

                // A range starts a new mark when no mark is open, or when it begins past the open
                // mark's end plus the minimum length and the spacing. Example with minimum 3 and
                // spacing 2: a mark at 10 with length 3 ends at 13, so a range must start at 18 or
                // later to stand alone.
                if (lastBlock.Length == 0 || s >= lastBlock.End + theme.MinimumHighlightBlockLength +
                    theme.MinimumHighlightBlockSpacing)
                {
                    if (lastBlock.Length > 0)
                        result.Add(lastBlock);
                    _lastValue = h.Kind;
                    lastBlock = new OverlaySegment(_attributesForType.GetAttributesForType(h.Kind), s,
                        Math.Max(theme.MinimumHighlightBlockLength, newLength));
                }
                else
                {
                    // The merged end covers both ranges and keeps the open mark at least the
                    // minimum length.
                    var updatedEnd = Math.Max(Math.Max(lastBlock.End, e), lastBlock.Start + theme.MinimumHighlightBlockLength);

                    // A different kind splits the mark only if both parts can reach the minimum
                    // length; otherwise the kinds merge. In the example, a range of another kind
                    // scaled to 14..20 gives updatedEnd 20 and a span of 10, which is at least 6.
                    // middleStart is then 14, so the old mark keeps 10..14 and the new one takes
                    // 14..20.
                    if (!_comparer.Equals(h.Kind, _lastValue) && updatedEnd - lastBlock.Start >= 2 * theme.MinimumHighlightBlockLength)
                    {
                        var middleStart = Math.Max(s, lastBlock.Start + theme.MinimumHighlightBlockLength);
                        middleStart = Math.Min(middleStart, updatedEnd - theme.MinimumHighlightBlockLength);
                        result.Add(new OverlaySegment(lastBlock.Style, lastBlock.Start, middleStart - lastBlock.Start));
                        lastBlock = new OverlaySegment(_attributesForType.GetAttributesForType(h.Kind), middleStart, updatedEnd - middleStart);
                        _lastValue = h.Kind;
                    }
                    else
                    {
                        // CombineValues picks the kind whose style colors the merged mark.
                        _lastValue = _attributesForType.CombineValues(_lastValue, h.Kind);
                        lastBlock = new OverlaySegment(_attributesForType.GetAttributesForType(_lastValue), lastBlock.Start, updatedEnd - lastBlock.Start);
                    }
                }
            }
            if (lastBlock.Length > 0)
                result.Add(lastBlock);

            return result.ToArray();
        }
    }
}
