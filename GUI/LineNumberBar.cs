/*
 * Base for a left-docked gutter whose per-line elements are built during the editor's layout
 * passes and placed on an attached layer. BeginLayoutPass returns a LayoutPassScope, which
 * forwards each line to the subclass's CreateLineElement. The bar itself only paints the
 * presenter's background and clips the layer's drawing to its bounds.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

public abstract class LineNumberBar : PortableSimpleControlWithChildren, ILayoutNodeWithDestination, IEdgeDockedControl, ILayoutPassProvider
{
    protected readonly AdvancedEditorPresenter presenter;

    protected abstract ILineLayoutElement CreateLineElement(ILineRenderContext context, ILineLayoutElement existingElement);

    public FrameworkElement Control => this;
    public PortableDirection Edge => PortableDirection.Left;
    public virtual int Order => 0;

    public ILayoutPassProvider HostElement => this;
    public LayoutDestination Target => layer;

    /// <summary>
    /// The field initializer creates it, so it exists before the constructor adds it as a child and
    /// before Target reads it.
    /// </summary>
    protected AttachedVisualHost layer = new AttachedVisualHost();

    protected LineNumberBar(AdvancedEditorPresenter presenter)
    {
        this.presenter = presenter;
        Children.Add(layer);
        ClipToBounds = true;
    }

    public ILineLayoutBuilder BeginLayoutPass(IEditorRenderContext context)
    {
        return new LayoutPassScope(this);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
        dc.DrawRectangle(presenter.Background, null, rect);
    }

    protected class LineNumberGlyphElement : TextRunElement
    {
        private readonly LineNumberBar _Owner;
        private readonly double _BarWidth;

        public LineNumberGlyphElement(LineNumberBar owner, GlyphRun glyphRun, double[] advanceWidths, Brush brush, int baseline, LayoutDestination destination, string text, double barWidth)
            : base(glyphRun, advanceWidths, brush, baseline, destination, text)
        {
            _Owner = owner;
            _BarWidth = barWidth;
        }

        public override void ArrangeOnLayer(ILineRenderContext context, ArrangeSlot slot)
        {
            // Right-aligns the text against the bar's right edge minus the padding. Example: bar
            // width 48, text width 16 and padding 4 put the text at slot left + 28.
            Context.Offset = new Vector(slot.Bounds.Left + _BarWidth - Extent.Width - _Owner.presenter.PortableTheme.LineNumberBarPadding, slot.Bounds.Top);
        }
    }

    protected class LayoutPassScope : ILineLayoutBuilder, IDisposable
    {
        private LineNumberBar _Owner;

        public LayoutPassScope(LineNumberBar owner)
        {
            _Owner = owner;
        }

        public ExpansionState Pass => ExpansionState.Collapsed;

        public ILineLayoutElement CreateLineRelatedElement(ILineRenderContext context, ILineLayoutElement existingElement)
        {
            return _Owner.CreateLineElement(context, existingElement);
        }

        /// <summary>
        /// Nothing to release; the scope holds only its owner.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
