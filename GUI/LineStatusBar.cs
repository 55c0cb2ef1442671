/*
 * Draws a fixed-width gutter on the left edge of the editor that marks each line's status. During
 * a layout pass, LineStatusLayoutPass builds one element per line from the line's diff tokens when
 * DiffMode is on, or from the line's TextLineStatusKind otherwise. Every element is placed in the
 * AttachedVisualHost child that Target exposes. When the previous element passed in has the same
 * status, it is returned instead of a new one. In DiffMode, Arrange also fills a tooltip with the
 * text of a line's single diff token.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Abstractions;
using ZalmeZa.Editor.Interfaces;

public class LineStatusBar : PortableSimpleControlWithChildren, ILayoutNodeWithDestination, IEdgeDockedControl, ILayoutPassProvider, IPositionedAdornment
{
	private readonly AdvancedEditorPresenter _Presenter;
	private readonly IEnumBrushMap<TextLineStatusKind> _Colors;
	private readonly AppLocator _AppLocator;
	/// <summary>
	/// Filled lazily by GetDiffBrushes and kept once a value is found.
	/// </summary>
	private IIndexedBrushSource _DiffBrushes;
	private readonly AttachedVisualHost _AttachedHost = new AttachedVisualHost();

	public FrameworkElement Control => this;
	public PortableDirection Edge => PortableDirection.Left;

	public int Order => 0;
	public ILayoutPassProvider HostElement => this;
	public LayoutDestination Target => _AttachedHost;

	public bool DiffMode { get; set; }

	public LineStatusBar(AdvancedEditorPresenter presenter, IEnumBrushMap<TextLineStatusKind> colors)
	{
		_Presenter = presenter;
		_Colors = colors;
		_AppLocator = new AppLocator(this);
		// Adding the host as a child puts the visuals it collects under this control; Target
		// passes the same host to every status element.
		Children.Add(_AttachedHost);
	}

	/// <summary>
	/// Width comes from the theme; height takes whatever is offered.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize) => new Size(_Presenter.PortableTheme.LineStatusBarWidth, availableSize.Height);

	protected override void OnRender(DrawingContext drawingContext)
	{
		var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
		drawingContext.DrawRectangle(_Presenter.Background, null, rect);
	}

	private IEnumBrushMap<DiffLineStatus> GetDiffBrushes()
	{
		// While no app is found or the lookup yields null, the lookup is retried on each call. A
		// cached collection of another type makes this return null, and the pens in Render then
		// get a null brush.
		if (_DiffBrushes == null)
			_DiffBrushes = _AppLocator.App?.ThemeStyler.GetColorLookup(typeof(DiffLineStatus)).ColorCollection;
		return _DiffBrushes as IEnumBrushMap<DiffLineStatus>;
	}

	public ILineLayoutBuilder BeginLayoutPass(IEditorRenderContext context) => new LineStatusLayoutPass(this);

	/// <summary>
	/// Leaves args untouched unless DiffMode is on and the line has exactly one diff token with
	/// non-null text; with two or more tokens no tooltip is set.
	/// </summary>
	public void Arrange(TooltipRequestedEventArgs args, IEditorLine line)
	{
		if (!DiffMode)
			return;

		var diffElements = line?.GetTokens(true)?.OfType<IDiffLine>().ToArray();
		if (diffElements != null && diffElements.Length == 1)
		{
			string text = diffElements[0].GetText();
			if (text != null)
				args.Content = new TextBlock { Text = text };
		}
	}

	private class LineStatusLayoutPass : ILineLayoutBuilder, IDisposable
	{
		private LineStatusBar _Owner;
		public LineStatusLayoutPass(LineStatusBar owner) { _Owner = owner; }
		public ExpansionState Pass => ExpansionState.Expanded;

		/// <summary>
		/// Either path returns null when there is nothing to mark, or the previous element when its
		/// status equals this line's. Otherwise it returns a new element whose rectangle starts at
		/// x 0, spans the bar's render width and takes its top and height from the line's inline
		/// area.
		/// </summary>
		public ILineLayoutElement CreateLineRelatedElement(ILineRenderContext context, ILineLayoutElement previousElement)
		{
			if (_Owner.DiffMode)
			{
				var elements = context.Line?.GetTokens(true)?.OfType<IDiffLine>();
				var status = DiffLineStatus.None;
				// Folds all region statuses into one: all equal gives that status, any two
				// different give Multiple, and no regions give None, which draws nothing.
				foreach (var element in DataExtensions.EnsureNotNull(elements))
				{
					// A region whose own status is None matches the start value and is skipped, so
					// it never forces Multiple.
					if (element.Status != status)
					{
						if (status == DiffLineStatus.None)
							status = element.Status;
						else
						{
							status = DiffLineStatus.Multiple;
							break;
						}
					}
				}

				if (status == DiffLineStatus.None)
					return null;

				// A previous text status element fails this cast, so switching between the two
				// element types always creates a new element.
				var lastDiffElement = previousElement as DiffLineStatusElement;
				if (lastDiffElement != null && lastDiffElement.Status == status)
					return previousElement;

				var diffArea = context.InlineAreaRelativeToLine;
				return new DiffLineStatusElement(_Owner.Target, new Rect(0, diffArea.Top, WpfExtensions.GetRenderSize(_Owner).Width, diffArea.Height), status, _Owner.GetDiffBrushes());
			}

			var kind = context.Line.Status;
			if (kind == TextLineStatusKind.None)
				return null;

			var lastEl = previousElement as TextLineStatusElement;
			if (lastEl != null && lastEl.Kind == kind)
				return previousElement;

			// The brush is only looked up when a new element is made.
			var brush = _Owner._Colors.GetBrush(kind);
			var area = context.InlineAreaRelativeToLine;
			return new TextLineStatusElement(_Owner.Target, brush, new Rect(0, area.Top, WpfExtensions.GetRenderSize(_Owner).Width, area.Height), kind);
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// A filled rectangle whose Kind is compared with the next line's status to decide reuse.
		/// </summary>
		private class TextLineStatusElement : RectangleElement
		{
			private readonly TextLineStatusKind _Kind;

			public TextLineStatusElement(LayoutDestination destination, Brush brush, Rect rect, TextLineStatusKind kind)
				: base(destination, brush, rect)
			{
				_Kind = kind;
				LayoutKind = LayoutMode.Wrap;
			}

			public TextLineStatusKind Kind => _Kind;
		}

		/// <summary>
		/// Draws a small glyph for one diff status inside its rectangle instead of filling it.
		/// </summary>
		private class DiffLineStatusElement : LayoutElementBase
		{
			private Rect _Rect;
			private readonly IEnumBrushMap<DiffLineStatus> _Brushes;
			private readonly DiffLineStatus _Status;

			public DiffLineStatusElement(LayoutDestination destination, Rect rect, DiffLineStatus status, IEnumBrushMap<DiffLineStatus> brushes)
				: base(destination)
			{
				_Rect = rect;
				_Status = status;
				_Brushes = brushes;
				LayoutKind = LayoutMode.Wrap;
			}

			public DiffLineStatus Status => _Status;

			/// <summary>
			/// Reports the rectangle's far edges, so the size includes its offset: a rect at top 40
			/// with height 20 and width 16 measures 16 by 60.
			/// </summary>
			public override Size Measure(Size constraints) => new Size(_Rect.Right, _Rect.Bottom);

			public override void Render(DrawingContext drawingContext)
			{
				int margin = 2;
				int centerY = (int)(_Rect.Top + Math.Round(_Rect.Height / 2));
				int centerX = (int)(_Rect.Left + Math.Round(_Rect.Width / 2));
				// The glyph's vertical extent equals the bar width, so in a 16-wide, 20-high rect
				// at top 0 the Added vertical stroke runs from y 2 to 18 around centerY 10.
				int size = (int)_Rect.Width;
				int thickness = 2;
				// Multiple has no brush of its own; its plus uses the Added brush and its minus
				// switches to the Removed brush below.
				var pen = new Pen(_Brushes?.GetBrush(Status == DiffLineStatus.Multiple ? DiffLineStatus.Added : Status), thickness);

				// Added draws a plus and Removed a minus. The indentation cases draw a chevron
				// pointing right or left, inset by margin at top and bottom. Multiple draws a plus
				// above a minus, and any other status draws nothing.
				switch (Status)
				{
					case DiffLineStatus.Added:
						drawingContext.DrawLine(pen, new Point(_Rect.Left, centerY), new Point(_Rect.Right, centerY));
						drawingContext.DrawLine(pen, new Point(centerX, centerY - size / 2), new Point(centerX, centerY + size / 2));
						break;
					case DiffLineStatus.Removed:
						drawingContext.DrawLine(pen, new Point(_Rect.Left, centerY), new Point(_Rect.Right, centerY));
						break;
					case DiffLineStatus.IndentationIncreased:
						drawingContext.DrawLine(pen, new Point(_Rect.Left, _Rect.Top + margin), new Point(_Rect.Right, centerY));
						drawingContext.DrawLine(pen, new Point(_Rect.Left, _Rect.Bottom - margin), new Point(_Rect.Right, centerY));
						break;
					case DiffLineStatus.IndentationDecreased:
						drawingContext.DrawLine(pen, new Point(_Rect.Right, _Rect.Top + margin), new Point(_Rect.Left, centerY));
						drawingContext.DrawLine(pen, new Point(_Rect.Right, _Rect.Bottom - margin), new Point(_Rect.Left, centerY));
						break;
					case DiffLineStatus.Multiple:
						int gap = 2;
						// Vertically centres a plus of height size, a gap and a stroke; with
						// height 20, size 10, thickness 2 and gap 2, top is 3 below _Rect.Top.
						// This value is offset by _Rect.Top.
						int top = (int)_Rect.Top + (int)(_Rect.Height - size - thickness - gap) / 2;
						drawingContext.DrawLine(pen, new Point(_Rect.Left, top + size / 2), new Point(_Rect.Right, top + size / 2));
						drawingContext.DrawLine(pen, new Point(centerX, top), new Point(centerX, top + size));
						pen = new Pen(_Brushes?.GetBrush(DiffLineStatus.Removed), thickness);
						// The minus sits gap below the bottom end of the plus's vertical stroke.
						drawingContext.DrawLine(pen, new Point(_Rect.Left, top + size + gap), new Point(_Rect.Right, top + size + gap));
						break;
				}
			}
		}
	}
}
