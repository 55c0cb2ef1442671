/*
 * Draws per-line background highlights in the advanced editor from diagnostic tokens.
 * HighlightLayer creates a HighlightLayoutPass for each render context. For every line, the pass
 * collects the line's own issue token, its markers and its related locations into pixel segments
 * and wraps them in a HighlightSegmentElement. An element from an earlier pass is reused when
 * nothing has changed. StaticHighlightLayer keeps only right-hand warnings and errors, sends them
 * to the static overlay layer and draws them as thin lines over the non-whitespace text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor;
using MeldeTia.Tools;
using ZalmeZa.Editor.Interfaces;

public class HighlightLayer : ILayoutPassProvider
{
	readonly AdvancedEditorPresenter _Host;
	readonly EnumBrushTable<AdvancedTextHighlightKind> _HighlightKindToBrushMapping;
	/// <summary>
	/// Set by subclasses before any pass begins. It chooses the non-whitespace area, the dimmed
	/// stale-line brush, line drawing instead of filled rectangles, and skipping fragment-mode
	/// lines.
	/// </summary>
	protected bool UseNonWhitespaceArea;

	public HighlightLayer(AdvancedEditorPresenter host, EnumBrushTable<AdvancedTextHighlightKind> highlightKindToBrushMapping)
	{	_Host = host;
		_HighlightKindToBrushMapping = highlightKindToBrushMapping;
	}

	public ILineLayoutBuilder BeginLayoutPass(IEditorRenderContext fragment)
	{
		return new HighlightLayoutPass(this, fragment.View, _Host, fragment.Theme);
	}

	/// <summary>
	/// Hook that filters token kinds; the base layer accepts every kind.
	/// </summary>
	protected virtual bool ShouldHighlight(AdvancedTextHighlightKind kind) => true;
	protected virtual LayoutDestination GetLayer(ILineRenderContext context) => context.BelowSelectionHighlightLayer;

	public class HighlightSegmentElement : LayoutElementBase, ILineLayoutElement
	{
		public readonly HighlightSegment[] Segments;
		readonly Rect HostArea;
		readonly bool DrawSquiggly;
		readonly Pen _HighlightOutline;
		public struct HighlightSegment
		{
			public readonly int StartX;
			public readonly int EndX;
			public readonly Brush Brush;
			public HighlightSegment(int start, int end, Brush brush)
			{	StartX = start;
				EndX = end;
				Brush = brush;
			}

			public override string ToString()
			{
				return $"{StartX}..{EndX}/{Brush}";
			}
		}

		public HighlightSegmentElement(LayoutDestination panel, Rect hostArea, IEnumerable<HighlightSegment> ranges, bool drawSquiggly, Pen highlightOutline = null) : base(panel)
		{	Segments = ranges.ToArray();
			LayoutKind = LayoutMode.Stretch;
			HostArea = hostArea;
			DrawSquiggly = drawSquiggly;
			_HighlightOutline = highlightOutline;
		}

		public override Size Measure(Size availableSize)
		{
			// Width is the EndX of the last segment, or 0 when there are none. Height reaches the
			// host area's bottom.
			return new Size(Segments.LastOrDefault().EndX, HostArea.Bottom);
		}

		public override void Render(DrawingContext cx)
		{	foreach (var r in Segments)
				if (r.Brush != null && r.EndX > r.StartX)
				{	if (DrawSquiggly)
					{	double y = (int)(HostArea.Top + HostArea.Height / 2) + 0.5;
						cx.DrawLine(new Pen(r.Brush, 1), new Point(r.StartX, y), new Point(r.EndX, y));
					}
					else
					{	cx.DrawRectangle(r.Brush, _HighlightOutline, new Rect(r.StartX, HostArea.Top, r.EndX - r.StartX, HostArea.Height));
					}
				}
		}

		public override void ArrangeOnLayer(ILineRenderContext line, ArrangeSlot position)
		{
			base.ArrangeOnLayer(line, position);
		}

		public bool SegmentsEqual(List<HighlightSegment> ranges)
		{
			return Segments.SequenceEqual(ranges);
		}
	
		public bool MatchesBounds(Rect hostArea)
		{
			// Only Top and Height are compared, so a change in width alone does not force a new
			// element.
			if (HostArea.Top != hostArea.Top)
				return false;
			if (HostArea.Height != hostArea.Height)
				return false;
			return true;
		}
	}

	class HighlightLayoutPass : ILineLayoutBuilder, System.IDisposable
	{
		readonly HighlightLayer _Layer;
		readonly IOutlineCursor _View;
		private readonly Brush _StaleLineBrush;

		public ExpansionState Pass => ExpansionState.Expanded;
		public HighlightLayoutPass(HighlightLayer layer, IOutlineCursor view, AdvancedEditorPresenter presenter, AdvancedEditorTheme theme)
		{	_Layer = layer;
			_View = view;
			// The stale brush is the presenter's foreground colour with alpha taken from the theme
			// percentage. For example, 40 gives 40*255/100 = 102. It replaces every per-kind brush
			// in this pass.
			if (_Layer.UseNonWhitespaceArea)
			{	var stalerBrush = presenter.Foreground as SolidColorBrush;
				if (stalerBrush != null)
				{	var c = stalerBrush.Color;
					_StaleLineBrush = new SolidColorBrush(Color.FromArgb((byte)(theme.StaleLineOpacity * 255 / 100), c.R, c.G, c.B));
				}
			}
		}

		struct SegmentSpan
		{
			public readonly Brush Brush;
			public TextPosition Start;
			public TextPosition End;

			public SegmentSpan(Brush brush, TextPosition start, TextPosition end)
			{	Brush = brush;
				Start = start;
				End = end;
			}
		}

		/// <summary>
		/// Yields marker ranges first and then related locations. Kinds rejected by ShouldHighlight
		/// and kinds whose brush is null are skipped. A missing start or end marker gives a default
		/// position. A related location runs from character 0 of its start span to the full length
		/// of its end span.
		/// </summary>
		IEnumerable<SegmentSpan> EnumerateRanges(TextLine line, IEnumerable<TokenItem> items, IEnumerable<LineEntry> entries)
		{	foreach (var item in items.EnsureNotNull())
				if (!_Layer.ShouldHighlight(((HighlightToken)item).GetHighlightKind()))
					continue;
				else if (_Layer._HighlightKindToBrushMapping.Get(((HighlightToken)item).GetHighlightKind()).Brush is Brush currentBrush)
				{	var itemStart = ((IHighlightRange)item).GetStartMarker()?.GetPosition() ?? default;
					var itemEnd = ((IHighlightRange)item).GetEndMarker()?.GetPosition() ?? default;
					yield return new SegmentSpan(currentBrush, itemStart, itemEnd);
				}

			foreach (var entry in entries.EnsureNotNull())
			{	var token = entry.GetToken() as HighlightToken;
				if (token == null || !_Layer.ShouldHighlight(token.GetHighlightKind()))
					continue;
				if (_Layer._HighlightKindToBrushMapping.Get(token.GetHighlightKind()).Brush is Brush currentBrush)
				{	yield return new SegmentSpan(currentBrush, new TextPosition(line, entry.GetStartSpan(), 0), new TextPosition(line, entry.GetEndSpan(), entry.GetEndSpan()?.GetLength() ?? 0));
				}
			}
		}

		#region ILineLayoutBuilder Members

		public ILineLayoutElement CreateLineRelatedElement(ILineRenderContext line, ILineLayoutElement lastExistingElement)
		{
			// The static layer draws nothing for lines shown in fragment mode.
			if (_Layer.UseNonWhitespaceArea && line.ViewMode == ViewMode.Fragment)
				return null;
			// The first whole-line issue token gives one segment across the chosen area, either
			// non-whitespace or inline.
			var token = line.Line?.EnumerateIssues(true)?.OfType<HighlightToken>()?.FirstOrDefault();
			List<HighlightSegmentElement.HighlightSegment> highlightedRanges = null;
			if (token != null && _Layer.ShouldHighlight(token.GetHighlightKind()))
			{	var brush = _StaleLineBrush ?? _Layer._HighlightKindToBrushMapping.Get(token.GetHighlightKind()).Brush;
				if (brush != null)
				{	if (_Layer.UseNonWhitespaceArea)
					{	var rc = line.NonWhitespaceTextAreaRelativeToLine;
						highlightedRanges = new List<HighlightSegmentElement.HighlightSegment>()
							{	new HighlightSegmentElement.HighlightSegment((int)rc.Left, (int)rc.Right, brush)
							};
					}
					else
					{	var rc = line.InlineAreaRelativeToLine;
						highlightedRanges = new List<HighlightSegmentElement.HighlightSegment>()
						{	new HighlightSegmentElement.HighlightSegment((int)rc.Left, (int)rc.Right, brush)
						};
					}
				}
			}
			if (line.Line is ITokenLine sourceLine)
			{	var allItems = sourceLine.GetMarkers()?.Select(m => m.GetRange()).OfType<TokenItem>().Distinct();
				var allLocations = (sourceLine as ITokenSource)?.GetRelatedLocations();

				if (allItems != null || allLocations != null)
					foreach (var range in EnumerateRanges(line.Line, allItems, allLocations))
					{	var start = range.Start.Line == line.Line ? line.StructuredPositionToPixels(range.Start.IndexInLine, range.Start.CharacterInIndex).x : line.StructuredPositionToPixels(null, 0).x;
						var end = range.End.Line == line.Line ? line.StructuredPositionToPixels(range.End.IndexInLine, range.End.CharacterInIndex).x : line.StructuredPositionToPixels(null, int.MaxValue).x;
						if (highlightedRanges == null)
							highlightedRanges = new List<HighlightSegmentElement.HighlightSegment>();
						highlightedRanges.Add(new HighlightSegmentElement.HighlightSegment((int)start, (int)end, _StaleLineBrush ?? range.Brush));
					}
			}
			if (highlightedRanges != null)
			{	var hostArea = line.InlineAreaRelativeToLine;
				// The previous element is returned when its segments are equal element by element
				// and its top and height match, which saves rebuilding it.
				if (lastExistingElement is HighlightSegmentElement e && e.Segments.SequenceEqual(highlightedRanges) && e.MatchesBounds(hostArea))
					return lastExistingElement;
				return new HighlightSegmentElement(_Layer.GetLayer(line), hostArea, highlightedRanges, _Layer.UseNonWhitespaceArea, null);
			}
			return null;
		}


		public void Dispose()
		{
		}

		#endregion
	}
}

public class StaticHighlightLayer : HighlightLayer
{
	public StaticHighlightLayer(AdvancedEditorPresenter host, EnumBrushTable<AdvancedTextHighlightKind> highlightKindToBrushMapping) : base(host, highlightKindToBrushMapping)
	{
		UseNonWhitespaceArea = true;
	}
	protected override LayoutDestination GetLayer(ILineRenderContext context) => context.StaticOverlayLayer;
	/// <summary>
	/// Only right-hand warnings and errors reach this layer.
	/// </summary>
	protected override bool ShouldHighlight(AdvancedTextHighlightKind kind) => kind == AdvancedTextHighlightKind.RightHandWarning || kind == AdvancedTextHighlightKind.RightHandError;
}
