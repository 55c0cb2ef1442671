/*
 * Draws an icon outline that the host's style settings supply for Value, sized to the height the
 * control is given. Changing Value clears the cached glyph and asks for a new measure and render,
 * while changing Foreground only redraws. MeasureOverride and OnRender both go through
 * ResolveGlyph, which caches its first result. Later calls with other sizes therefore get the same
 * glyph until Value changes. Errors during lookup, measure or render are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    public class RuleBasedGlyphPresenter : Control
    {
        public object Value { get { return ValueProperty.GetValue(this); } set { ValueProperty.SetValue(this, value); } }

        public static readonly TypedProperty<object> ValueProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<RuleBasedGlyphPresenter>("Value", null, PropertyOptions.None);

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ValueProperty.IsProperty(e.Property))
            {
                _CachedGlyph = null;
                InvalidateMeasure();
                InvalidateVisual();
            }
            else if (e.Property == ForegroundProperty)
                InvalidateVisual();
        }

        AppHost _Service;
        IconGeometry? _CachedGlyph;

        IconGeometry ResolveGlyph(int size)
        {
            try
            {
                if (_Service == null)
                    _Service = AppHost.FromElement(this, false);
                // With no host or style set, the null-conditional chain gives a default
                // IconGeometry, and that default is cached like any real result. The size argument
                // only matters on the first call after Value changes.
                return _CachedGlyph ?? (_CachedGlyph = (_Service?.Styles?.GetSettingResult(Value, new IndexHolder { Index = size })).GetValueOrDefault()).Value;
            }
            catch
            {
                return new IconGeometry();
            }
        }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            try
            {
                int newSz = 16;
                // Heights outside the open range 0 to 1000, including the infinity of an
                // unconstrained layout, fall back to 16; a height of 24.7 gives newSz 24.
                if (availableSize.Height > 0 && availableSize.Height < 1000)
                    newSz = (int)availableSize.Height;

                var glyph = ResolveGlyph(newSz);
                if (glyph.Geometry != null)
                {
                    var sz = glyph.Size;
                    // Width follows the glyph's aspect ratio: a 20 by 10 glyph at newSz 24
                    // measures 48 by 24.
                    double aspect = sz.Width / sz.Height;
                    return new Size((int)Math.Round(newSz * aspect), newSz);
                }
            }
            catch
            {
            }
            // Reached when there is no geometry or when measuring threw.
            return base.MeasureOverride(availableSize);
        }

        protected override void OnRender(DrawingContext dc)
        {
            try
            {
                DoRender(dc, ActualHeight);
            }
            catch
            {
            }
            base.OnRender(dc);
        }

        private void DoRender(DrawingContext dc, double size)
        {
            var glyph = ResolveGlyph((int)Math.Round(size));
            if (glyph.Geometry != null)
                dc.DrawGeometry(null, new Pen(Foreground, 1) { LineJoin = glyph.Join }, glyph.Geometry);
        }
    }
}
