/*
 * Line-layout provider that paints background highlights for spans from a HighlightSpanSource.
 * Each BeginLayoutPass creates a HighlightLayoutPass that snapshots the valid spans sorted by
 * start line and is then fed lines in order. Spans whose start line is reached join an active
 * list, and spans that ended before the current line leave it. The most recently activated span's
 * kind selects a brush from the table. Subclasses choose the destination layer through SelectLayer
 * and can set AllowOverlap.
 */
using System;
using System.Linq;
using System.Windows;
using Dravidor.GUI.Portable.AdvancedEditor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public class TextHighlightLayer : ILayoutPassProvider
{
	private readonly EnumBrushTable<AdvancedTextHighlightKind> _Brushes;
	private readonly HighlightSpanSource _CustomHighlightProvider;
	protected bool AllowOverlap = false;

	private class HighlightSpan
	{
		public readonly SourceRange Range;
		public readonly HighlightItem Item;
		public HighlightSpan(HighlightItem item)
		{
			// A missing start or end becomes SourceCoordinates.Invalid, which makes IsValid false,
			// so the pass drops the span.
			Range = new SourceRange(((IHighlightRange)item).GetStart()?.ToSourceCodeLocation() ?? SourceCoordinates.Invalid, ((IHighlightRange)item).GetEnd()?.ToSourceCodeLocation() ?? SourceCoordinates.Invalid);
			Item = item;
		}

		public bool IsValid => Range.IsValid;
	}

	public TextHighlightLayer(EnumBrushTable<AdvancedTextHighlightKind> brushes, HighlightSpanSource tagProvider)
	{
		_Brushes = brushes;
		_CustomHighlightProvider = tagProvider;
	}


	public ILineLayoutBuilder BeginLayoutPass(IEditorRenderContext pass)
	{
		return new HighlightLayoutPass(this, pass.View, pass.Theme);
	}

	protected virtual bool ShouldHighlight(AdvancedTextHighlightKind kind)
	{
		return true;
	}

	protected virtual LayoutDestination SelectLayer(ILineRenderContext line)
	{
		return line.BelowSelectionHighlightLayer;
	}

	class HighlightLayoutPass : ILineLayoutBuilder, IDisposable
	{
		private readonly TextHighlightLayer _Parent;
		private readonly EditorView _View;
		private readonly HighlightSpan[] _Tags;
		private int _CurrentTagIndex;

		public ExpansionState Pass => ExpansionState.Expanded;

		readonly System.Collections.Generic.List<HighlightSpan> _ActiveTags = new System.Collections.Generic.List<HighlightSpan>();
		public HighlightLayoutPass(TextHighlightLayer ths, EditorView view, AdvancedEditorTheme theme)
		{
			_Parent = ths;
			_View = view;
			// Snapshot taken once per pass. OrderBy is stable, so spans starting on the same line
			// keep their source order.
			_Tags = _Parent._CustomHighlightProvider.GetTags().Select(t => new HighlightSpan(t)).Where(t => t.IsValid).OrderBy(t => t.Range.InclusiveStart.Line).ToArray();
		}

		public ILineLayoutElement CreateLineRelatedElement(ILineRenderContext line, ILineLayoutElement baseElement)
		{
			bool isFirstColorLine = false;
			// The cursor only moves forward, so lines must arrive in ascending order; each span
			// starting at or before this line joins the active list exactly once.
			while (_CurrentTagIndex < _Tags.Length && LineIndexResolver.CompareScrollPositions(_View, (TextLine)((IHighlightRange)_Tags[_CurrentTagIndex].Item).GetStart().GetLine(), line.Line) <= 0)
			{
				// Set only when the active list was empty, i.e. a highlight starts after an
				// unhighlighted gap.
				if (_ActiveTags.Count == 0)
					isFirstColorLine = true;
				_ActiveTags.Add(_Tags[_CurrentTagIndex++]);
			}

			// Spans whose end line is before this line are removed; i-- offsets the shift caused
			// by RemoveAt.
			for (int i = 0; i < _ActiveTags.Count; i++)
				if (LineIndexResolver.CompareScrollPositions(_View, (TextLine)((IHighlightRange)_ActiveTags[i].Item).GetEnd().GetLine(), line.Line) < 0)
					_ActiveTags.RemoveAt(i--);

			if (_ActiveTags.Count > 0)
			{
				// The last active entry, the one activated latest, decides the brush.
				var specifiedColor = _Parent._Brushes.Get(((HighlightToken)_ActiveTags.Last().Item).GetKind());
				var brush = specifiedColor.Brush;
				if (brush != null)
				{
					var lineRange = line.InlineAreaRelativeToLine;

					//Capture line terminators when the next line has the same highlight
					if (!isFirstColorLine)
					{
						var entireArea = line.EntireAreaRelativeToLine;
						if (entireArea.Top <= lineRange.Top)
						{
							// On a continuation line the rect is stretched up to the top of the
							// entire line area and its origin reset to (0,0). Example: inline top
							// 4, entire top 0 gives delta 4 and a height grown by 4.
							var delta = (int)(lineRange.Top - entireArea.Top);
							lineRange = new Rect(0, 0, lineRange.Width, lineRange.Height + delta); //Capture the entire line instead of only the inline area
						}
					}

					var rng = new HighlightLayer.HighlightSegmentElement.HighlightSegment((int)lineRange.Left, (int)lineRange.Right, brush);
					// Returning baseElement when it already holds exactly this segment and bounds
					// avoids building an identical element.
					if (baseElement is HighlightLayer.HighlightSegmentElement l && l.Segments.Length == 1 && l.Segments[0].Equals(rng) && l.MatchesBounds(lineRange))
						return baseElement;

					return new HighlightLayer.HighlightSegmentElement(_Parent.SelectLayer(line), lineRange, new SingleItemList<HighlightLayer.HighlightSegmentElement.HighlightSegment>(rng), _Parent.AllowOverlap, null);
				}
			}
			// Null means this line gets no highlight.
			return null;
		}

		public void Dispose()
		{
		}
	}
}
