/*
 * Produces selection highlight elements line by line during a layout pass. The pass normalises the
 * selection against the view and, when the view's Anchor resolves it, keeps two versions: one for
 * ordinary lines and one for sub-line views, each driven by its own builder. A builder carries
 * state across calls, moving from None to Started at the selection start, or at once when the pass
 * begins inside the selection, and to Finished at the end line. The result for a line therefore
 * depends on the lines passed before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

/// <summary>
/// Starts a selection pass only when the selection range is valid; otherwise null means no
/// highlight this pass.
/// </summary>
public class SelectionLayoutProvider : ILayoutPassProvider
{
	public ILineLayoutBuilder BeginLayoutPass(IEditorRenderContext state)
	{
		if (state.SelectionRange.IsValid)
			return new SelectionLayoutPass(state.SelectionRange, state.Theme, state.AutoScrollDelta, state.View, state.ThemeOverrides);
		return null;

	}

	private class SelectionLayoutPass : ILineLayoutBuilder, IDisposable
	{
		private TextRange _normalizedSelection;
		private TextRange _originalSelection;
		private readonly IOutlineCursor _view;
		private readonly ThemeOverrideSet _themeOverrides;
		private readonly AdvancedEditorTheme _theme;
		private readonly int _autoScrollDelta;
		private readonly SelectionHighlightBuilder m_BackgroundLayerPass;
		private SelectionHighlightBuilder m_SelectionCache1;

		public ExpansionState Pass
		{
			get { return ExpansionState.Expanded; }
		}

		public SelectionLayoutPass(TextRange range, AdvancedEditorTheme theme, int autoScrollDelta, IOutlineCursor view, ThemeOverrideSet themeOverrides)
		{
			// When there is no Anchor or TryResolve fails, both selections fall back to the
			// normalised range.
			range = range.Normalize(view);
			
			IDocumentLoader adjuster = view.Anchor;
			if (adjuster == null || !adjuster.TryResolve(range, out _normalizedSelection, out _originalSelection))
				_normalizedSelection = _originalSelection = range;

			_view  = view;
			_themeOverrides = themeOverrides;
			_theme = theme;
			_autoScrollDelta = autoScrollDelta;
			// The builder for ordinary lines is made up front; the sub-line builder is made on
			// first use, with the original selection.
			m_BackgroundLayerPass = new SelectionHighlightBuilder(this, _normalizedSelection);
		}

		public ILineLayoutElement CreateLineRelatedElement(ILineRenderContext line, ILineLayoutElement lineElement)
		{
			if (line.ViewMode == DisplayKind.SubLine)
				return (m_SelectionCache1 ?? (m_SelectionCache1 = new SelectionHighlightBuilder(this, _originalSelection))).CreateElement(line, lineElement);
			else
				return m_BackgroundLayerPass.CreateElement(line, lineElement);
		}

		public void Dispose()
		{
		}

		private struct LineSpan
		{
			public int LineIndex;
			public double StartX;
			public double EndX;

			public LineSpan(int lineIndex, double startX, double endX)
			{
				LineIndex = lineIndex;
				StartX = startX;
				EndX = endX;
			}
		}

		private class MultiLineHighlightElement : LayoutElementBase, ILineLayoutElement
		{
			private readonly Brush _brush;
			public readonly Rect bounds;
			private readonly int _lineHeight;
			private readonly LineSpan[] _spans;

			public LineSpan[] Spans
			{
				get { return _spans; }
			}

			public MultiLineHighlightElement(LayoutDestination destination, Brush brush, Rect lineRectangle, LineSpan[] spans, int lineHeight) : base(destination)
			{
				_brush = brush;
				bounds = lineRectangle;
				_spans = spans;
				_lineHeight = lineHeight;
				LayoutKind = LayoutMode.Stretch;
			}

			public override System.Windows.Size Measure(System.Windows.Size availableSizeForLayer)
			{
				return new System.Windows.Size(bounds.Right, bounds.Bottom);
			}

			public override void Render(System.Windows.Media.DrawingContext dc)
			{
				// Each span becomes a row at LineIndex times line height in the element's own
				// coordinates, with a negative width clamped to 0.
				foreach (var line in Spans)
					dc.DrawRectangle(_brush, null,
					                 new Rect(line.StartX, line.LineIndex * _lineHeight, Math.Max(0, line.EndX - line.StartX), _lineHeight));
			}

			public override void ArrangeOnLayer(ILineRenderContext layout, ArrangeSlot arrangeParameters)
			{
				base.ArrangeOnLayer(layout, arrangeParameters);
			}
		}

		private class SelectionHighlightBuilder
		{
			private readonly IOutlineCursor _view;
			private readonly TextRange _range;
			private readonly int _autoScrollDelta;
			private readonly AdvancedEditorTheme _theme;
			private readonly ThemeOverrideSet _themeOverrides;
			private HighlightPhase _phase;
			private bool _isFirstLine = true;

			public SelectionHighlightBuilder(SelectionLayoutPass owner, TextRange range)
			{
				_view = owner._view;
				_range = range;
				_autoScrollDelta = owner._autoScrollDelta;
				_theme = owner._theme;
				_themeOverrides = owner._themeOverrides;
			}

			public ILineLayoutElement CreateElement(ILineRenderContext item, ILineLayoutElement currentElement)
			{
				// Once the end line has been closed, no later line gets a highlight.
				if (_phase == HighlightPhase.Finished)
					return null;

				LinePosition startPos, endPos;
				// Only the first line of a pass runs this check. A comparison with a null distance
				// is false and leaves the phase alone. A negative start distance with a
				// non-negative end distance starts the pass inside the selection, so the first
				// line is highlighted from its beginning; a negative auto-scroll delta does the
				// same in every case.
				if (_isFirstLine)
				{
					int? startLine = _view.DistanceBetween(_range.Start.Line, item.Line);
					if (startLine < 0)
					{
						int? endLine = _view.DistanceBetween(_range.End.Line, item.Line);
						if (endLine >= 0)
							_phase = HighlightPhase.Started;
					}
					_isFirstLine = false;
					if (_autoScrollDelta < 0)
						_phase = HighlightPhase.Started;
				}

				// The start line begins at the start position; later lines in the Started phase
				// begin at the line start (anchor null, offset 0).
				if (_phase == HighlightPhase.None && item.Line == _range.Start.Line)
				{
					_phase = HighlightPhase.Started;
					startPos = item.StructuredPositionToPixels(_range.Start.Anchor, _range.Start.Offset);
				}
				else if (_phase == HighlightPhase.Started)
					startPos = item.StructuredPositionToPixels(null, 0);
				else
					return null;

				// The end line closes at the end position only when the auto-scroll delta is zero
				// or negative. Otherwise each line runs to its end, widened by the theme's
				// end-of-line selection width, and the phase never finishes.
				if (item.Line == _range.End.Line && _autoScrollDelta <= 0)
				{
					endPos = item.StructuredPositionToPixels(_range.End.Anchor, _range.End.Offset);
					_phase = HighlightPhase.Finished;
				}
				else
					endPos = item.StructuredPositionToPixels(null, int.MaxValue).Shift(_theme.EndOfLineSelectionWidth);

				if (startPos.LineIndex == endPos.LineIndex && endPos.X > startPos.X)
				{
					System.Windows.Rect bounds = item.InlineAreaRelativeToLine;
					System.Windows.Rect rectangle = new Rect(startPos.X, bounds.Top + startPos.Top, endPos.X - startPos.X, startPos.LineHeight);
					if (currentElement is RectangleElement t && t.Bounds == rectangle)
						return currentElement;
					return new RectangleElement(item.SelectionHighlightLayer, _themeOverrides.Background ?? _theme.TextHighlight, rectangle) { LayoutKind = LayoutMode.Stretch };
				}

				// Across sub-lines there is one span per sub-line: the first starts at the start X
				// and the others at the line-start X; the last ends at the end X and the rest at
				// GetSubLineEnd for their index.
				if (endPos.LineIndex > startPos.LineIndex)
				{
					var subLines = item.SubLines;
					List<LineSpan> spans = new List<LineSpan>();
					System.Windows.Rect bounds = item.InlineAreaRelativeToLine;
					for (int subLine = startPos.LineIndex; subLine <= endPos.LineIndex; subLine++)
					{
						double currentLeft = subLine == startPos.LineIndex ? startPos.X : item.StructuredPositionToPixels(null, 0).X;
						double right = subLine == endPos.LineIndex ? endPos.X : subLines.GetSubLineEnd(subLine);
						spans.Add(new LineSpan(subLine, currentLeft, right));
					}

					if (currentElement is MultiLineHighlightElement t && t.Spans.SequenceEqual(spans))
						return currentElement;
					return new MultiLineHighlightElement(item.SelectionHighlightLayer, _themeOverrides.Background ?? _theme.TextHighlight, bounds, spans.ToArray(), startPos.LineHeight);
				}
				// An end before the start, or a same-line range of zero width, yields no element.
				return null;
			}
		}

		private enum HighlightPhase
		{
			None,
			Started,
			Finished
		}
	}
}
