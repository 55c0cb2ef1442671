/*
 * Wraps one data item as a focusable cell of a HyperListBox, sending its mouse, key and text input
 * to that host and painting its own background and borders. The constructor takes the style,
 * selectability, context menu and optional opacity binding from the host. It shows the item
 * through a presenter the host creates, or, when the host returns none, shows the raw item with
 * the given template. Measure and arrange keep Padding around the single child. Index, bounds,
 * layout info, span and the prepared flag have internal setters and are only stored here.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.HyperGrid 
{
	public class HyperGridBoxItem : ContentControl
	{
		/// <summary>
		/// Host that style lookups and input events go to; it is assigned before ApplyStyle runs in
		/// the constructor, which reads it.
		/// </summary>
		public HyperListBox OwnerListBox;
		readonly object _Item;
		public object DataItem => _Item;
		public bool IsSelectable
		{
			get => IsSelectableProperty.GetValue(this);
			set => IsSelectableProperty.SetValue(this,value);
		}

		public bool IsSelected
		{
			get => IsSelectedProperty.GetValue(this);
			set => IsSelectedProperty.SetValue(this, value);
		}

		public bool IsFrameOnlySelection
		{
			get => FrameOnlySelectionProperty.GetValue(this);
			set => FrameOnlySelectionProperty.SetValue(this, value);
		}

		/// <summary>
		/// Stays -1 until assigned through the internal setter.
		/// </summary>
		int _Index = -1;
		public int ItemIndex { get => _Index; internal set => _Index = value; }

		bool _IsPrepared;
		public bool IsPrepared
		{
			get => _IsPrepared;
			internal set => _IsPrepared = value;
		}

		ILayoutElementSource _LayoutInfo;
		public ILayoutElementSource LayoutInfo
		{
			get => _LayoutInfo;
			internal set => _LayoutInfo = value;
		}

		Rect _ItemBounds;
		public Rect ItemBounds
		{
			get => _ItemBounds;
			internal set => _ItemBounds = value;
		}

		double _ContentSpan;
		public double ContentSpan
		{
			get => _ContentSpan;
			internal set => _ContentSpan = value;
		}

		/// <summary>
		/// Presenter built by the host; null when the host returned none, in which case
		/// InvalidateItemContent does nothing and MeasureItem only measures.
		/// </summary>
		HyperListBox.IItemContentPresenter _Container;

		public HyperGridBoxItem(HyperListBox host, DataTemplate contentTemplate,object content)
		{
			this.OwnerListBox = host;


			ApplyStyle();
			IsSelectable = host.ComputeIsItemSelectable(content);
			IsTabStop = false;
			var newit = host.CreateItemContentPresenter(contentTemplate, content);
			if (newit != null)
			{
				// The presenter becomes both Content and _Container, while DataContext and
				// DataItem below still point at the raw item.
				Content = _Container = newit;
			}
			else
			{
				Content = content;
				ContentTemplate = contentTemplate;
			}
			DataContext = content;
			_Item = content;
			Focusable = true;
			
			// While the host is not yet loaded, the style is read again on its Loaded event, and
			// the handler unsubscribes itself so this happens once.
			if(!host.IsLoaded)
				host.Loaded += OnHostLoaded;

			if (host.OpacityBinding != null)
				SetBinding(OpacityProperty, host.OpacityBinding);

			LayoutMetrics.AttachKeyDownPreview(this, OnPreviewKeyDown);
			ContextMenu = host.ItemMenu;
		}

		void ApplyStyle()
		{
			Style = OwnerListBox.ItemContainerStyle;
		}

		private void OnHostLoaded(object sender, RoutedEventArgs e)
		{
			ApplyStyle();
			OwnerListBox.Loaded -= OnHostLoaded;
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			OwnerListBox.RaiseItemTextInput(this, e.Text);
		}

		private void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			OwnerListBox.RaisePreviewItemKeyDown(this,e);
		}

		/// <summary>
		/// Both press and release call OnItemClicked, so one click reaches the host twice, each
		/// time with the action derived from that event.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			OwnerListBox.OnItemClicked(this, WpfExtensions.GetClickedButtonAction(e));
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			OwnerListBox.OnItemClicked(this, WpfExtensions.GetClickedButtonAction(e));
			base.OnMouseUp(e);
		}

		/// <summary>
		/// The child gets the constraint minus Padding, clamped at 0, and Padding is added back: a
		/// 100x50 constraint with padding 5 on each side measures the child at 90x40, and a 80x30
		/// child result is reported as 90x40.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			var padding = Padding;


			var result = base.MeasureOverride(new Size(
				Math.Max(0, constraint.Width - padding.Left - padding.Right),
				Math.Max(0, constraint.Height - padding.Top - padding.Bottom)));

			return new Size(result.Width + Padding.Left + Padding.Right,
				result.Height + Padding.Top + Padding.Bottom);
		}

		/// <summary>
		/// Only the first visual child is arranged, inset by Padding. The full arrangeBounds is
		/// returned whether or not a child exists.
		/// </summary>
		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			var padding = Padding;

			if (VisualChildrenCount > 0)
			{
				var element = GetVisualChild(0) as UIElement;
				
				if(element!=null)

				element.Arrange(new Rect(padding.Left, padding.Top,
					Math.Max(0, arrangeBounds.Width - padding.Left - padding.Right),
					Math.Max(0, arrangeBounds.Height - padding.Top - padding.Bottom)));							 
			}
			return arrangeBounds;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			DrawContent(drawingContext);
			base.OnRender(drawingContext);
		}

		/// <summary>
		/// Each border side is a line drawn half its thickness in from its edge, so the stroke
		/// stays inside the rectangle: a top thickness of 2 draws at y=1, covering 0 to 2.
		/// </summary>
		void DrawContent(DrawingContext ctx)
		{
			double cw = LayoutMetrics.GetActualWidthFromMultipleSources(this);
			double ch = LayoutMetrics.GetActualHeightFromMultipleSources(this);

			var rect = new Rect(0, 0, cw, ch);
			if (Background != null)
				ctx.DrawRectangle(Background, null, rect);

			if (BorderBrush != null)
			{
				var bordersize = BorderThickness;
				if (bordersize.Top > 0)
					ctx.DrawLine(new Pen(BorderBrush,bordersize.Top),new Point(0, bordersize.Top/2),new Point(cw, bordersize.Top/2));

				if (bordersize.Bottom > 0)
					ctx.DrawLine(new Pen(BorderBrush,bordersize.Bottom), new Point(0, ch-bordersize.Bottom/2),
																  new Point(cw, ch - bordersize.Bottom/2));

				if (bordersize.Left > 0)
					ctx.DrawLine(new Pen(BorderBrush, bordersize.Left), new Point(bordersize.Left/2, 0),
																  new Point(bordersize.Left/2, ch));

				if (bordersize.Right > 0)
					ctx.DrawLine(new Pen(BorderBrush, bordersize.Right), new Point(cw - bordersize.Right/2, 0),
																  new Point(cw - bordersize.Right/2, ch));
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// Background and borders are painted in OnRender and not through a template, so a change
			// must force a redraw. Margin and Padding feed MeasureOverride.
			if (e.Property == BackgroundProperty || e.Property == BorderBrushProperty || e.Property == BorderThicknessProperty)
				InvalidateVisual();
			else if(e.Property == MarginProperty || e.Property == PaddingProperty)
				InvalidateMeasure();
			
			base.OnPropertyChanged(e);
		}

		public override string ToString()
		{
			return DataItem?.ToString() ?? "(null)";
		}

		public void InvalidateItemContent()
		{
			_Container?.InvalidateIfNeeded();
		}

		/// <summary>
		/// Prepares the presenter first, then measures with unbounded space so DesiredSize reflects
		/// the content's natural size.
		/// </summary>
		public void MeasureItem()
		{
			_Container?.PrepareForMeasure();
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		}

		/// <summary>
		/// IsSelectable defaults to true; IsSelected and FrameOnlySelection default to false and
		/// are registered with PropertyOptions.Cached.
		/// </summary>
		public static readonly TypedProperty<bool> IsSelectableProperty =
			DependencyPropertyFactory<bool>.RegisterFrameworkProperty<HyperGridBoxItem>(nameof(IsSelectable), true, PropertyOptions.None);

		public static readonly TypedProperty<bool> IsSelectedProperty =
			DependencyPropertyFactory<bool>.RegisterFrameworkProperty<HyperGridBoxItem>(nameof(IsSelected), false, PropertyOptions.Cached);

		public static readonly TypedProperty<bool> FrameOnlySelectionProperty =
			DependencyPropertyFactory<bool>.RegisterFrameworkProperty<HyperGridBoxItem>("FrameOnlySelection", false, PropertyOptions.Cached);
	}
}
