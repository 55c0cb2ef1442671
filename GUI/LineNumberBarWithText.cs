/*
 * Line-number bar that draws each line's label as a glyph run. Subclasses supply the label text
 * and the character count of the widest label.
 */
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

public abstract class LineNumberBarWithText : LineNumberBar
{
    /// <summary>
    /// Set as a side effect of MeasureOverride and passed to new elements for right-alignment; it
    /// stays 0 until the first measure.
    /// </summary>
    protected double measuredWidth;

    protected abstract string GetLineText(ILineRenderContext context);

    protected abstract int MaxTextWidthInCharacters { get; }

    protected LineNumberBarWithText(AdvancedEditorPresenter presenter)
        : base(presenter)
    {
    }

    /// <summary>
    /// Width is CapitalMWidth × MaxTextWidthInCharacters plus padding on both sides, e.g. 8 × 5 +
    /// 2 × 4 = 48.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        return new Size(measuredWidth = presenter.GlyphFactory.CapitalMWidth * MaxTextWidthInCharacters + presenter.PortableTheme.LineNumberBarPadding * 2, availableSize.Height);
    }

    protected override ILineLayoutElement CreateLineElement(ILineRenderContext context, ILineLayoutElement existingElement)
    {
        if (context.ViewMode == DisplayKind.Minimap)
            return null;

        string text = GetLineText(context);
        if (text == null)
            return null;

        var existing = existingElement as LineNumberGlyphElement;
        // An existing element with the same text is reused, so a glyph run is built only when a
        // line's label changes.
        if (existing != null && existing.Text == text)
            return existing;

        double[] advanceWidths;
        GlyphRun glyphRun = presenter.GlyphFactory.GetGlyphRun(text, out advanceWidths);
        return new LineNumberGlyphElement(this, glyphRun, advanceWidths, presenter.PortableTheme.LineNumberText, presenter.GlyphFactory.LineHeight, Target, text, measuredWidth)
        {
            LayoutKind = LayoutMode.Wrap
        };
    }
}
