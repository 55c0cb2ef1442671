/*
 * Draws and drives a custom scroll bar that docks to the bottom or right edge, turning clicks,
 * drags and wheel turns into a Value held within 0..MaxValue. ArrangeOverride turns Value,
 * MaxValue and ViewportSize into cached thumb pixels. Hit testing, mouse handling and OnRender all
 * read those pixels. Button and page clicks take one step at once and let a timer repeat it until
 * release or leave. Every change goes through UpdateValue, and FilterScrollBarAction handlers can
 * suppress the built-in action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using ZalmeZa.Editor.Interfaces;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public class AdvancedScrollBar
		: PortableSimpleControl, IEdgeDockedControl
	{
		#region Properties
		public static readonly TypedProperty<Orientation> OrientationProperty = DependencyPropertyFactory<Orientation>.RegisterFrameworkProperty<AdvancedScrollBar>("Orientation", Orientation.Horizontal, PropertyOptions.None);
		public Orientation Orientation
		{
			get { return this.GetValue<Orientation>(OrientationProperty); }
			set { this.SetValue<Orientation>(OrientationProperty, value); }
		}
		/// <summary>
		/// Copy of OrientationProperty, refreshed in OnPropertyChanged; Edge and IsVertical read
		/// this field rather than the property.
		/// </summary>
		Orientation _Orientation;

		public static readonly TypedProperty<double> ViewportSizeProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<AdvancedScrollBar>("ViewportSize", 0d, PropertyOptions.None);
		public double ViewportSize
		{
			get { return this.GetValue<double>(ViewportSizeProperty); }
			set { this.SetValue<double>(ViewportSizeProperty, value); }
		}

		public static readonly TypedProperty<double> MaxValueProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<AdvancedScrollBar>("MaxValue", 0d, PropertyOptions.None);
		public double MaxValue
		{
			get { return this.GetValue<double>(MaxValueProperty); }
			set { this.SetValue<double>(MaxValueProperty, value); }
		}

		public static readonly TypedProperty<double> ClickAmountProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<AdvancedScrollBar>("ClickAmount", 0d, PropertyOptions.None);
		public double ClickAmount
		{
			get { return this.GetValue<double>(ClickAmountProperty); }
			set { this.SetValue<double>(ClickAmountProperty, value); }
		}

		public static readonly TypedProperty<double> ValueProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<AdvancedScrollBar>("Value", 0d, PropertyOptions.None);
		public double Value
		{
			get { return this.GetValue<double>(ValueProperty); }
			set { this.SetValue<double>(ValueProperty, value); }
		}

		public static readonly TypedProperty<double> ButtonClickDeltaProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<AdvancedScrollBar>("ButtonClickDelta", 1d, PropertyOptions.None);
		public double ButtonClickDelta
		{
			get { return this.GetValue<double>(ButtonClickDeltaProperty); }
			set { this.SetValue<double>(ButtonClickDeltaProperty, value); }
		}
		#endregion

		#region IEdgeDockedControl Implementation
		FrameworkElement IEdgeDockedControl.Control { get { return this; } }

		public int Order { get { return 0; } }

		/// <summary>
		/// A vertical bar docks on the right and any other orientation at the bottom.
		/// </summary>
		public PortableDirection Edge
		{
			get
			{
				if (_Orientation != Orientation.Vertical)
					return PortableDirection.Bottom;
				return PortableDirection.Right;
			}
		}

		private bool IsVertical
		{
			get { return _Orientation == Orientation.Vertical; }
		}

		/// <summary>
		/// Cross-axis size taken from the Width or Height property. It is the side of each square
		/// arrow button and the reference for the thumb's minimum size.
		/// </summary>
		private int EffectiveThickness
		{
			get { return (int)(IsVertical ? Width : Height); }
		}

		private int VisualLength
		{
			get { return (int)(IsVertical ? Bounds.Height : Bounds.Width); }
		}
		#endregion
		ScrollBarTheme _PortableTheme = new ScrollBarTheme();
		DispatcherTimer _ScrollTimer;
		/// <summary>
		/// Last mouse position along the axis, NaN while the mouse is outside. It is kept so
		/// ArrangeOverride can refresh hover after the thumb moves.
		/// </summary>
		double _LastKnownDistance = double.NaN;
		/// <summary>
		/// Value distance from the grab point to the thumb center; it is not NaN only while a thumb
		/// drag is in progress.
		/// </summary>
		double _MouseDownThumbOffset = double.NaN;
		/// <summary>
		/// Signed step applied on each timer tick; zero means no repeat scrolling.
		/// </summary>
		double AutoScrollDelta;

		/// <summary>
		/// Value at which page scrolling stops; NaN for button scrolling, which runs until release.
		/// </summary>
		double _AutoScrollLimit = double.NaN;
		IDisposable _ThemeHandle;

		public AdvancedScrollBar()
		{
			// The timer starts disabled and is enabled only after a click picks a step. A theme
			// change forces measure, arrange and render again, since ShowButtons changes the track
			// geometry.
			_ScrollTimer = CreateDisabledTimer(200, AutoScrollTimer_Tick);
			_ThemeHandle = LayoutMetrics.SubscribeToTheme<ScrollBarTheme>(this,
				a => { _PortableTheme = a; InvalidateMeasure(); InvalidateArrange(); InvalidateVisual(); });
		}

		/// <summary>
		/// Page scrolling stops at the clicked point. E.g. Value 300, delta 50 and limit 320 give
		/// 350, which is cut to 320; later ticks compute 320 again and UpdateValue ignores them.
		/// </summary>
		private void AutoScrollTimer_Tick(object sender, EventArgs e)
		{
			double newValue = Value + AutoScrollDelta;
			if (!double.IsNaN(_AutoScrollLimit))
			{
				if (AutoScrollDelta > 0 && newValue > _AutoScrollLimit)
					newValue = _AutoScrollLimit;
				else if (AutoScrollDelta < 0 && newValue < _AutoScrollLimit)
					newValue = _AutoScrollLimit;
			}

			UpdateValue(newValue);
		}

		/// <summary>
		/// A change to Value, MaxValue or ViewportSize requests a new arrange, which moves the
		/// thumb, and a redraw.
		/// </summary>
		protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
			if (e.HasProperty(OrientationProperty))
				_Orientation = (Orientation)e.NewValue;
			else if (e.HasProperty(ValueProperty) || e.HasProperty(MaxValueProperty) ||
				e.HasProperty(ViewportSizeProperty))
			{
				// With MaxValue and Value both zero there is nothing to scroll, so hit testing
				// reports nothing and clicks are ignored.
				_ViewportFitsAll = MaxValue == 0 && Value == 0;
				InvalidateArrange();
				InvalidateVisual();
			}
			base.OnPropertyChanged(e);
		}

		private void UpdateHighlightedElement(double distance)
		{
			var newElement = GetHighlightedElement(distance, out var ignored);
			if (newElement != _HighlightedElement)
			{
				_HighlightedElement = newElement;
				InvalidateVisual();
			}
		}

		enum HighlightedElementType
		{
			None,
			Button1,
			Thumb,
			Button2,
		}

		/// <summary>
		/// Buttons are tested first, each one thickness long at an end. The thumb covers the
		/// half-open range _ThumbStart..(_ThumbStart + _ThumbSize), and for a thumb hit
		/// distanceInsideThumb gets the offset from its start. NaN input yields None.
		/// </summary>
		private HighlightedElementType GetHighlightedElement(double distance, out double distanceInsideThumb)
		{
			distanceInsideThumb = double.NaN;
			if (double.IsNaN(distance) || _ViewportFitsAll)
				return HighlightedElementType.None;
			if (_PortableTheme.ShowButtons)
			{
				if (distance < EffectiveThickness)
					return HighlightedElementType.Button1;
				else if (distance > VisualLength - EffectiveThickness)
					return HighlightedElementType.Button2;
			}

			if (distance >= _ThumbStart && distance < _ThumbStart + _ThumbSize)
			{
				distanceInsideThumb = distance - _ThumbStart;
				return HighlightedElementType.Thumb;
			}

			return HighlightedElementType.None;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			return base.MeasureOverride(constraint);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			InvalidateArrange();
			InvalidateVisual();
		}

		/// <summary>
		/// While dragging, the pointer's value plus the stored offset becomes Value, so the grabbed
		/// point of the thumb stays under the cursor.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			var pos = e.GetPosition(this);
			_LastKnownDistance = IsVertical ? pos.Y : pos.X;
			UpdateHighlightedElement(_LastKnownDistance);

			if (!double.IsNaN(_MouseDownThumbOffset))
			{
				double mouseValue = PixelDistanceToTargetDistance(IsVertical ? pos.Y : pos.X);
				UpdateValue(mouseValue + _MouseDownThumbOffset);
			}


			base.OnMouseMove(e);
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			if (_HighlightedElement != HighlightedElementType.None)
			{
				_HighlightedElement = HighlightedElementType.None;
				InvalidateVisual();
			}

			_MouseDownThumbOffset = double.NaN;
			_LastKnownDistance = double.NaN;
			AutoScrollDelta = 0;
			_ScrollTimer.IsEnabled = false;
		}

		private bool IsShiftDown { get { return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift); } }

		public delegate void ScrollDeltaFilter(ref double delta);

		public event EventHandler<ScrollBarActionEventArgs> FilterScrollBarAction;

		/// <summary>
		/// Returns true when a handler set IsFiltered, telling the caller to skip its built-in
		/// action. With no handlers it returns false.
		/// </summary>
		bool RaiseFilterScrollBarAction(ScrollBarAction action, double wheelDelta = 0)
		{
			if (FilterScrollBarAction == null)
				return false;
			var args = new ScrollBarActionEventArgs(action, wheelDelta);
			FilterScrollBarAction(this, args);
			return args.IsFiltered;
		}

		/// <summary>
		/// The hovered part picks the action. A button sets a one-step delta, the thumb starts a
		/// captured drag, and the bare track jumps to the click when Shift is held or pages toward
		/// it by half a viewport.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			if (WpfExtensions.GetClickedButtonAction(e) == ClickedButtonAction.LeftPressed)
			{
				if (!_ViewportFitsAll)
				{
					var pos = e.GetPosition(this);
					double mouseDistance = IsVertical ? pos.Y : pos.X;
					double mouseValue = PixelDistanceToTargetDistance(mouseDistance);

					_AutoScrollLimit = double.NaN;
					if (_HighlightedElement == HighlightedElementType.Button1)
					{
						if (!RaiseFilterScrollBarAction(ScrollBarAction.ScrollLeft))
							AutoScrollDelta = -ButtonClickDelta;
					}
					else if (_HighlightedElement == HighlightedElementType.Button2)
					{
						if (!RaiseFilterScrollBarAction(ScrollBarAction.ScrollRight))
							AutoScrollDelta = ButtonClickDelta;
					}
					else if (_HighlightedElement == HighlightedElementType.Thumb)
					{
						// E.g. thumb center worth 450 and click worth 440 give 10, so dragging to
						// a point worth 500 sets Value 510.
						_MouseDownThumbOffset = PixelDistanceToTargetDistance(_ThumbStart + _ThumbSize / 2) - mouseValue;
						WpfExtensions.SetMouseCapture(e, this, true);
					}
					else if (_HighlightedElement == HighlightedElementType.None && !double.IsNaN(mouseValue))
					{
						if (IsShiftDown)
							UpdateValue(mouseValue);
						else if (mouseDistance < _ThumbStart)
						{
							if (!RaiseFilterScrollBarAction(ScrollBarAction.PageUp))
							{
								AutoScrollDelta = -ViewportSize / 2;
								_AutoScrollLimit = mouseValue;
							}
						}
						else if (mouseDistance > _ThumbStart + _ThumbSize)
						{
							if (!RaiseFilterScrollBarAction(ScrollBarAction.PageDown))
							{
								AutoScrollDelta = ViewportSize / 2;
								_AutoScrollLimit = mouseValue;
							}
						}
					}

					// The first step is taken immediately; the timer then repeats it while the
					// button stays down.
					_ScrollTimer.IsEnabled = AutoScrollDelta != 0;
					if (AutoScrollDelta != 0)
						UpdateValue(Value + AutoScrollDelta);
				}
			}
			base.OnMouseDown(e);
		}


		/// <summary>
		/// Turns an axis pixel into the Value that would center the viewport there, after removing
		/// the leading button. E.g. length 200 and thickness 16 leave a 168-pixel track, so pixel
		/// 100 becomes 84. With MaxValue 900 and ViewportSize 100 that gives 84/168*1000 - 50 =
		/// 450. The result is NaN when the track has no pixels.
		/// </summary>
		double PixelDistanceToTargetDistance(double distance)
		{
			double availablePixels = VisualLength;
			double value = double.NaN;
			if (_PortableTheme.ShowButtons)
			{
				distance -= EffectiveThickness;
				availablePixels -= EffectiveThickness * 2;
			}

			if (availablePixels > 0)
				value = (distance / availablePixels * (MaxValue + ViewportSize) - ViewportSize / 2);
			return value;
		}

		public event ScrollDeltaFilter FilterScrollDelta;
		/// <summary>
		/// A filter may swallow the event or rescale the step. A standard notch of 120 becomes 1
		/// and is subtracted, so turning the wheel away from the user scrolls toward the start.
		/// </summary>
		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);

			if (RaiseFilterScrollBarAction(ScrollBarAction.MouseWheel, e.Delta))
				return;

			double delta = e.Delta / 120d;
			if (FilterScrollDelta != null)
				FilterScrollDelta(ref delta);

			UpdateValue(Value - delta);
		}

		public event EventHandler<ScrollValueEventArgs> AdvancedScrollBarScrolled;
		/// <summary>
		/// A request equal to the current Value is ignored. Any other request is clamped into
		/// 0..MaxValue and stored, which triggers OnPropertyChanged and a new arrange. Unless
		/// raiseEvent is false, the clamped value is then reported.
		/// </summary>
		void UpdateValue(double newValue, bool raiseEvent = true)
		{
			if (newValue == Value)
				return;
			if (newValue < 0)
				newValue = 0;
			if (newValue >= MaxValue)
				newValue = MaxValue;

			Value = newValue;

			if (raiseEvent)
				AdvancedScrollBarScrolled?.Invoke(this, new ScrollValueEventArgs(newValue));
		}

		/// <summary>
		/// Capture is released only if a thumb drag took it; drag and repeat scrolling both end on
		/// release.
		/// </summary>
		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (WpfExtensions.GetClickedButtonAction(e) == ClickedButtonAction.LeftReleased)
			{
				if (!double.IsNaN(_MouseDownThumbOffset))
					WpfExtensions.SetMouseCapture(e, this, false);
				_MouseDownThumbOffset = double.NaN;
				_ScrollTimer.IsEnabled = false;
				AutoScrollDelta = 0;
			}
		}

		/// <summary>
		/// Example: two 16-pixel buttons leave a 168-pixel track. With MaxValue 900 and
		/// ViewportSize 100, the thumb size is (int)(100/1000*168) = 16. For Value 450 the offset
		/// is (int)(450/1000*168) = 75, so the thumb starts at 16 + 75 = 91. MaxValue 0 hides the
		/// thumb.
		/// </summary>
		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			int buttonSize = 0;
			int visualLength = VisualLength;
			int thickness = EffectiveThickness;
			// There is no room for even one thickness, so the previous thumb pixels are kept.
			if (visualLength <= 0 || visualLength <= EffectiveThickness)
				return base.ArrangeOverride(arrangeBounds);

			if (_PortableTheme.ShowButtons)
			{
				buttonSize += EffectiveThickness;
				visualLength -= EffectiveThickness * 2;
			}

			double value = Value;
			double maxValue = MaxValue;
			double viewportSize = ViewportSize;
			if (maxValue == 0)
				_ThumbSize = _ThumbStart = 0;
			else
			{
				if (value > MaxValue)
					value = MaxValue;
				double totalSize = maxValue + viewportSize;
				int thumbSize = (int)(viewportSize / totalSize * visualLength);
				// A thumb shorter than half the thickness is enlarged, and the total becomes
				// MaxValue plus the range the enlarged thumb spans, so at Value = MaxValue the
				// thumb still ends at the track end. E.g. MaxValue 100000, ViewportSize 100, track
				// 168, thickness 16: size 0 becomes 8, the total becomes about 104767, and the
				// offset is 160.
				if (thumbSize < thickness / 2)
				{
					thumbSize = thickness / 2;
					double proportion = thumbSize * totalSize / visualLength;
					totalSize = maxValue + proportion;
				}

				int thumbOffset = (int)(value / totalSize * visualLength);
				int thumbStart = buttonSize + thumbOffset;
				_ThumbSize = thumbSize;
				_ThumbStart = thumbStart;
			}

			// The thumb may have moved under a still mouse, so hover is recomputed from the last
			// known position.
			UpdateHighlightedElement(_LastKnownDistance);
			return base.ArrangeOverride(arrangeBounds);
		}

		/// <summary>
		/// Layers are painted in order: background, arrow buttons, thumb, then overlay marks on
		/// vertical bars. Any exception while drawing is caught, and drawing stops there.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			var rc = Bounds;
			try
			{
				drawingContext.DrawRectangle(_PortableTheme.Background, null, new Rect(0, 0, rc.Width, rc.Height));
				int ew = EffectiveThickness;
				int firstThumbPos = 0;
				int lastThumbPos = VisualLength;
				if (_PortableTheme.ShowButtons)
				{
					var buttonRectangle = new Rect(0, 0, ew, ew);
					// Each arrow fits the button square shrunk by a third of the thickness on
					// every side. The second square is the first one shifted to the far end.
					buttonRectangle = WpfExtensions.InflateBy(buttonRectangle, -ew / 3, -ew / 3);

					var geom = ShapeGeometry.CreateArrow(IsVertical ? PortableDirection.Top : PortableDirection.Left,
						buttonRectangle.Top, buttonRectangle.Left, buttonRectangle.Right, buttonRectangle.Bottom);

					drawingContext.DrawGeometry(_HighlightedElement == HighlightedElementType.Button1 ? _PortableTheme.ButtonHoverColor : _PortableTheme.ButtonColor, null, geom);

					int pos = VisualLength - ew;
					if (IsVertical)
						buttonRectangle = WpfExtensions.OffsetBy(buttonRectangle, new Vector(0, pos));
					else
						buttonRectangle = WpfExtensions.OffsetBy(buttonRectangle, new Vector(pos, 0));

					geom = ShapeGeometry.CreateArrow(IsVertical ? PortableDirection.Bottom : PortableDirection.Right,
						buttonRectangle.Top, buttonRectangle.Left, buttonRectangle.Right, buttonRectangle.Bottom);

					drawingContext.DrawGeometry(_HighlightedElement == HighlightedElementType.Button2 ? _PortableTheme.ButtonHoverColor : _PortableTheme.ButtonColor, null, geom);
					// After this, firstThumbPos is where the track starts and lastThumbPos is its
					// length, as the overlay marks use them.
					lastThumbPos -= ew * 2;
					firstThumbPos += ew;
				}

				if (_ThumbSize != 0)
				{
					// The thumb is inset three pixels on each side across the axis. If the theme
					// enables rounding, the radius is half the thickness.
					int thumbBorder = 3;
					Brush thumbBrush = _HighlightedElement == HighlightedElementType.Thumb ? _PortableTheme.ThumbHoverColor : _PortableTheme.ThumbColor;
					double radius = _PortableTheme.ThumbRounding ? ew / 2 : 0;
					if (IsVertical)
						WpfExtensions.DrawRoundedRectangleUniform(drawingContext, thumbBrush, null,
							new Rect(thumbBorder, _ThumbStart, ew - 2 * thumbBorder, _ThumbSize), radius);
					else
						WpfExtensions.DrawRoundedRectangleUniform(drawingContext, thumbBrush, null,
							new Rect(_ThumbStart, thumbBorder, _ThumbSize, ew - 2 * thumbBorder), radius);
				}

				// Left and right sources are drawn in quarter-thickness strips at each edge, and
				// the middle source is centered. Each source lays its marks over the track length
				// for a range of MaxValue plus ViewportSize.
				if (Orientation == Orientation.Vertical)
				{
					int overlayWidth = ew / 4;
					int midWidth = ew / 2;

					foreach (var leftOverlayBlock in _LeftOverlay?.GetScrollMarks(lastThumbPos, (int)(MaxValue + ViewportSize), _PortableTheme) ?? new OverlaySegment[0])
					{
						var block = leftOverlayBlock;
						if (block.Length > 0 && block.Style.Fill != null)
							DrawOverlayBlock(drawingContext, new Rect(0, firstThumbPos + block.Start, overlayWidth, block.Length), block.Style);
					}

					foreach (var rightOverlayBlock in _RightOverlay?.GetScrollMarks(lastThumbPos, (int)(MaxValue + ViewportSize), _PortableTheme) ?? new OverlaySegment[0])
					{
						var block = rightOverlayBlock;
						if (block.Length > 0 && block.Style.Fill != null)
							DrawOverlayBlock(drawingContext, new Rect(ew - overlayWidth, firstThumbPos + block.Start, overlayWidth, block.Length), block.Style);
					}

					foreach (var midOverlayBlock in _MidOverlay?.GetScrollMarks(lastThumbPos, (int)(MaxValue + ViewportSize), _PortableTheme) ?? new OverlaySegment[0])
					{
						var block = midOverlayBlock;
						if (block.Length > 0 && block.Style.Fill != null)
							DrawOverlayBlock(drawingContext, new Rect(midWidth - overlayWidth / 2, firstThumbPos + block.Start, overlayWidth, block.Length), block.Style);
					}

					// The generations just drawn are remembered for InvalidateIfOverlaysChanged;
					// -1 stands for no source.
					_LeftOverlayGeneration = _LeftOverlay?.Generation ?? -1;
					_RightOverlayGeneration = _RightOverlay?.Generation ?? -1;
					_MidOverlayGeneration = _MidOverlay?.Generation ?? -1;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// A bordered style becomes a 1-pixel outline, inset half a pixel so the stroke stays
		/// inside the rectangle. A style with SecondaryFill splits the width into two halves, Fill
		/// on the left and SecondaryFill on the right.
		/// </summary>
		public static void DrawOverlayBlock(DrawingContext drawingContext, Rect rectangle, OverlayBlockStyle attributes)
		{
			if (attributes.IsBordered)
			{
				rectangle.Inflate(-0.5, -0.5);
				drawingContext.DrawRectangle(null, new Pen(attributes.Fill, 1), rectangle);
			}
			else if (attributes.SecondaryFill != null)
			{
				drawingContext.DrawRectangle(attributes.Fill, null, new Rect(rectangle.Left, rectangle.Top, rectangle.Width / 2, rectangle.Height));
				drawingContext.DrawRectangle(attributes.SecondaryFill, null, new Rect(rectangle.Left + rectangle.Width / 2, rectangle.Top, rectangle.Width / 2, rectangle.Height));
			}
			else
				drawingContext.DrawRectangle(attributes.Fill, null, rectangle);
		}

		bool _ViewportFitsAll;
		HighlightedElementType _HighlightedElement;
		int _ThumbStart;
		int _ThumbSize;

		IScrollMarkSource _LeftOverlay, _RightOverlay, _MidOverlay;
		/// <summary>
		/// Redraws when an attached source's generation differs from the one last drawn; this is
		/// how changes inside a source are picked up.
		/// </summary>
		internal void InvalidateIfOverlaysChanged()
		{
			if (_LeftOverlay != null && _LeftOverlay.Generation != _LeftOverlayGeneration)
				InvalidateVisual();
			if (_RightOverlay != null && _RightOverlay.Generation != _RightOverlayGeneration)
				InvalidateVisual();
			if (_MidOverlay != null && _MidOverlay.Generation != _MidOverlayGeneration)
				InvalidateVisual();
		}
		int _LeftOverlayGeneration;
		int _RightOverlayGeneration;
		int _MidOverlayGeneration;


		public IScrollMarkSource LeftOverlay { get { return _LeftOverlay; } set { _LeftOverlay = value; InvalidateVisual(); } }
		public IScrollMarkSource RightOverlay { get { return _RightOverlay; } set { _RightOverlay = value; InvalidateVisual(); } }
		public IScrollMarkSource MidOverlay { get { return _MidOverlay; } set { _MidOverlay = value; InvalidateVisual(); } }

		/// <summary>
		/// Supplies overlay styles for diff line types from the theme's brush map and merges
		/// overlapping types.
		/// </summary>
		public class DiffOverlayAttributeManager : IAttributeMerger<DiffLineOverlayType>
		{
			public DiffOverlayAttributeManager(ThemeColorGroup manager)
			{
				_ElementColors = manager.GetBrushProvider<DiffLineOverlayType>();
			}

			public DiffLineOverlayType CombineValues(DiffLineOverlayType val1, DiffLineOverlayType val2)
			{
				return CombineDiffOverlayTypes(val1, val2);
			}

			readonly IEnumBrushMap<DiffLineOverlayType> _ElementColors;
			public OverlayBlockStyle GetAttributesForType(DiffLineOverlayType type)
			{
				// A conflict is drawn half in the Added brush and half in the Removed brush. The
				// three changed-line types become bordered outlines.
				if (type == DiffLineOverlayType.Conflict)
					return new OverlayBlockStyle(_ElementColors.GetBrush(DiffLineOverlayType.Added))
					{
						SecondaryFill = _ElementColors.GetBrush(DiffLineOverlayType.Removed)
					};

				return new OverlayBlockStyle(_ElementColors.GetBrush(type),
					type == DiffLineOverlayType.ThisLineChanged || type == DiffLineOverlayType.FollowingLineChanged || type == DiffLineOverlayType.PreviousLineChanged);
			}
		}

		/// <summary>
		/// None yields the other value and equal values stay; two different non-None types give
		/// Conflict, e.g. Added with Removed.
		/// </summary>
		public static DiffLineOverlayType CombineDiffOverlayTypes(DiffLineOverlayType val1, DiffLineOverlayType val2)
		{
			if (val1 == DiffLineOverlayType.None)
				return val2;
			if (val2 == DiffLineOverlayType.None)
				return val1;
			if (val1 == val2)
				return val1;
			return DiffLineOverlayType.Conflict;
		}
	}

	[ThemeCategory("Scroll Bars")]
	public class ScrollBarTheme
	{
		public Brush Background = Brushes.LightGray;
		public Brush ButtonColor = Brushes.DarkGray;
		public Brush ThumbColor = Brushes.DarkGray;
		public Brush ThumbHoverColor = Brushes.Gray;
		public Brush ButtonHoverColor = Brushes.Gray;
		public bool ThumbRounding;
		public bool ShowButtons = true;
		public int MinimumHighlightBlockLength = 5;
		public int MinimumHighlightBlockSpacing = 5;
	}
}
