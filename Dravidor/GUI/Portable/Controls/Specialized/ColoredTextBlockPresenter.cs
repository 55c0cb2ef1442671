/*
 * Lays out a sequence of coloured text runs side by side and draws them, or a single fallback
 * string when no runs are supplied. CreatePlacedText turns each run into a PlacedText with
 * resolved brushes and font settings. RebuildBlocks places the runs left to right and centres them
 * vertically. Measuring always rebuilds, while property changes set _RebuildPending so that
 * rendering can rebuild first. Theme brush and style lookups are cached per enum type in fields
 * shared by all runs of a rebuild.
 */
using MeldeTia.Text;
using MeldeTia.Tools;

using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class ColoredTextBlockPresenter : Control
	{
		/// <summary>
		/// Brushes set directly through Brushes or SimpleBrushes; once IsDefined, they take
		/// precedence over any theme lookup.
		/// </summary>
		private ThemeManager.ColorLookup _FixedBrushes;
		/// <summary>
		/// Theme lookup result for _LastKnownType, reused while consecutive runs share the same
		/// colour enum type.
		/// </summary>
		private ThemeManager.ColorLookup _LastKnownImplicitBrushes;
		private Type _LastKnownType;
		/// <summary>
		/// Theme style set for _LastKnownStyleType, reused the same way and consulted only when
		/// Styles is unset.
		/// </summary>
		private TextStyleSet _LastKnownImplicitStyles;
		private Type _LastKnownStyleType;
		private TextStyleSet _ExplicitStyles;
		/// <summary>
		/// Copy of IsSelected kept by OnPropertyChanged and read by CreatePlacedText to switch to
		/// selection brushes.
		/// </summary>
		private bool _IsSelected;
		/// <summary>
		/// Host found lazily from the element tree on the first theme lookup and kept once found.
		/// </summary>
		private AppHost _Service;
		/// <summary>
		/// Set when a property affecting layout or colours changes; cleared at the start of each
		/// rebuild.
		/// </summary>
		private bool _RebuildPending;
		/// <summary>
		/// Runs produced by the latest rebuild, in drawing order, with their resolved offsets.
		/// </summary>
		private readonly List<PlacedText> _Blocks = new List<PlacedText>();

		public ColoredTextBlockPresenter()
		{
			Focusable = false;
		}

		public static readonly TypedProperty<ColoredTextBlockCollection> BlocksProperty = DependencyPropertyFactory<ColoredTextBlockCollection>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("Blocks", null,
			PropertyOptions.Persistent | PropertyOptions.Cached);
		public ColoredTextBlockCollection Blocks { get => BlocksProperty.GetValue(this); set => BlocksProperty.SetValue(this, value); }

		public static readonly TypedProperty<BrushTable> BrushesProperty = DependencyPropertyFactory<BrushTable>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("Brushes", null,
			PropertyOptions.Persistent | PropertyOptions.Cached);
		public BrushTable Brushes { get => BrushesProperty.GetValue(this); set => BrushesProperty.SetValue(this, value); }

		public static readonly TypedProperty<IIndexedBrushSource> SimpleBrushesProperty = DependencyPropertyFactory<IIndexedBrushSource>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("SimpleBrushes", null,
			PropertyOptions.Persistent | PropertyOptions.Cached);
		public IIndexedBrushSource SimpleBrushes { get => SimpleBrushesProperty.GetValue(this); set => SimpleBrushesProperty.SetValue(this, value); }

		public static readonly TypedProperty<TextStyleSet> StylesProperty = DependencyPropertyFactory<TextStyleSet>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("Styles", null,
			PropertyOptions.Persistent | PropertyOptions.Cached);
		public TextStyleSet Styles { get => StylesProperty.GetValue(this); set => StylesProperty.SetValue(this, value); }

		public static readonly TypedProperty<TextDecorationCollection> TextDecorationsProperty = DependencyPropertyFactory<TextDecorationCollection>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("TextDecorations", null,
			PropertyOptions.None);
		public TextDecorationCollection TextDecorations { get => TextDecorationsProperty.GetValue(this); set => TextDecorationsProperty.SetValue(this, value); }

		public static readonly TypedProperty<string> FallbackTextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("FallbackText", null,
			PropertyOptions.Persistent | PropertyOptions.Cached);
		public string FallbackText { get => FallbackTextProperty.GetValue(this); set => FallbackTextProperty.SetValue(this, value); }

		public static readonly TypedProperty<bool> IsSelectedProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("IsSelected", false,
			PropertyOptions.Persistent | PropertyOptions.Cached);
		public bool IsSelected { get => IsSelectedProperty.GetValue(this); set => IsSelectedProperty.SetValue(this, value); }

		public static readonly TypedProperty<bool> IsStrikethroughProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("IsStrikethrough", false,
			PropertyOptions.Persistent | PropertyOptions.Cached);
		public bool IsStrikethrough { get => IsStrikethroughProperty.GetValue(this); set => IsStrikethroughProperty.SetValue(this, value); }

		public static readonly TypedProperty<Brush> SelectionBackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("SelectionBackground", null,
			PropertyOptions.Cached);
		public Brush SelectionBackground { get => SelectionBackgroundProperty.GetValue(this); set => SelectionBackgroundProperty.SetValue(this, value); }

		public static readonly TypedProperty<Brush> SelectionForegroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<ColoredTextBlockPresenter>("SelectionForeground", null,
			PropertyOptions.None);
		public Brush SelectionForeground { get => SelectionForegroundProperty.GetValue(this); set => SelectionForegroundProperty.SetValue(this, value); }

		/// <summary>
		/// The layout size comes from rebuilding the runs; with neither run data nor fallback text,
		/// the base measurement is used.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			var size = RebuildBlocks();
			if (size == null)
				return base.MeasureOverride(availableSize);
			return size.Value;
		}

		/// <summary>
		/// Rebuilds _Blocks from Blocks, or from FallbackText when Blocks or its run list is null,
		/// and returns the total size, or null when there is nothing to show.
		/// </summary>
		private Size? RebuildBlocks()
		{
			_RebuildPending = false;
			_Blocks.Clear();
			var blocks = Blocks?.Blocks;
			// These enum types choose which theme tables CreatePlacedText consults; they stay null
			// when Blocks is null.
			Type colorType = Blocks?.TypeEnum;
			Type styleType = Blocks?.StyleEnum;

			if (blocks == null)
			{
				var txt = FallbackText;
				if (txt != null)
				{
					// The fallback string uses colour index 0 and style index 0, sits at the
					// origin and is not recentred.
					var formatted = CreatePlacedText(colorType, styleType, txt, 0, 0, 0);
					_Blocks.Add(formatted);
					return new Size(Math.Ceiling(formatted.Text.Width), Math.Ceiling(formatted.Text.Height));
				}
				return null;
			}

			double pos = 0, maxHeight = 0;
			foreach (var b in blocks)
			{
				var formatted = CreatePlacedText(colorType, styleType, b.Text ?? "", b.Type, b.Style, pos);
				// Widths are rounded up and include trailing spaces, so a run ending in a space
				// still pushes the next one right; widths 20.3 and 11.6 give offsets 0 and 21 and
				// a total width of 33.
				pos += Math.Ceiling(formatted.Text.WidthIncludingTrailingWhitespace);
				_Blocks.Add(formatted);
				maxHeight = Math.Max(maxHeight, Math.Ceiling(formatted.Text.Height));
			}

			// Centres each run in the line: with heights 14.2 and 18.6 the line is 19 high, and
			// the runs get Y = round(2.4) = 2 and round(0.2) = 0.
			foreach (var b in _Blocks)
				b.Y = Math.Round((maxHeight - b.Text.Height) / 2);

			return new Size(pos, maxHeight);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			var rh = ActualHeight;
			// A property change may have marked the runs stale without a measure pass rebuilding
			// them, so they are rebuilt here before drawing.
			if (_RebuildPending)
				RebuildBlocks();

			Brush bk = Background;
			if (bk != null)
				drawingContext.DrawRectangle(bk, null, new Rect(0, 0, ActualWidth, ActualHeight));
			try
			{
				foreach (var block in _Blocks)
				{
					// A run background is as wide as the run's rounded width and as tall as the
					// control, starting at the run's Y.
					if (block.Background != null)
						drawingContext.DrawRectangle(block.Background, null, new Rect(block.X, block.Y, Math.Ceiling(block.Text.WidthIncludingTrailingWhitespace), rh));
					// Transparency is turned into opacity, so a run with transparency 0.25 is
					// drawn at 0.75.
					drawingContext.PushOpacity(1 - block.Transparency);
					try
					{
						drawingContext.DrawText(block.Text, new Point(block.X, block.Y));
					}
					finally
					{
						// Popping in finally keeps the pushed opacity from carrying over to later
						// runs if drawing the text throws.
						drawingContext.Pop();
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Routes each changed property into the cached state it feeds, and schedules a rebuild, a
		/// re-render and a re-measure for those that affect colours, fonts or size.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (BrushesProperty.IsProperty(e.Property))
			{
				// Only the BrushSource part of _FixedBrushes is replaced, so a SimpleBrushes value
				// already stored there stays.
				_FixedBrushes.BrushSource = e.NewValue as BrushTable;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (SimpleBrushesProperty.IsProperty(e.Property))
			{
				_FixedBrushes.ColorCollection = e.NewValue as IIndexedBrushSource;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (e.Property == ForegroundProperty)
			{
				// Foreground is the fallback colour for runs without their own foreground, so
				// changing it requires a rebuild.
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (StylesProperty.IsProperty(e.Property))
			{
				_ExplicitStyles = e.NewValue as TextStyleSet;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (IsSelectedProperty.IsProperty(e.Property))
				_IsSelected = IsSelected;


			// Text content changes mark the runs stale so that the next measure or render rebuilds
			// them.
			if (FallbackTextProperty.IsProperty(e.Property) || BlocksProperty.IsProperty(e.Property))
				_RebuildPending = true;
		}

		/// <summary>
		/// A typeface from the style run is used whole; otherwise one is built from the control's
		/// font family and stretch, with the run's style and weight overriding the control's. The
		/// run's font size overrides FontSize in either case.
		/// </summary>
		private FormattedText CreateFormattedText(string text, Brush brush, TextStyleSet.StyleRun format)
		{
			Typeface face = format.typeface;
			if (face == null)
				face = new Typeface(FontFamily, format.fontStyle ?? FontStyle, format.fontWeight ?? FontWeight, FontStretch);
			FormattedText formatted = new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, format.fontSize ?? FontSize, brush);

			// An explicit TextDecorations value replaces the strikethrough and underline flags.
			var ul = TextDecorations;
			if (ul != null)
				formatted.SetTextDecorations(ul);
			else
			{
				if (IsStrikethrough)
					formatted.SetTextDecorations(System.Windows.TextDecorations.Strikethrough);
				if (format.underline)
					formatted.SetTextDecorations(System.Windows.TextDecorations.Underline);
			}
			return formatted;
		}

		private PlacedText CreatePlacedText(Type colorType, Type styleType, string text, int colorIndex, int styleIndex, double pos)
		{
			ThemeManager.ColorLookup brushSet = _FixedBrushes;
			// Without directly set brushes, the theme's table for the colour enum type is used,
			// cached so that runs sharing a type skip the host lookup; with no host, an empty
			// lookup results.
			if (!brushSet.IsDefined)
			{
				if (_LastKnownType == colorType)
					brushSet = _LastKnownImplicitBrushes;
				else
				{
					if (_Service == null)
						_Service = AppHost.FromElement(this, false);
					brushSet = _Service?.ThemeStyler.GetColorLookup(colorType) ?? default(ThemeManager.ColorLookup);
					_LastKnownImplicitBrushes = brushSet;
					_LastKnownType = colorType;
				}
			}

			TextStyleSet styleSet = _ExplicitStyles;

			// Explicit Styles win; theme styles are looked up only when a style enum type is
			// given.
			if (styleSet == null && styleType != null)
			{
				if (_LastKnownStyleType == styleType)
					styleSet = _LastKnownImplicitStyles;
				else
				{
					if (_Service == null)
						_Service = AppHost.FromElement(this, false);
					styleSet = _Service?.ThemeStyler.GetFontSettings(styleType);
					_LastKnownImplicitStyles = styleSet;
					_LastKnownStyleType = styleType;
				}
			}

			BrushTable.BrushPair colorInfo;
			// Colour priority: selection brushes falling back to the table's default pair, then
			// the table slot for colorIndex, then only a foreground from the indexed brush source,
			// else an empty pair.
			if (_IsSelected)
				colorInfo = new BrushTable.BrushPair(SelectionForeground ?? brushSet.BrushSource?.defaultPair.foreground, SelectionBackground ?? brushSet.BrushSource?.defaultPair.background);
			else if (brushSet.BrushSource != null)
				colorInfo = brushSet.BrushSource.slots.TryGet(colorIndex);
			else if (brushSet.ColorCollection != null)
				colorInfo = new BrushTable.BrushPair(brushSet.ColorCollection?.GetBrush2(colorIndex), null);
			else
				colorInfo = default(BrushTable.BrushPair);

			// Missing brushes fall back to the control's Foreground and Background, and a missing
			// style index yields a default StyleRun, which keeps every control font setting.
			return new PlacedText(CreateFormattedText(text, colorInfo.foreground ?? Foreground, styleSet?.runs?.TryGet(styleIndex) ?? default(TextStyleSet.StyleRun)), colorInfo.background ?? Background, pos, colorInfo.transparency, text);
		}

		private class PlacedText
		{
			public readonly FormattedText Text;
			public readonly Brush Background;
			public double X;
			/// <summary>
			/// Set after all runs are laid out, once the line height is known.
			/// </summary>
			public double Y;
			public readonly double Transparency;
			
			public PlacedText(FormattedText text, Brush background, double x, double alpha = 0.0, string log = null)
			{
				Text = text;
				Background = background;
				X = x;
				Transparency = alpha;
			}
		}
	}
}
