/*
 * Builds glyph runs and measures single-character widths using the glyph typeface of a control's
 * font. When any character lacks a glyph, the whole string is redone in the system message font.
 * Glyph advances and the baseline are rounded to whole units, and the widths of M and space are
 * cached after their first lookup.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

public class GlyphTextMeasurer
{
    private readonly double _FontSize;
    public readonly int LineHeight;
    readonly GlyphTypeface _Glyphs;
    /// <summary>
    /// True only for instances made from a control. The fallback instance has it false, so it
    /// substitutes '?' rather than falling back again.
    /// </summary>
    readonly bool _GlyphsAreBuiltIn;
    GlyphTextMeasurer _FallbackFont;
    double? _EmWidth, _SpaceWidth;

    public GlyphTextMeasurer(Dravidor.GUI.Portable.Abstractions.PortableSimpleControl lbl)
    {
        var typeface = new Typeface(lbl.FontFamily, lbl.FontStyle, lbl.FontWeight, lbl.FontStretch);
        if(!typeface.TryGetGlyphTypeface(out _Glyphs))
            throw new Exception("Failed to get GlyphTypeface");
        _FontSize = lbl.FontSize;
        // Glyph height is relative to the em size; for example, size 12 with height 1.15 gives
        // 13.8, rounded to 14.
        LineHeight = (int)Math.Round(_FontSize * _Glyphs.Height);
        _GlyphsAreBuiltIn = true;
    }

    private GlyphTextMeasurer(FontFamily family, double size)
    {
        var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        if(!typeface.TryGetGlyphTypeface(out _Glyphs))
            throw new Exception("Failed to get GlyphTypeface");
        _FontSize = size;
        LineHeight = (int)Math.Round(_FontSize * _Glyphs.Height);
    }

    //https://stackoverflow.com/questions/47798059/glyphtypeface-drawglyphoffsets-does-not-draw-non-ascii-characters
    public GlyphRun GetGlyphRun(string s, out double[] advanceWidths)
    {
        var glyphs = new ushort[s.Length];
        advanceWidths = new double[s.Length];

        for(int i = 0; i < s.Length; i++)
        {
            // The first unmapped character sends the whole string to the fallback font. That font
            // is created once and kept for later calls.
            if(!_Glyphs.CharacterToGlyphMap.TryGetValue(s[i], out var index))
            {
                if(_GlyphsAreBuiltIn)
                {
                    if(_FallbackFont == null)
                        _FallbackFont = new GlyphTextMeasurer(SystemFonts.MessageFontFamily, _FontSize);
                    return _FallbackFont.GetGlyphRun(s, out advanceWidths);
                }

                // In the fallback font a missing character becomes '?'. If '?' is missing too, the
                // slot keeps glyph 0 with zero advance.
                if(!_Glyphs.CharacterToGlyphMap.TryGetValue('?', out index))
                    continue;
            }

            glyphs[i] = index;
            // Advance widths are em-relative, so 0.5 at size 12 gives 6.
            advanceWidths[i] = Math.Round(_Glyphs.AdvanceWidths[index] * _FontSize);
        }

        double baseline = Math.Round(_Glyphs.Baseline * _FontSize); //Otherwise the letters are blurry
        return new GlyphRun(
                    _Glyphs, 0, false, _FontSize,
                    glyphs,
                    new Point(0.0, baseline),
                    advanceWidths,
                    null, null,
                    null, null, null, null);
    }

    /// <summary>
    /// Measured once, then served from the cached field.
    /// </summary>
    public double CapitalMWidth => _EmWidth ?? (_EmWidth = _GetSizeOfString("M")).Value;

    public double SpaceWidth => _SpaceWidth ?? (_SpaceWidth = _GetSizeOfString(" ")).Value;

    double _GetSizeOfString(string s)
    {
        GetGlyphRun(s, out var advw);
        // Gives the first character's advance, or 0 for an empty string.
        return advw.FirstOrDefault();
    }
}
