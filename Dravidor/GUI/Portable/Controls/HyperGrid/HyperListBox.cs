/*
 * A virtualizing list control that realizes only the rows fitting in its viewport, starting from a
 * remembered first visible item, and reuses row presenters between passes by matching their data
 * items. HyperListBox hosts an optional header, the nested ItemsArea and two scroll bars.
 * Measuring the box measures the items area, which runs a layout pass and reports back through
 * OnLayoutPassCompleted; that decides which scroll bars are wanted and can trigger a second
 * measure. Selection lives in ItemsArea as a focused-item tracker plus an optional multi-selection
 * set, and is pushed to the SelectedItem property. Changes to SelectedItem go into the
 * SelectionModel built over ItemsSource and return as its Changed events, with a reference counter
 * stopping the loop between the two directions. Keyboard, wheel and scroll bar input all move the
 * first visible item or the focused item and then invalidate measure.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	/// <summary>
	/// Owns four kinds of children: the items area, two scroll bars and at most one header. Their
	/// visibility and placement are decided in MeasureOverride and ArrangeOverride further down.
	/// </summary>
	public class HyperListBox : Dravidor.GUI.Portable.Abstractions.PortableAdvancedControl, IElementWithFocusHook
	{
		/// <summary>
		/// While this is false, CurrentMultiSelectionMode returns None whatever modifier keys are
		/// held, so every click or key move replaces the selection with a single item.
		/// </summary>
		public static readonly TypedProperty<bool> AllowMultiSelectionProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<HyperListBox>("AllowMultiSelection", false, PropertyOptions.None);

		public static readonly TypedProperty<Thickness> ItemMarginProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<HyperListBox>("ItemMargin", default(Thickness), PropertyOptions.None);
		public static readonly TypedProperty<Thickness> ItemPaddingProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<HyperListBox>("ItemPadding", default(Thickness), PropertyOptions.None);
		public static readonly TypedProperty<IEnumerable> ItemsSourceProperty = DependencyPropertyFactory<IEnumerable>.RegisterFrameworkProperty<HyperListBox>("ItemsSource", null, PropertyOptions.None);
		public static readonly TypedProperty<DataTemplate> ItemTemplateProperty = DependencyPropertyFactory<DataTemplate>.RegisterFrameworkProperty<HyperListBox>("ItemTemplate", null, PropertyOptions.None);
		/// <summary>
		/// Outside changes are sent to the selection model in OnPropertyChanged. Changes made by
		/// PropagateSelectedItem are held back by the reference counter so they do not loop.
		/// </summary>
		public static readonly TypedProperty<object> SelectedItemProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<HyperListBox>("SelectedItem", null, PropertyOptions.Required);
		/// <summary>
		/// Applied to every presented row through AutoPropagatedProperties, and remembered there so
		/// rows created by later layout passes get it too.
		/// </summary>
		public static readonly TypedProperty<bool> FrameOnlySelectionProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<HyperListBox>("FrameOnlySelection", false, PropertyOptions.Persistent | PropertyOptions.Cached);
		public static readonly TypedProperty<Style> ItemContainerStyleProperty = DependencyPropertyFactory<Style>.RegisterFrameworkProperty<HyperListBox>("ItemContainerStyle", null, PropertyOptions.None);

		public static readonly TypedProperty<bool> CollapseHeaderProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<HyperListBox>("CollapseHeader", false, PropertyOptions.None);
		/// <summary>
		/// Derives the selection mode from the last known modifier keys. Only the ControlOrAlt and
		/// Shift bits are kept, so other modifiers held at the same time do not change the result.
		/// </summary>
		public MultiSelectionMode CurrentMultiSelectionMode
		{
			get
			{
				if (!AllowMultiSelection)
					return MultiSelectionMode.None;
				// Masked value ControlOrAlt|Shift gives AddRange, Shift alone gives ReplaceRange,
				// exactly ControlOrAlt gives Toggle, and any other combination, including none,
				// gives None.
				switch (LastKnownKeyModifiers & (PortableKeyModifiers.ControlOrAlt | PortableKeyModifiers.Shift))
				{
					case PortableKeyModifiers.ControlOrAlt | PortableKeyModifiers.Shift:
						return MultiSelectionMode.AddRange;
					case PortableKeyModifiers.Shift:
						return MultiSelectionMode.ReplaceRange;
					case PortableKeyModifiers.ControlOrAlt:
						return MultiSelectionMode.Toggle;
					default:
						return MultiSelectionMode.None;
				}
			}
		}
		/// <summary>
		/// When true, a layout pass starts its width at zero instead of the available width, so the
		/// reported width comes only from the rows' own measured or shared width.
		/// </summary>
		public bool ConserveWidth { get; set; }
		public Binding OpacityBinding { get; set; }
		public ContextMenu ItemMenu { get; set; }

		/// <summary>
		/// The items area is created before the scroll bars because ItemsArea keeps a reference to
		/// this box and reads its scroll bars and source during layout.
		/// </summary>
		public HyperListBox()
		{
			// Sets layout rounding by reflection only if the runtime type exposes such a property;
			// the null-conditional call skips it otherwise.
			this.GetType().GetProperty("UseLayoutRounding")?.SetValue(this, true);

			Children.Add(_ItemsArea = new ItemsArea(this));
			Children.Add(_VerticalScrollBar = new AdvancedScrollBar { Orientation = Orientation.Vertical, Width = WpfTreeHelper.ScrollBarWidth });
			Children.Add(_HorizontalScrollBar = new AdvancedScrollBar { Orientation = Orientation.Horizontal, Height = WpfTreeHelper.ScrollBarHeight });
			_HorizontalScrollBar.AdvancedScrollBarScrolled += _HorizontalScrollBar_AdvancedScrollBarScrolled;
			_VerticalScrollBar.AdvancedScrollBarScrolled += _VerticalScrollBar_AdvancedScrollBarScrolled;
			// Only the vertical bar filters raw actions, so line, page and wheel actions become
			// item-based panning in the items area instead of pixel changes of the bar value.
			_VerticalScrollBar.FilterScrollBarAction += _VerticalScrollBar_FilterScrollBarAction;
			PreviewMouseDown += HyperListBox_PreviewMouseDown;
			Focusable = true;
		}

		/// <summary>
		/// On a right-button press, walks up from the hit element to the first enclosing
		/// HyperGridBoxItem and treats the press as a click on it. This way a right click selects
		/// the row it lands on, unless that row belongs to a larger multi-selection.
		/// </summary>
		private void HyperListBox_PreviewMouseDown(object sender, PortableMouseDownEventArgs e)
		{
			if (e.GetMouseButton() == ClickedButtonAction.RightPressed)
				foreach (var elt in WpfTreeHelper.GetVisualAncestors(e.OriginalSource as DependencyObject))
					if (elt is HyperGridBoxItem item)
					{
						OnItemClicked(item, e.GetMouseButton());
						return;
					}
		}

		/// <summary>
		/// The header can be set once only; a second call throws. It is measured with unlimited
		/// space and arranged across the full inner width above the rows.
		/// </summary>
		protected void SetHeader(System.Windows.FrameworkElement header)
		{
			if (_Header != null)
				throw new InvalidOperationException("Header is already set");
			_Header = header;
			Children.Add(header);
		}

		/// <summary>
		/// Exceptions from the items area are reported instead of being allowed to leave the scroll
		/// bar's event handler.
		/// </summary>
		void _VerticalScrollBar_FilterScrollBarAction(object sender, ScrollBarActionEventArgs e)
		{
			try
			{
				_ItemsArea.FilterSpecialScrollBarEvent(e);
			}
			catch (Exception ex)
			{
				AppHost.ReportError(this, ex);
			}
		}

		/// <summary>
		/// The bar's new value is read as an item index, not as pixels; see
		/// NavigateBasedOnScrollBarEvent.
		/// </summary>
		void _VerticalScrollBar_AdvancedScrollBarScrolled(object sender, ScrollValueEventArgs e)
		{
			try
			{
				_ItemsArea.NavigateBasedOnScrollBarEvent(e);
			}
			catch (Exception ex)
			{
				AppHost.ReportError(this, ex);
			}
		}

		/// <summary>
		/// Horizontal scrolling changes only where rows and header are placed, because
		/// ItemsArea.ArrangeOverride reads XOffset. So arrange is invalidated, but not measure.
		/// </summary>
		void _HorizontalScrollBar_AdvancedScrollBarScrolled(object sender, ScrollValueEventArgs e)
		{
			_ItemsArea.InvalidateArrange();
			_Header?.InvalidateArrange();
		}

		/// <summary>
		/// Maps navigation keys to selection moves. Any other chord returns before SetHandled, so
		/// it stays available to other handlers.
		/// </summary>
		protected override void OnPortableKeyboardEvent(KeyboardEventArgs e)
		{
			base.OnPortableKeyboardEvent(e);
			if (e is KeyboardEventArgs.KeyChord kd)
			{
				if (kd.Key == PortableKeyCode.UpArrow)
					_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Up);
				else if (kd.Key == PortableKeyCode.DownArrow)
					_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Down);
				else if (kd.Key == PortableKeyCode.PageUp)
					_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.PageUp);
				else if (kd.Key == PortableKeyCode.PageDown)
					_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.PageDown);
				else if (kd.Key == PortableKeyCode.Home)
					_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Home);
				else if (kd.Key == PortableKeyCode.End)
					_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.End);
				else
					return;
				e.SetHandled(true);
			}
		}

		/// <summary>
		/// The pen width comes from BorderThickness.Left and is used for the whole outline. The
		/// rectangle is inset by half a pen width so the stroke stays inside the control: with bt =
		/// 2 on a 100×50 control it is (1, 1, 98, 48). With no brush or zero thickness, only the
		/// background is filled.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);
			if (BorderBrush != null)
			{
				var bt = BorderThickness.Left;
				if (bt > 0)
				{
					dc.DrawRectangle(Background, new Pen(BorderBrush, bt), new Rect(bt / 2, bt / 2, this.GetActualWidth() - bt, this.GetActualHeight() - bt));
					return;
				}
			}
			dc.DrawRectangle(Background, null, new Rect(0, 0, this.GetActualWidth(), this.GetActualHeight()));
		}

		public bool AllowMultiSelection
		{
			get { return AllowMultiSelectionProperty.GetValue(this); }
			set { AllowMultiSelectionProperty.SetValue(this, value); }
		}

		public Thickness ItemMargin
		{
			get { return ItemMarginProperty.GetValue(this); }
			set { ItemMarginProperty.SetValue(this, value); }
		}

		public Thickness ItemPadding
		{
			get { return ItemPaddingProperty.GetValue(this); }
			set { ItemPaddingProperty.SetValue(this, value); }
		}

		public IEnumerable ItemsSource
		{
			get { return ItemsSourceProperty.GetValue(this); }
			set { ItemsSourceProperty.SetValue(this, value); }
		}

		public DataTemplate ItemTemplate
		{
			get { return ItemTemplateProperty.GetValue(this); }
			set { ItemTemplateProperty.SetValue(this, value); }
		}

		public object SelectedItem
		{
			get { return SelectedItemProperty.GetValue(this); }
			set { SelectedItemProperty.SetValue(this, value); }
		}

		public bool FrameOnlySelection
		{
			get { return FrameOnlySelectionProperty.GetValue(this); }
			set { FrameOnlySelectionProperty.SetValue(this, value); }
		}

		public Style ItemContainerStyle
		{
			get { return ItemContainerStyleProperty.GetValue(this); }
			set { ItemContainerStyleProperty.SetValue(this, value); }
		}

		public bool CollapseHeader
		{
			get { return CollapseHeaderProperty.GetValue(this); }
			set { CollapseHeaderProperty.SetValue(this, value); }
		}


		/// <summary>
		/// Returns null by default, which means no inter-row spacing and no shared row width. A
		/// derived class can return a context that receives each row's content and imposes a common
		/// width. The generation is ItemsArea's counter, which goes up once per layout pass.
		/// </summary>
		protected virtual ISharedLayoutContext CreateSharedLayoutContext(int generation) => null;

		void RaiseSelectionChangedEvent()
		{
			SelectionChanged?.Invoke(this, new ArgumentsEventArgs(_ItemsArea.AllSelectedItems));
		}

		/// <summary>
		/// Either the multi-selection set's items, or just the focused item, or an empty array when
		/// nothing is focused.
		/// </summary>
		public object[] SelectedItems => _ItemsArea.AllSelectedItems;

		/// <summary>
		/// Hook called after every arrange of the rows, with the horizontal pixel offset and the
		/// shared context from the last pass.
		/// </summary>
		protected virtual void OnItemsArranged(ItemsArea.LayoutPassSummary lastLayoutPass, double x, ISharedLayoutContext context)
		{
		}

		/// <summary>
		/// Pixel offset of the horizontal scroll bar. The items area shifts all rows left by this
		/// amount.
		/// </summary>
		protected double XOffset => _HorizontalScrollBar.Value;

		public event EventHandler<LayoutPassCompletedEventArgs> LayoutPassCompleted;
		/// <summary>
		/// Scroll bar visibility asked for by the latest layout pass. MeasureOverride compares it
		/// with the _Show flags to decide whether to measure again.
		/// </summary>
		private struct RequestedScrollBars
		{
			public bool Horizontal;
			public bool Vertical;
		};
		/// <summary>
		/// A horizontal bar is wanted when content is at least one pixel wider than the visible
		/// area: width 305 against 300 gives MaxValue 5 and ViewportSize 300, while 300.5 against
		/// 300 gives no bar. A vertical bar is wanted when the scroll slice reports more items.
		/// Both requests go through a deadlock breaker, so a bar shown in the current user-action
		/// generation stays shown for that generation. This keeps a bar from flipping on and off
		/// when the space it takes changes whether it is needed.
		/// </summary>
		protected void OnLayoutPassCompleted(ItemsArea.LayoutPassSummary data, bool isReusing)
		{
			var newRequestedScrollBars = new RequestedScrollBars
			{
				Horizontal = _HorizontalScrollGuard.ShouldShowBar(data.FinalSize.Width - VisibleItemsAreaWidth >= 1, _UserActionGeneration),
				Vertical = _VerticalScrollGuard.ShouldShowBar(data.ScrollBarModel.HasMore, _UserActionGeneration)
			};
			if (newRequestedScrollBars.Horizontal)
			{
				_HorizontalScrollBar.MaxValue = data.FinalSize.Width - VisibleItemsAreaWidth;
				_HorizontalScrollBar.ViewportSize = VisibleItemsAreaWidth;
			}
			else
			{
				_HorizontalScrollBar.MaxValue = 0;
				_HorizontalScrollBar.ViewportSize = 0;
			}
			if (newRequestedScrollBars.Vertical)
			{
				// The vertical bar works in item terms taken from the slice: Remaining is its
				// maximum, Offset its viewport and Index its current value.
				_VerticalScrollBar.MaxValue = data.ScrollBarModel.Remaining;
				_VerticalScrollBar.ViewportSize = data.ScrollBarModel.Offset;
				_VerticalScrollBar.Value = data.ScrollBarModel.Index;
			}
			else
			{
				_VerticalScrollBar.MaxValue = 0;
				_VerticalScrollBar.ViewportSize = 0;
			}
			_ScrollBarsRequestedByLastLayoutPass = newRequestedScrollBars;

			// When the request differs from what is shown, the box is remeasured so
			// MeasureOverride can adopt the new visibility and lay the rows out again in the
			// changed space.
			if (_ScrollBarsRequestedByLastLayoutPass.Horizontal != _ShowHorizontalScrollBar ||
				_ScrollBarsRequestedByLastLayoutPass.Vertical != _ShowVerticalScrollBar)
				this.InvalidateMeasure();

			// Subscribers receive the data items of the rows just laid out, or a null array when
			// the pass presented none.
			var la = LayoutPassCompleted;
			if (la != null)
				la(this, new LayoutPassCompletedEventArgs(data.PresentedItems?.Select(at => at.DataItem).ToArray()));
		}

		/// <summary>
		/// Holding the monitor makes the resulting SelectedItem change see a nested holder, so
		/// OnPropertyChanged does not send the value back to the selection model. The assignment is
		/// skipped when the reference is already current.
		/// </summary>
		void PropagateSelectedItem(object item)
		{
			using (_SelectionPropagationMonitor.Acquire())
			{
				if (item != SelectedItem)
					SelectedItem = item;
			}
		}

		/// <summary>
		/// Shared between PropagateSelectedItem and OnPropertyChanged; only the outermost Acquire
		/// reports IsFirstHolder.
		/// </summary>
		ReferenceCounter _SelectionPropagationMonitor = new ReferenceCounter();

		public event EventHandler<IsItemSelectableEventArgs> IsItemSelectable;

		/// <summary>
		/// With no handler, every item is selectable. Otherwise the arguments start as selectable
		/// and handlers may clear the flag; because they share one arguments object, the last
		/// handler to write the flag decides.
		/// </summary>
		internal bool ComputeIsItemSelectable(object item)    //We use an event here instead of an interface specifically to allow using lambdas
		{
			if (IsItemSelectable == null)
				return true;
			var evt = new IsItemSelectableEventArgs(item);
			IsItemSelectable?.Invoke(this, evt);
			return evt.IsSelectable;
		}

		/// <summary>
		/// Unhooks the old model and wraps the new list in a fresh SelectionModel. A SelectedItem
		/// set earlier is requested again, so it survives the new source. A null list leaves the
		/// control with no source at all.
		/// </summary>
		private void ReplaceVirtualItemsSource(IList x)
		{
			if (_VirtualItemsSource != null)
				_VirtualItemsSource.Changed -= OnVirtualItemsSourceChanged;
			if (x != null)
			{
				var vs = new SelectionModel(x);
				_VirtualItemsSource = vs;
				_VirtualItemsSource.Changed += OnVirtualItemsSourceChanged;
				var selection = SelectedItem;
				if (selection != null)
					vs.RequestSelection(selection);
			}
			else
				_VirtualItemsSource = null;
			InvalidateIfCollectionChanged();
		}

		/// <summary>
		/// An ItemsSource that is an IList is handed to the existing SelectionModel when there is
		/// one, which keeps its Changed subscription. A value that is not an IList arrives here as
		/// null, so the control then shows no items.
		/// </summary>
		protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.IsEventForProperty(ItemsSourceProperty))
			{
				var x = e.NewValue as IList;
				if (x != null && _VirtualItemsSource is SelectionModel lbvis)
					lbvis.SetItemsSource(x);
				else
					ReplaceVirtualItemsSource(e.NewValue as IList);
			}
			else if (e.IsEventForProperty(Control.PaddingProperty))
			{
				// The control's Padding becomes the items area's margin; header and scroll bar
				// placement do not use it.
				if (e.NewValue is Thickness b)
					_ItemsArea.Margin = b;
			}
			else if (e.IsEventForProperty(SelectedItemProperty))
			{
				// Only an outermost change is forwarded. The model answers through Changed with an
				// ItemEventArgs, which OnVirtualItemsSourceChanged turns into focus and selection.
				using (var cookie = _SelectionPropagationMonitor.Acquire())
				{
					if (cookie.IsFirstHolder)
						(_VirtualItemsSource as SelectionModel)?.RequestSelection(e.NewValue);
				}
			}
			else if (e.IsEventForProperty(FrameOnlySelectionProperty))
			{
				// Pushes the new mode to visible rows and stores it for rows created later; the
				// two handlers below do the same for item padding and margin.
				if (e.NewValue is bool fr)
					_ItemsArea.AutoPropagatedProperties.ApplyFrameOnlySelectionMode(fr);
			}
			else if (e.IsEventForProperty(ItemPaddingProperty))
			{
				if (e.NewValue is Thickness fr)
					_ItemsArea.AutoPropagatedProperties.ApplyItemPadding(fr);
			}
			else if (e.IsEventForProperty(ItemMarginProperty))
			{
				if (e.NewValue is Thickness fr)
					_ItemsArea.AutoPropagatedProperties.ApplyItemMargin(fr);
			}
			else if (e.IsEventForProperty(CollapseHeaderProperty))
			{
				// Hides or shows the header that is already set; nothing happens while no header
				// has been set.
				if (e.NewValue is bool ch)
					if (_Header != null)
						_Header.SetVisibility(!ch);
			}
		}

		/// <summary>
		/// Item events come from selection requests and are routed to the items area. A change of
		/// the underlying items goes through the cheap reuse check first.
		/// </summary>
		void OnVirtualItemsSourceChanged(IChangeTracker sender, GridEventArgs e)
		{
			if (e is GridEventArgs.ItemEventArgs se)
			{
				_ItemsArea.SetSelectedItemFromBinding(se);
			}
			else if (e is GridEventArgs.ItemsSourceChangedEventArgs)
				InvalidateIfCollectionChanged();
		}

		/// <summary>
		/// When every presented row still shows the same data item in the same order, the
		/// presenters are rebound and no measure is needed. Otherwise the area is marked as changed
		/// and the whole box is remeasured.
		/// </summary>
		void InvalidateIfCollectionChanged()
		{
			if (_ItemsArea.TryReuseExistingPresenters())
				return;
			_ItemsArea.OnCollectionChanged();
			this.InvalidateMeasure();
		}

		/// <summary>
		/// Width handed to the items area in the latest measure, after the side borders and the
		/// vertical bar are taken away. The layout pass compares content width against it.
		/// </summary>
		protected double VisibleItemsAreaWidth { get; private set; }

		/// <summary>
		/// Runs at most two iterations. The first measures with the current bar visibility;
		/// measuring the items area runs a layout pass, which updates the requested bars. If the
		/// request differs, the new visibility is adopted and everything is measured once more. The
		/// second iteration returns whatever it gets, so this method never loops further.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			Size infinite = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
			Thickness tk = this.BorderThickness;
			double hborder = tk.Left + tk.Right;
			double vborder = tk.Top + tk.Bottom;

			// An unbounded height, such as PositiveInfinity from a scrolling parent, is replaced
			// by 100 so a layout pass does not try to realize every item.
			if (constraint.Height > 65536)
				constraint = new Size(constraint.Width, 100);

			for (int i = 0; ; i++)
			{
				_Header?.Measure(infinite);
				if (_ShowHorizontalScrollBar)
					_HorizontalScrollBar.Measure(infinite);
				if (_ShowVerticalScrollBar)
					_VerticalScrollBar.Measure(infinite);

				double headerHeight = _Header?.DesiredSize.Height ?? 0, horizontalScrollBarOffset = _ShowHorizontalScrollBar ? _HorizontalScrollBar.DesiredSize.Height : 0;
				double vsb = _ShowVerticalScrollBar ? _VerticalScrollBar.DesiredSize.Width : 0;
				// vs is the height taken by header, horizontal bar and top and bottom borders; hs
				// is the width taken by the vertical bar and side borders. With a 20 px header, a
				// 17 px bar and 1 px borders, vs = 39, so a 200 px constraint leaves 161 px for
				// rows.
				double vs = headerHeight + horizontalScrollBarOffset + vborder, hs = vsb + hborder;

				VisibleItemsAreaWidth = Math.Max(0, constraint.Width - hs);

				var size = new Size(VisibleItemsAreaWidth, Math.Max(0, constraint.Height - vs));
				_ItemsArea.Measure(size);

				if (i == 0)
				{
					if (_ScrollBarsRequestedByLastLayoutPass.Horizontal != _ShowHorizontalScrollBar || _ScrollBarsRequestedByLastLayoutPass.Vertical != _ShowVerticalScrollBar)
					{
						// When the horizontal bar is hidden, its value is reset to zero so the
						// rows are not left shifted by an offset that can no longer be scrolled
						// back.
						_ShowHorizontalScrollBar = _ScrollBarsRequestedByLastLayoutPass.Horizontal;
						_ShowVerticalScrollBar = _ScrollBarsRequestedByLastLayoutPass.Vertical;

						if (!_ShowHorizontalScrollBar && XOffset != 0)
							_HorizontalScrollBar.Value = 0;

						continue;
					}
					else
						return new Size(_ItemsArea.DesiredSize.Width + hs, _ItemsArea.DesiredSize.Height + vs);
				}
				return new Size(_ItemsArea.DesiredSize.Width + hs, _ItemsArea.DesiredSize.Height + vs);
			}
		}

		/// <summary>
		/// The header sits at the top inside the border. The vertical bar runs from below the
		/// header to the bottom border, including the corner. The horizontal bar stops short of the
		/// vertical bar, and the rows fill what remains.
		/// </summary>
		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			Thickness t = BorderThickness;
			double vsbWidth = _ShowVerticalScrollBar ? _VerticalScrollBar.DesiredSize.Width : 0, hsbHeight = _ShowHorizontalScrollBar ? _HorizontalScrollBar.DesiredSize.Height : 0;
			double headerHeight = _Header?.DesiredSize.Height ?? 0;

			double width = Math.Max(0, arrangeBounds.Width - (t.Left + t.Right));
			double height = Math.Max(0, arrangeBounds.Height - (t.Top + t.Bottom));

			_Header?.Arrange(new Rect(t.Left, t.Top, Math.Max(0, arrangeBounds.Width - t.Left - t.Right), headerHeight));

			_VerticalScrollBar.SetVisibility(_ShowVerticalScrollBar);
			if (_ShowVerticalScrollBar)
				_VerticalScrollBar.Arrange(new Rect(arrangeBounds.Width - vsbWidth - t.Right, t.Top + headerHeight, vsbWidth, Math.Max(0, height - headerHeight)));

			_HorizontalScrollBar.SetVisibility(_ShowHorizontalScrollBar);
			if (_ShowHorizontalScrollBar)
				_HorizontalScrollBar.Arrange(new Rect(t.Left, arrangeBounds.Height - hsbHeight - t.Bottom, width - vsbWidth, hsbHeight));

			// Example: height 300 inside the border, a 20 px header and a 17 px bar leave 263 px
			// for the rows.
			double arrangedHeight = Math.Max(0, height - headerHeight - hsbHeight);
			var itemsAreaRect = new Rect(t.Left, t.Top + headerHeight, width - vsbWidth, arrangedHeight);
			_ItemsArea.Arrange(itemsAreaRect);
			// Derived classes receive the rows' rectangle and the control size without the scroll
			// bars, to place overlays over the rows.
			ArrangeOverlays(itemsAreaRect, new Size(arrangeBounds.Width - vsbWidth, arrangeBounds.Height - hsbHeight));
			return arrangeBounds;
		}

		protected virtual void ArrangeOverlays(Rect actualItemRect, Size totalSize)
		{
		}

		/// <summary>
		/// Invalidates only the items area, so its next measure runs a fresh layout pass.
		/// </summary>
		public void RequestLayoutPass()
		{
			_ItemsArea.InvalidateMeasure();
		}

		/// <summary>
		/// The first time the control becomes visible, asks the nearest enclosing HyperListBox for
		/// a layout pass. The captured flag makes later visibility changes do nothing.
		/// </summary>
		public static IDisposable InstallInvalidationWorkaround(System.Windows.Controls.Control control)
		{
			bool handled = false;
			return PortableSimpleControl.MonitorVisibility(control, isVisible =>
			{
				if (isVisible && !handled)
				{
					handled = true;
					RequestLayoutPassIfContains(control);
				}
			});
		}

		/// <summary>
		/// Does nothing when no HyperListBox is found among the visual ancestors.
		/// </summary>
		public static void RequestLayoutPassIfContains(System.Windows.FrameworkElement el)
		{
			WpfTreeHelper.GetVisualAncestors(el).OfType<HyperListBox>().FirstOrDefault()?.RequestLayoutPass();
		}

		public event EventHandler<HyperGridItemEventArgs> ItemClicked;
		/// <summary>
		/// A left or right press selects the row, unless the row is already part of a selection of
		/// two or more. In that case a press keeps the selection, and only a left release selects
		/// the row with the current modifiers. Example: with three rows selected, pressing one
		/// leaves all three selected, and releasing the left button then applies the click.
		/// ItemClicked fires for every button action, whether or not the selection changed.
		/// </summary>
		internal void OnItemClicked(HyperGridBoxItem item, ClickedButtonAction button)
		{
			bool updateFocus = false;
			if (button == ClickedButtonAction.LeftPressed || button == ClickedButtonAction.RightPressed)
			{
				updateFocus = true;
				var currentSelection = _ItemsArea.AllSelectedItems;
				//We mustn't clear the selection when we have multi-selection and the user clicks on an item already selected
				if (currentSelection != null && currentSelection.Length > 1 && currentSelection.Contains(item?.DataContext))
					updateFocus = false;
			}
			if (button == ClickedButtonAction.LeftReleased)
			{
				var currentSelection = _ItemsArea.AllSelectedItems;
				if (currentSelection != null && currentSelection.Length > 1 && currentSelection.Contains(item?.DataContext))
					updateFocus = true;
			}
			if (updateFocus)
				_ItemsArea.UpdateFocusAndSelectionForItem(item, ItemsArea.FocusChangeOriginator.Mouse);
			ItemClicked?.Invoke(this, new HyperGridItemEventArgs(item, button));
		}

		ItemsArea _ItemsArea;
		System.Windows.FrameworkElement _Header;
		AdvancedScrollBar _VerticalScrollBar, _HorizontalScrollBar;
		IChangeTracker _VirtualItemsSource;
		/// <summary>
		/// What is currently shown. Only MeasureOverride changes these flags, copying them from the
		/// last request.
		/// </summary>
		bool _ShowVerticalScrollBar, _ShowHorizontalScrollBar;
		RequestedScrollBars _ScrollBarsRequestedByLastLayoutPass;
		/// <summary>
		/// One guard per bar, each keyed by _UserActionGeneration.
		/// </summary>
		ScrollBarDeadlockBreaker _HorizontalScrollGuard, _VerticalScrollGuard;
		/// <summary>
		/// Non-null exactly while dragging is allowed; AllowDraggingItems creates and disposes it.
		/// </summary>
		DragStarter _DragController;
		internal virtual IItemContentPresenter CreateItemContentPresenter(
			DataTemplate template, object context) => null;
		public event EventHandler<ArgumentsEventArgs> SelectionChanged;

		/// <summary>
		/// Turning this on creates a drag starter over the items area and forwards its DragStarted
		/// as LocateDraggedItem. Turning it off disposes the starter. Setting the current value
		/// again does nothing.
		/// </summary>
		public bool AllowDraggingItems
		{
			get { return _DragController != null; }
			set
			{
				if (value == AllowDraggingItems)
					return;
				DisposeHelper.Dispose(ref _DragController);
				if (value)
				{
					_DragController = new DragStarter(_ItemsArea);
					_DragController.DragStarted += _DragController_LocateDraggedItem;
				}
			}
		}

		/// <summary>
		/// Once a forward layout pass reaches the end while this is set, auto-scroll is engaged.
		/// Later collection changes then keep the view and focus on the last item, until the user
		/// pans or drags the scroll bar.
		/// </summary>
		public bool AutoScrollToEnd { get; set; }

		public event EventHandler<ItemsCheckedEventArgs<IFlatTreeNode>> ToggleItemsChecked;
		/// <summary>
		/// Raised when the collection changes or the first visible item moves. The scroll bar
		/// guards keep a forced bar only within one generation.
		/// </summary>
		int _UserActionGeneration;


		void _DragController_LocateDraggedItem(object sender, DragStartedEventArgs e)
		{
			LocateDraggedItem?.Invoke(this, e);
		}

		public event EventHandler<PreviewItemKeyDownArgs> PreviewItemKeyDown;
		public event EventHandler<ItemTextInputArgs> ItemTextInput;

		/// <summary>
		/// Preview handlers see the key as a portable chord; their IsHandled is copied to the WPF
		/// event. Space, when someone listens to ToggleItemsChecked, raises that event with the
		/// selected items that are IFlatTreeNode and marks the key handled, whatever the preview
		/// handlers decided.
		/// </summary>
		internal void RaisePreviewItemKeyDown(HyperGridBoxItem item, KeyEventArgs e)
		{
			if (PreviewItemKeyDown != null)
			{
				var shortcut = KeyboardInputMapper.ToPortableKeyChord(e).WithoutLeftRight();
				var args = new PreviewItemKeyDownArgs(item, shortcut);
				PreviewItemKeyDown?.Invoke(this, args);
				if (args.IsHandled)
					e.Handled = true;
			}
			if (e.Key == Key.Space && ToggleItemsChecked != null)
			{
				var selected = SelectedItems.OfType<IFlatTreeNode>().ToArray();
				ToggleItemsChecked.Invoke(this, new ItemsCheckedEventArgs<IFlatTreeNode>(selected));
				e.Handled = true;
			}
		}

		internal void RaiseItemTextInput(HyperGridBoxItem item, string text)
		{
			ItemTextInput?.Invoke(this, new ItemTextInputArgs(item, text));
		}

		/// <summary>
		/// Only the sign is used: 5 moves one row down, -3 one row up, and 0 does nothing.
		/// </summary>
		public void MoveSelection(int number)
		{
			if (number > 0)
				_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Down);
			else if (number < 0)
				_ItemsArea.MoveSelection(ItemsArea.SelectionMoveType.Up);
		}

		/// <summary>
		/// Focuses the realized row of the focused item; when that row is not presented, focuses
		/// the control itself.
		/// </summary>
		public void FocusProgrammatically()
		{
			if (!_ItemsArea.ForwardFocusToItem())
				this.Focus();
		}

		public event EventHandler<DragStartedEventArgs> LocateDraggedItem;
		public event EventHandler<DragItemEventArgs> HyperDrop;

		/// <summary>
		/// The drop point is converted to items area coordinates and matched against the row bounds
		/// from the last arrange. The item is null when the drop lands outside every row.
		/// </summary>
		protected override void OnDrop(DragEventArgs e)
		{
			base.OnDrop(e);
			if (HyperDrop != null)
			{
				var item = _ItemsArea.LocateItemFromPosition(e.GetPosition(_ItemsArea));
				HyperDrop?.Invoke(this, new DragItemEventArgs(e, item));
			}
		}

		/// <summary>
		/// Lays out rows from _FirstVisibleItem downward and keeps the result in _LastLayoutPass.
		/// It also owns focus, multi-selection and all scrolling by items.
		/// </summary>
		public class ItemsArea : PortableSimpleControlWithChildren
		{
			HyperListBox _Box;
			/// <summary>
			/// Scope resolved from the iterator of the first visible row. Suspend turns it back
			/// into an iterator where the next pass starts. SetFirstVisibleItem disposes the old
			/// scope before replacing it.
			/// </summary>
			ISuspendScope _FirstVisibleItem;
			LayoutPassSummary _LastLayoutPass;
			ISharedLayoutContext _LastLayoutContext;
			int _LayoutGeneration;
			/// <summary>
			/// Focused item and first visible scope as of the previous measure, used to notice
			/// changes since then.
			/// </summary>
			object _LastKnownFocusedItem;
			ISuspendScope _LastKnownFirstVisibleItem;

			public ItemsArea(HyperListBox box)
			{
				_Box = box;
				// Clipping hides rows shifted left by the horizontal offset and the cropped row at
				// the bottom.
				ClipToBounds = true;
				AutoPropagatedProperties = new AutoPropagatedPropertiesImpl(this);
			}

			/// <summary>
			/// Auto-scrolling into view after a collection change happens only while the mouse is
			/// outside, so rows do not move under the pointer.
			/// </summary>
			bool ShouldAutoScrollIntoView()
			{
				return !IsMouseOver;
			}

			/// <summary>
			/// Order matters: first a focused item that just became locatable is centered, then the
			/// pass runs. A view that ended early is relaid from its start, and collection changes
			/// may scroll. Finally the state of this measure is recorded for the next comparison.
			/// </summary>
			protected override Size MeasureOverride(Size constraint)
			{
				if (_FocusedItem.DidFocusedItemJustAppear(out var focusedItemCopy))
					SetViewportFromItem(focusedItemCopy, ViewportAlignment.ItemCentered);
				DoLayoutPass(constraint);
				if (!_LastLayoutPass.ScrollBarModel.HasMore && _LastLayoutPass.WasAtStart == false)
				{
					//The excessive trick of checking _LastLayoutPass.WasAtStart instead of just !_LastLayoutPass.WasAtStart is a workaround against the case when the remaining
					//space is just a couple of pixels and the scrollbar is (deadlock-preventingly) shown but the available space gets reduced just a bit by them, hiding too many items,
					//possibly placing the last one in partial state again. Not preserving the start state would change FirstVisibleItem and consequently the structure of items.

					//The layout pass re-created all divs since FirstVisibleItem has moved and located the last item in cropped state.
					//It means that not all items are currently displayed and that FirstVisibleItem must be adjusted.
					DisposeHelper.Dispose(ref _FirstVisibleItem);
					// Runs again with no first visible item, which DoLayoutPass replaces with the
					// first item of the source.
					DoLayoutPass(constraint);
				}
				// With auto-scroll engaged, new items that push the end out of view move the focus
				// and the view back to the last item.
				if (_CollectionChangedRecently && _AutoScrollEngaged && !_LastLayoutPass.ReachedEnd)
				{
					MoveSelectionToEdge(false);
				}
				else if (_CollectionChangedRecently)
				{
					// After a collection change the view is adjusted only if focus or the first
					// visible item moved since the last measure, or the mouse is outside.
					if (_LastKnownFocusedItem != _FocusedItem.Item || _LastKnownFirstVisibleItem != _FirstVisibleItem || ShouldAutoScrollIntoView())
					{
						// The focused item still exists but is not among the rows, so it is
						// centered. If it cannot be located and a pass ended at the source end
						// while the slice still reports more, the view jumps to the end.
						if (_FocusedItem.IsValid && !_LastLayoutPass.FoundSelectedItems)
						{
							var iterator = _FocusedItem.GetFocusedItemIterator();
							if (iterator != null)
								SetViewportFromItem(iterator, ViewportAlignment.ItemCentered);
							else
							{
								if (_LastLayoutPass.ReachedEnd && _LastLayoutPass.ScrollBarModel.HasMore)
									MoveSelectionToEdge(false);
							}
						}
						else
						{
							if (_LastLayoutPass.ReachedEnd && _LastLayoutPass.ScrollBarModel.HasMore)
								MoveSelectionToEdge(false);
						}
					}
				}
				// A moved first visible item starts a new user-action generation, which lets
				// scroll bars forced by the guards disappear again.
				if (_LastKnownFirstVisibleItem != _FirstVisibleItem)
					_Box._UserActionGeneration++;
				_LastKnownFocusedItem = _FocusedItem.Item;
				_LastKnownFirstVisibleItem = _FirstVisibleItem;
				_CollectionChangedRecently = false;

				// Width from content or available width; height is the used height, capped at the
				// available height.
				return _LastLayoutPass.FinalSize;
			}

			/// <summary>
			/// Resumes from the remembered first visible item. When there is none, or it belongs to
			/// an earlier source object, the pass restarts at the source's first item and any
			/// multi-selection set is dropped.
			/// </summary>
			void DoLayoutPass(Size size, LayoutPassFlags flags = LayoutPassFlags.None)
			{
				var iterator = _FirstVisibleItem?.Suspend();
				if (iterator == null || iterator.Element != _Box._VirtualItemsSource)
				{
					iterator = _Box._VirtualItemsSource?.GetItem(null);
					DisposeHelper.Dispose(ref _AdvancedSelectionSet);
					SetFirstVisibleItem(iterator);
				}
				DoLayoutPass(size, ref iterator, flags);
			}

			/// <summary>
			/// Walks items from the iterator, reusing the presenter already showing the same data
			/// object or creating a new one. Rows are measured and stacked until the height is used
			/// up. Presenters not reused are removed at the end. On return the iterator points
			/// where the walk stopped; reverse passes use that to find the start item.
			/// </summary>
			void DoLayoutPass(Size size, ref ILayoutElementSource iterator, LayoutPassFlags flags)
			{
				_LayoutGeneration++;
				// Presenters of the previous pass keyed by data object. Entries are removed as
				// they are reused, so the leftovers are the rows to remove.
				Dictionary<object, HyperGridBoxItem> oldPresenters =
	_LastLayoutPass.PresentedItemsByData ?? new Dictionary<object, HyperGridBoxItem>();
				HashSet<HyperGridBoxItem> disappeared = null;
				// Counts differ when several rows held the same data object and the dictionary
				// kept only one of them. Example: rows [A, B, A] give two keys but three
				// presenters, so removal then works from a set of all old presenters, which
				// catches the duplicate too.
				if (oldPresenters.Count != (_LastLayoutPass.PresentedItems?.Length ?? 0))
					disappeared = _LastLayoutPass.PresentedItems?.ToHashSet2(null) ?? new HashSet<HyperGridBoxItem>();

				var newlyLaidOutItems = new List<HyperGridBoxItem>();

				double y = 0;
				var dataTemplate = _Box.ItemTemplate;
				bool forward = (flags & LayoutPassFlags.Reverse) == 0;

				var rowData = _Box.CreateSharedLayoutContext(_LayoutGeneration);
				double interRowSpacing = rowData?.InterRowSpacing ?? 0;
				// Whether the start item is active, as reported by its iterator; null when there
				// is no start item. It is stored as WasAtStart.
				bool? firstItemWasSelected = iterator?.IsActive;
				bool foundSelection = false;
				var previous = iterator;
				while (iterator != null)
				{
					// Items with a null tag get no row; the walk just moves past them.
					var dataContext = iterator.Tag;
					if (dataContext != null)
					{
						HyperGridBoxItem presenter;
						if (oldPresenters.TryGetValue(dataContext, out presenter))
						{
							oldPresenters.Remove(dataContext);
							disappeared?.Remove(presenter);
							presenter.InvalidateItemContent();
						}
						else
						{
							presenter = new HyperGridBoxItem(_Box, dataTemplate, dataContext);
							AutoPropagatedProperties.SetPropertiesOnNewItem(presenter);
							Children.Add(presenter);
						}
						presenter.LayoutInfo = iterator;
						presenter.ItemIndex = newlyLaidOutItems.Count;
						newlyLaidOutItems.Add(presenter);

						// Without a multi-selection set, only the row of the focused item is
						// selected; with one, membership in the set decides.
						var shouldBeSelected = dataContext == _FocusedItem.Item;
						var matchesSelection = _AdvancedSelectionSet != null ? _AdvancedSelectionSet.Contains(iterator) : shouldBeSelected;
						if (matchesSelection)
							foundSelection = true;
						presenter.IsSelected = matchesSelection;
						presenter.MeasureItem();

						var measuredSize = presenter.DesiredSize;
						// Heights are rounded up so rows stack on whole pixels; ArrangeOverride
						// rounds the same way.
						double h = Math.Ceiling(measuredSize.Height);
						presenter.ContentSpan = h;
						// IsPrepared marks a row that crosses the bottom edge. Such rows are
						// shown, but skipped when picking rows to select.
						presenter.IsPrepared = y + h > size.Height;
						// Stops before a cropped row and hands back the previous item. Example:
						// height 100 with 30 px rows gives y = 0, 30, 60, 90, and the fourth row
						// reaches 120, so the walk rolls back to the third item. Without the flag
						// the walk ends there because y ≥ 100.
						if (flags.HasFlag(LayoutPassFlags.StepOnCroppedItem) && presenter.IsPrepared && newlyLaidOutItems.Count > 0)
						{
							iterator = previous;
							break;
						}
						rowData?.AddRow(presenter.Content);

						y += h + interRowSpacing;
						if (y >= size.Height)
							break;
					}
					previous = iterator;
					// WithState(true) steps to later items, WithState(false) to earlier ones.
					// Reverse passes walk upward from the target item.
					iterator = iterator?.WithState(forward);
				}

				// Starting from zero lets the row widths alone decide the width: when there is no
				// limit, when the box is not stretched, or when ConserveWidth is set.
				double width = size.Width;
				if (double.IsInfinity(width) || _Box.HorizontalAlignment != System.Windows.HorizontalAlignment.Stretch || _Box.ConserveWidth)
					width = 0;

				// A shared context can impose one width for all rows, which are then measured
				// again at that width. Otherwise the widest rounded row wins.
				var rowWidth = rowData?.ComputeFinalRowWidthFromAllRows();
				if (rowWidth != null)
				{
					width = Math.Max(rowWidth.Value, width);
					foreach (var presenter in newlyLaidOutItems)
						presenter.Measure(new Size(width, presenter.ContentSpan));
				}
				else
				{
					foreach (var presenter in newlyLaidOutItems)
					{
						var measuredSize = presenter.DesiredSize;
						var w = Math.Ceiling(measuredSize.Width);
						width = Math.Max(width, w);
					}
				}
				rowData?.Complete();

				var layoutedItems = newlyLaidOutItems.ToArray();

				// A removed row holding keyboard focus first gives focus to the box, so focus does
				// not end up on a detached element.
				foreach (var presenter in (IEnumerable<HyperGridBoxItem>)disappeared ?? oldPresenters.Values)
				{
					if (presenter.IsKeyboardFocusWithin)
						_Box.Focus();
					Children.Remove(presenter);
				}

				var actuallyReverse = flags.HasFlag(LayoutPassFlags.Reverse);
				var innerSummary = new ViewportRange(
					newlyLaidOutItems.FirstOrDefault()?.LayoutInfo, newlyLaidOutItems.LastOrDefault()?.LayoutInfo, newlyLaidOutItems.Count, y, size.Height);

				// ReachedEnd is true when the items ran out, not the space. The scroll slice is
				// built from the first and last rows, the row count, the used height and the
				// available height.
				var scrollBarModel = _Box._VirtualItemsSource?.CreateSnapshot(actuallyReverse, innerSummary) ?? default(ScrollSlice);
				_LastLayoutPass = new LayoutPassSummary(innerSummary, new Size(width, Math.Min(y, size.Height)), _Box._VirtualItemsSource,
					layoutedItems, iterator == null, scrollBarModel, interRowSpacing, firstItemWasSelected, foundSelection);
				_LastLayoutContext = rowData;

				// Reverse passes only locate a start item, and SetViewportFromItem follows them
				// with a forward pass. So only forward passes update scroll bars, raise
				// LayoutPassCompleted and engage auto-scroll.
				if ((flags & LayoutPassFlags.Reverse) == 0)
				{
					_Box.OnLayoutPassCompleted(_LastLayoutPass, false);
					if (_LastLayoutPass.ReachedEnd && _Box.AutoScrollToEnd)
						_AutoScrollEngaged = true;
				}
			}

			/// <summary>
			/// This property is necessary because the final item layout pass could be done with a new width when the scroll bars appeared/disappeared
			/// </summary>
			public double LastPassWidth => _LastLayoutPass.FinalSize.Width;


			/// <summary>
			/// Rows are stacked with the heights from the last pass, all at the pass's width, and
			/// shifted left by the horizontal offset. With offset 20, width 400 and rows of 30 px,
			/// the second row gets (-20, 30, 400, 30) plus any row spacing. ItemBounds keeps this
			/// rectangle for hit testing.
			/// </summary>
			protected override Size ArrangeOverride(Size arrangeBounds)
			{
				double y = 0;
				var withinOffset = _Box.XOffset;
				foreach (var item in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
				{
					var rc = new Rect(-withinOffset, y, LastPassWidth, Math.Ceiling(item.ContentSpan));
					item.Arrange(rc);
					item.ItemBounds = rc;
					y += rc.Height + _LastLayoutPass.ExtraRowSpacing;
				}

				_Box.OnItemsArranged(_LastLayoutPass, withinOffset, _LastLayoutContext);
				return arrangeBounds;
			}

			public object[] AllSelectedItems
			{
				get
				{
					if (_AdvancedSelectionSet != null)
						return _AdvancedSelectionSet.Items;
					var item = _FocusedItem.Item;
					if (item != null)
						return new[] { item };
					return new object[0];
				}
			}
			/// <summary>
			/// Decides how the click or move affects the selection, updates the rows' flags, moves
			/// focus to the item and raises SelectionChanged. Whatever path is taken, including an
			/// exception, the finally block copies the focused item into SelectedItem. Returns
			/// false for a non-selectable item, or when null leaves the selection cleared.
			/// </summary>
			public bool UpdateFocusAndSelectionForItem(HyperGridBoxItem item, FocusChangeOriginator originator = FocusChangeOriginator.Other)
			{
				try
				{
					if (item?.IsSelectable == false)
						return false;

					var multiSelectionMode = _Box.CurrentMultiSelectionMode;

					// Selections coming from the bound property are always single.
					if (originator == FocusChangeOriginator.Binding)
						multiSelectionMode = MultiSelectionMode.None;

					// Range and toggle modes need an anchor; without a focused item they fall back
					// to a plain selection.
					if (multiSelectionMode != MultiSelectionMode.None && !_FocusedItem.IsValid)
						multiSelectionMode = MultiSelectionMode.None;

					// A plain selection discards the multi-selection set; ReplaceRange keeps the
					// set object but empties it.
					if (multiSelectionMode == MultiSelectionMode.None || multiSelectionMode == MultiSelectionMode.ReplaceRange)
					{
						foreach (var presenter in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
							presenter.IsSelected = false;
						if (multiSelectionMode == MultiSelectionMode.None)
							DisposeHelper.Dispose(ref _AdvancedSelectionSet);
						else _AdvancedSelectionSet?.Clear();
					}
					if (multiSelectionMode != MultiSelectionMode.None)
					{
						// The set starts as a snapshot taken at the current focused item. If no
						// snapshot can be made, the call continues as a plain selection.
						_AdvancedSelectionSet = _AdvancedSelectionSet ?? _FocusedItem.Tracker?.Suspend()?.Snapshot();
						if (_AdvancedSelectionSet == null)
							multiSelectionMode = MultiSelectionMode.None;
					}
					if (multiSelectionMode == MultiSelectionMode.None)
						_FocusedItem.SetItem(null);

					if (item == null)
					{
						_Box.RaiseSelectionChangedEvent();
						return false;
					}

					// The value returned by Add becomes the row's selected flag, so toggling an
					// already selected item shows it as unselected.
					if (multiSelectionMode == MultiSelectionMode.Toggle)
					{
						var set = _AdvancedSelectionSet?.Add(item.LayoutInfo, originator == FocusChangeOriginator.Mouse) ?? false;
						item.IsSelected = set;
					}
					else if (multiSelectionMode == MultiSelectionMode.AddRange || multiSelectionMode == MultiSelectionMode.ReplaceRange)
					{
						if (_AdvancedSelectionSet != null)
						{
							// Range changes are made in the set relative to the clicked item,
							// filtered by selectability. Every visible row's flag is then
							// refreshed from the set, since a range can span many rows.
							_AdvancedSelectionSet.RemoveWhere(item.LayoutInfo, _Box.ComputeIsItemSelectable,
								originator == FocusChangeOriginator.Mouse && multiSelectionMode == MultiSelectionMode.AddRange);
							foreach (var presenter in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
								presenter.IsSelected = _AdvancedSelectionSet.Contains(presenter.LayoutInfo);
						}
					}
					else
						item.IsSelected = true;

					_FocusedItem.SetItem(item);
					// Keyboard focus moves to the row only when the box already holds it or a
					// mouse action caused the change, so bound or programmatic changes do not take
					// focus from elsewhere.
					if (_Box.IsKeyboardFocusWithin || originator == FocusChangeOriginator.Mouse)
						item.Focus();
					_Box.RaiseSelectionChangedEvent();
					return true;
				}
				finally
				{
					_Box.PropagateSelectedItem(_FocusedItem.Item);
				}
			}

			/// <summary>
			/// Mouse changes how the set records additions and allows taking keyboard focus;
			/// Binding forces a single selection.
			/// </summary>
			public enum FocusChangeOriginator
			{
				Other,
				Mouse,
				Binding
			}

			/// <summary>
			/// Home focuses the source's first item placed at the top; End focuses its last item
			/// placed at the bottom. Measure is invalidated in both cases, even when no item was
			/// found.
			/// </summary>
			bool MoveSelectionToEdge(bool begin)
			{
				bool success = false;
				if (begin)
				{
					var iterator = _Box._VirtualItemsSource?.GetItem(new NavigationTarget.EdgeTarget(Side.Left));
					success = SetViewportFromItem(iterator, ViewportAlignment.ItemOnTop, SetViewportFlags.FocusItem);
				}
				else
				{
					var iterator = _Box._VirtualItemsSource?.GetItem(new NavigationTarget.EdgeTarget(Side.Right));
					success = SetViewportFromItem(iterator, ViewportAlignment.ItemOnBottom, SetViewportFlags.FocusItem);
				}
				InvalidateMeasure();
				return success;
			}

			/// <summary>
			/// Walks the presented rows from the given index in one direction, skipping
			/// non-selectable rows. A missing entry past either end, or a cropped row, ends the
			/// walk with null.
			/// </summary>
			HyperGridBoxItem StepPresentedItems(int initialOffset, bool backward)
			{
				int increment = backward ? -1 : 1;
				int i;
				for (i = initialOffset + increment; ; i += increment)
				{
					var item = _LastLayoutPass.PresentedItems?.TryGet(i);
					if (item?.IsPrepared ?? true)
						return null;
					if (item.IsSelectable)
						return item;
				}
			}
			/// <summary>
			/// Like StepPresentedItems, but continues to the end and returns the last selectable,
			/// fully visible row in that direction, or null.
			/// </summary>
			HyperGridBoxItem StepPresentedItemsUntilEnd(int initialOffset, bool backward)
			{
				int increment = backward ? -1 : 1;
				HyperGridBoxItem last = null;
				for (int i = initialOffset + increment; ; i += increment)
				{
					var item = _LastLayoutPass.PresentedItems?.TryGet(i);
					if (item?.IsPrepared ?? true)
						return last;
					if (item.IsSelectable)
						last = item;
				}
			}

			/// <summary>
			/// Moves the selection in the specified direction
			/// </summary>
			/// <param name="direction">Direction.</param>
			public bool MoveSelection(SelectionMoveType direction)
			{
				var actualSize = ProvideLayout();
				if (direction == SelectionMoveType.Home)
					return MoveSelectionToEdge(true);
				else if (direction == SelectionMoveType.End)
					return MoveSelectionToEdge(false);

				if (!_FocusedItem.IsValid)
				{
					if (direction == SelectionMoveType.Up || direction == SelectionMoveType.PageUp)
						return UpdateFocusAndSelectionForItem(_LastLayoutPass.FirstSelectableItem);
					else
						return UpdateFocusAndSelectionForItem(_LastLayoutPass.LastSelectableItem);
				}

				if (direction == SelectionMoveType.Up || direction == SelectionMoveType.Down)
				{
					// True for Down; passed to WithState, where true steps to later items, as a
					// forward layout pass does.
					bool backward = direction == SelectionMoveType.Down;

					var item = _LastLayoutPass.TryGetPresenterForItem(_FocusedItem.Item);

					if (item != null)
					{
						// A next row that is visible and not cropped is selected without
						// scrolling.
						var newItem = StepPresentedItems(item.ItemIndex, direction == SelectionMoveType.Up);
						if (newItem != null && !newItem.IsPrepared)
							return UpdateFocusAndSelectionForItem(newItem);
						// Otherwise the next selectable item beyond the view is brought in, placed
						// at the bottom for Down and at the top for Up. When none exists, the
						// selection moves to the matching end of the source.
						var iterator = item.LayoutInfo;
						AdvanceIteratorToNextSelectableItem(ref iterator, backward);
						if (iterator == null)
							return MoveSelectionToEdge(!backward);
						return SetViewportFromItem(iterator, backward ? ViewportAlignment.ItemOnBottom : ViewportAlignment.ItemOnTop, SetViewportFlags.FocusItem);
					}
					else
					{
						// The focused item is scrolled out of view, so the search starts from its
						// tracker and the next item is centered.
						var iterator = _FocusedItem.Tracker?.Suspend();
						AdvanceIteratorToNextSelectableItem(ref iterator, backward);
						if (SetViewportFromItem(iterator, ViewportAlignment.ItemCentered, SetViewportFlags.FocusItem))
							return true;

						return MoveSelectionToEdge(direction == SelectionMoveType.Up);
					}
				}
				else if (direction == SelectionMoveType.PageUp || direction == SelectionMoveType.PageDown)
				{
					var presenter = _LastLayoutPass.TryGetPresenterForItem(_FocusedItem.Item);
					if (presenter == null)
					{
						var iterator2 = _FocusedItem.Tracker.Suspend();
						if (SetViewportFromItem(iterator2, ViewportAlignment.ItemCentered, SetViewportFlags.FocusItem))
							return true;
						return MoveSelectionToEdge(direction == SelectionMoveType.PageUp);
					}
					// Jumps to the farthest selectable visible row in that direction. Only when
					// the focus is already there does the view move a page.
					var last = StepPresentedItemsUntilEnd(presenter.ItemIndex, direction == SelectionMoveType.PageUp);
					if (last != null && last != presenter)
						return UpdateFocusAndSelectionForItem(last);
					if (direction == SelectionMoveType.PageUp)
					{
						// PageUp puts the current top row at the bottom and focuses the new first
						// selectable row; PageDown puts the bottom row at the top and focuses the
						// last selectable row.
						if (SetViewportFromItem(_LastLayoutPass.PresentedItems?.FirstOrDefault()?.LayoutInfo, ViewportAlignment.ItemOnBottom))
							return UpdateFocusAndSelectionForItem(_LastLayoutPass.FirstSelectableItem);
					}
					else
					{
						if (SetViewportFromItem(_LastLayoutPass.PresentedItems?.LastOrDefault()?.LayoutInfo, ViewportAlignment.ItemOnTop))
							return UpdateFocusAndSelectionForItem(_LastLayoutPass.LastSelectableItem);
					}
				}
				return false;
			}

			/// <summary>
			/// Steps at least once, then keeps stepping past items the selectable check rejects.
			/// The iterator ends as null when the source runs out.
			/// </summary>
			void AdvanceIteratorToNextSelectableItem(ref ILayoutElementSource iterator, bool backward)
			{
				iterator = iterator?.WithState(backward);
				while (iterator != null)
				{
					if (_Box.ComputeIsItemSelectable(iterator.Tag))
						break;
					iterator = iterator?.WithState(backward);
				}
			}

			public enum SelectionMoveType
			{
				Up, Down, PageUp, PageDown, Home, End
			}

			/// <summary>
			/// Reverse walks toward earlier items and does not report the pass; StepOnCroppedItem
			/// stops before the first row that would be cut off.
			/// </summary>
			[Flags]
			public enum LayoutPassFlags
			{
				None = 0x0,
				Reverse = 0x1,
				StepOnCroppedItem = 0x2,
			}

			/// <summary>
			/// ItemOnTop makes the target the first visible item. ItemOnBottom runs a reverse pass
			/// over the full height, and ItemCentered one over half the height; the iterator where
			/// that pass stops becomes the first visible item, so the target ends at the bottom or
			/// in the middle. A forward pass then lays out the view.
			/// </summary>
			bool SetViewportFromItem(ILayoutElementSource targetItem, ViewportAlignment alignment, SetViewportFlags flags = SetViewportFlags.None)
			{
				if (targetItem == null)
					return false;

				var target = targetItem.Tag;

				if (alignment == ViewportAlignment.ItemOnBottom)
					DoLayoutPass(Bounds.Size, ref targetItem, LayoutPassFlags.Reverse | LayoutPassFlags.StepOnCroppedItem);
				else if (alignment == ViewportAlignment.ItemCentered)
					DoLayoutPass(new Size(this.GetActualWidth(), this.GetActualHeight() / 2), ref targetItem, LayoutPassFlags.Reverse | LayoutPassFlags.StepOnCroppedItem);
				SetFirstVisibleItem(targetItem);

				DoLayoutPass(Bounds.Size);

				// When the view reaches the end but fills less than three quarters of the height,
				// the last row is realigned to the bottom once, so the list does not show mostly
				// empty space. Example: height 400 and content 250 is below 300, so it is
				// realigned. The flag stops this from repeating.
				if (_LastLayoutPass.ReachedEnd)
				{
					if (_LastLayoutPass.FinalSize.Height < this.GetActualHeight() * 3 / 4 &&
						!flags.HasFlag(SetViewportFlags.SuppressBottomCheck))
					{
						SetViewportFromItem(_LastLayoutPass.PresentedItems?.LastOrDefault()?.LayoutInfo,
							ViewportAlignment.ItemOnBottom, SetViewportFlags.SuppressBottomCheck);
					}
				}

				InvalidateMeasure();
				// When the target row is missing or not selectable, the nearest selectable row at
				// the aligned edge is used. Centered alignment has no fallback; a null then clears
				// the selection and returns false.
				if (flags.HasFlag(SetViewportFlags.FocusItem))
				{
					var found = _LastLayoutPass.TryGetPresenterForItem(target);
					if (found?.IsSelectable != true)
					{
						if (alignment == ViewportAlignment.ItemOnBottom)
							found = _LastLayoutPass.LastSelectableItem;
						else if (alignment == ViewportAlignment.ItemOnTop)
							found = _LastLayoutPass.FirstSelectableItem;
					}
					return UpdateFocusAndSelectionForItem(found);
				}
				return true;
			}
			[Flags]
			public enum SetViewportFlags
			{
				None = 0x0,
				FocusItem = 0x1,
				SuppressBottomCheck = 0x2,
			}

			public enum ViewportAlignment
			{
				ItemOnTop,
				ItemCentered,
				ItemOnBottom
			}

			/// <summary>
			/// Runs a pass at the current bounds only when the last pass was built for another
			/// source or version, or no first visible item is known. Otherwise the existing rows
			/// are reused.
			/// </summary>
			System.Windows.Size ProvideLayout()
			{
				var actualSize = this.Bounds.Size;
				if (!_LastLayoutPass.IsValid(_Box._VirtualItemsSource) || _FirstVisibleItem == null)
					DoLayoutPass(actualSize, LayoutPassFlags.None);
				return actualSize;
			}

			protected override void OnRender(DrawingContext dc)
			{
				// Filling with a transparent brush makes the gaps between rows hit-testable, for
				// example for the wheel handler.
				base.OnRender(dc);

				//For hittests.
				dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, this.GetActualWidth(), this.GetActualHeight()));
			}

			protected override void OnMouseWheel(MouseWheelEventArgs e)
			{
				// Integer division comes first: a 120 notch forward gives -4, which pans four
				// items up.
				PanViewport(-e.Delta / 30);
				e.Handled = true;
				base.OnMouseWheel(e);
			}

			/// <summary>
			/// Moves the first visible item by whole items without touching focus. A fractional
			/// amount rounds up in count, since 1.5 gives two steps. Moving forward is refused once
			/// the end is visible, and user panning disengages auto-scroll.
			/// </summary>
			public void PanViewport(double delta)
			{
				ProvideLayout();

				if (delta > 0 && _LastLayoutPass.ReachedEnd)
					return;
				var iterator = _FirstVisibleItem?.Suspend();
				if (iterator == null || delta == 0)
					return;
				for (int i = 0; i < Math.Abs(delta); i++)
				{
					var next = iterator.WithState(delta > 0);
					if (next == null)
						break;
					iterator = next;
				}
				_AutoScrollEngaged = false;
				SetFirstVisibleItem(iterator);

				this.InvalidateMeasure();
			}

			/// <summary>
			/// Applies a selection requested through the model. An item that cannot be located yet
			/// is recorded as missing, so the next measure centers it once it appears. A visible
			/// item is selected in place; any other item is centered first.
			/// </summary>
			public void SetSelectedItemFromBinding(GridEventArgs.ItemEventArgs e)
			{
				var tracker = e.CreateTracker();
				var iterator = tracker?.Suspend();
				_FocusedItem.AttachNewItemWithTracker(tracker, e.Item, iterator == null);
				if (iterator != null)
				{
					var presenter = _LastLayoutPass.TryGetPresenterForItem(e.Item);
					if (presenter != null)
					{
						UpdateFocusAndSelectionForItem(presenter, FocusChangeOriginator.Binding);
						return;
					}
				}
				if (SetViewportFromItem(iterator, ViewportAlignment.ItemCentered))
				{
					var found = _LastLayoutPass.TryGetPresenterForItem(iterator.Tag);
					if (found != null)
						UpdateFocusAndSelectionForItem(found, FocusChangeOriginator.Binding);
				}
			}

			/// <summary>
			/// A mutable struct stored in a field. Its methods change the field itself, so copying
			/// it into a local and calling them there would lose the change.
			/// </summary>
			struct FocusedItemTracker
			{
				public object Item { get; private set; }
				ISuspendScope _Tracker;
				bool _IsFocusedItemMissing;
				public bool IsValid => Item != null;
				public ISuspendScope Tracker => _Tracker;

				/// <summary>
				/// Disposes the previous scope, then resolves a focused scope from the row's
				/// iterator. A null row clears both the item and the scope.
				/// </summary>
				public void SetItem(HyperGridBoxItem item)
				{
					DisposeHelper.Dispose(ref _Tracker);
					_IsFocusedItemMissing = false;
					Item = item?.DataItem;
					_Tracker = item?.LayoutInfo?.Resolve(FocusState.Focused, "FocusedItem");
				}

				/// <summary>
				/// Takes over the given scope, to be disposed on the next replacement.
				/// </summary>
				public void AttachNewItemWithTracker(ISuspendScope tracker, object itemPosition, bool isFocusedItemMissing)
				{
					DisposeHelper.Dispose(ref _Tracker);
					_Tracker = tracker;
					_IsFocusedItemMissing = isFocusedItemMissing;
					this.Item = itemPosition;
				}

				/// <summary>
				/// Reports a missing focused item at most once: the flag is cleared even when the
				/// tracker still cannot produce an iterator.
				/// </summary>
				public bool DidFocusedItemJustAppear(out ILayoutElementSource focusedItemCopy)
				{
					if (_Tracker != null && _IsFocusedItemMissing)
					{
						focusedItemCopy = GetFocusedItemIterator();
						_IsFocusedItemMissing = false;
					}
					else
						focusedItemCopy = null;
					return focusedItemCopy != null;
				}
				public ILayoutElementSource GetFocusedItemIterator()
				{
					return _Tracker?.Suspend();
				}
			}

			FocusedItemTracker _FocusedItem;
			IObjectCollection _AdvancedSelectionSet;
			public readonly AutoPropagatedPropertiesImpl AutoPropagatedProperties;

			/// <summary>
			/// Result of one layout pass. All fields are read-only except ScrollBarModel, which
			/// TryReuseExistingPresenters refreshes without a new pass. The default value, with no
			/// rows, counts as invalid.
			/// </summary>
			public struct LayoutPassSummary
			{
				private readonly IChangeTracker _Collection;
				private readonly int _Generation;
				public readonly ViewportRange InnerSummary;
				public readonly Size FinalSize;
				public readonly HyperGridBoxItem[] PresentedItems;
				public readonly Dictionary<object, HyperGridBoxItem> PresentedItemsByData;
				public readonly bool ReachedEnd;
				public ScrollSlice ScrollBarModel;
				public readonly double ExtraRowSpacing;
				public readonly bool? WasAtStart;
				public readonly bool FoundSelectedItems;

				public LayoutPassSummary(
					ViewportRange s,
					Size finalSize,
					IChangeTracker collection,
					HyperGridBoxItem[] pi,
					bool reachedEnd,
					ScrollSlice scrollBarModel,
					double extraRowSpacing,
					bool? wasAtStart, bool foundSelectedItems)
				{
					InnerSummary = s;
					FinalSize = finalSize;
					_Collection = collection;
					// The source version at layout time, or -1 without a source; IsValid compares
					// it with the current version.
					_Generation = collection?.Version ?? -1;
					PresentedItems = pi;
					// Keyed by each row's data item; when several rows share one, this has fewer
					// entries than PresentedItems, which DoLayoutPass checks.
					PresentedItemsByData = pi.ToOverridingDictionary(e => e.DataItem);
					ReachedEnd = reachedEnd;
					ScrollBarModel = scrollBarModel;
					ExtraRowSpacing = extraRowSpacing;
					WasAtStart = wasAtStart;
					FoundSelectedItems = foundSelectedItems;
				}

				/// <summary>
				/// First row that is selectable and not cropped; the property below searches from
				/// the bottom.
				/// </summary>
				public HyperGridBoxItem FirstSelectableItem
				{
					get
					{
						foreach (var item in PresentedItems.EnsureNotNull())
						{
							if (item.IsSelectable && !item.IsPrepared)
								return item;
						}
						return null;
					}
				}
				public HyperGridBoxItem LastSelectableItem
				{
					get
					{
						if (PresentedItems == null)
							return null;
						for (int i = PresentedItems.Length - 1; i >= 0; i--)
						{
							if (PresentedItems[i].IsSelectable && !PresentedItems[i].IsPrepared)
								return PresentedItems[i];
						}
						return null;
					}
				}
				public HyperGridBoxItem TryGetPresenterForItem(object dataContext)
				{
					if (dataContext != null && PresentedItemsByData != null)
						if (PresentedItemsByData.TryGetValue(dataContext, out var found))
							return found;
					return null;
				}

				/// <summary>
				/// Valid only when the pass was built from this very source object and its version
				/// has not changed since.
				/// </summary>
				internal bool IsValid(IChangeTracker collection)
				{
					if (PresentedItems == null || PresentedItemsByData == null)
						return false;
					if (_Collection == collection)
						return _Generation == collection?.Version;
					return false;
				}
			}
			/// <summary>
			/// Remembers item padding, margin and frame-only mode, so presenters created in later
			/// passes match rows already on screen.
			/// </summary>
			public class AutoPropagatedPropertiesImpl
			{
				private readonly ItemsArea _ItemsArea;
				public bool FrameOnlySelection { get; private set; }
				Thickness _ItemPadding;
				Thickness _ItemMargin;

				public AutoPropagatedPropertiesImpl(ItemsArea itemsArea)
				{
					this._ItemsArea = itemsArea;
				}

				public void ApplyFrameOnlySelectionMode(bool active)
				{
					FrameOnlySelection = active;
					foreach (var presenter in _ItemsArea._LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
						presenter.IsFrameOnlySelection = active;
				}

				public void ApplyItemPadding(Thickness padding)
				{
					_ItemPadding = padding;
					foreach (var presenter in _ItemsArea._LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
						presenter.Padding = padding;
				}

				public void ApplyItemMargin(Thickness margin)
				{
					_ItemMargin = margin;
					foreach (var presenter in _ItemsArea._LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
						presenter.Margin = margin;
				}
				public void SetPropertiesOnNewItem(HyperGridBoxItem presenter)
				{
					presenter.IsFrameOnlySelection = FrameOnlySelection;
					presenter.Padding = _ItemPadding;
					presenter.Margin = _ItemMargin;
				}
			}

			/// <summary>
			/// Resolving with Unfocused keeps this scope apart from the focused item's scope, which
			/// uses Focused.
			/// </summary>
			void SetFirstVisibleItem(ILayoutElementSource iterator)
			{
				DisposeHelper.Dispose(ref _FirstVisibleItem);
				_FirstVisibleItem = iterator?.Resolve(FocusState.Unfocused, "FirstVisibleItem");
			}
			/// <summary>
			/// The bar value is an item index, matching the Index the slice gave the bar; the view
			/// jumps there and user scrolling disengages auto-scroll.
			/// </summary>
			public void NavigateBasedOnScrollBarEvent(ScrollValueEventArgs e)
			{
				_AutoScrollEngaged = false;
				SetFirstVisibleItem(_Box._VirtualItemsSource?.GetItem(new NavigationTarget.IndexTarget(e.NewValue)));
				this.InvalidateMeasure();
			}

			/// <summary>
			/// A line step pans one item, a page pans by the number of rows now presented, and
			/// wheel deltas are divided by 40, so a 120 delta pans three items. Any other action is
			/// left unhandled for the scroll bar itself.
			/// </summary>
			internal void FilterSpecialScrollBarEvent(ScrollBarActionEventArgs e)
			{
				if (e.ActionType == ScrollBarAction.DecrementScrollBarValue)
					PanViewport(-1);
				else if (e.ActionType == ScrollBarAction.IncrementScrollBarValue)
					PanViewport(1);
				else if (e.ActionType == ScrollBarAction.PageBack)
					PanViewport(-(_LastLayoutPass.PresentedItems?.Length ?? 0));
				else if (e.ActionType == ScrollBarAction.PageForward)
					PanViewport(_LastLayoutPass.PresentedItems?.Length ?? 0);
				else if (e.ActionType == ScrollBarAction.MouseWheelForward)
					PanViewport(-e.MouseWheelDelta / 40.0);
				else if (e.ActionType == ScrollBarAction.MouseWheelBack)
					PanViewport(e.MouseWheelDelta / 40.0);
				else
					return;
				e.IsHandled = true;
			}

			/// <summary>
			/// Walks the old rows against items read from the first visible item. Every row must
			/// still show the same data object, in order, for the presenters to be rebound in
			/// place. Reuse is refused when rows are missing, when a view at the end now has more
			/// items, or when auto-scroll must follow new items. On success only the scroll slice
			/// is refreshed and reported.
			/// </summary>
			public bool TryReuseExistingPresenters()
			{
				if (_LastLayoutPass.PresentedItems == null)
					return false;
				var iterator = _FirstVisibleItem?.Suspend();
				if (iterator == null || iterator.Element != _Box._VirtualItemsSource)
					return false;

				var selectedItem = _Box.SelectedItem;

				foreach (var item in _LastLayoutPass.PresentedItems)
				{
					if (item?.DataItem != iterator?.Tag || item == null || iterator == null)
						return false;
					item.LayoutInfo = iterator;
					item.InvalidateItemContent();
					iterator = iterator.WithState(true);
				}
				if (_LastLayoutPass.ReachedEnd && iterator != null)
					return false;

				if (_AutoScrollEngaged && iterator != null)
				{
					return false;
				}

				var summary = _Box._VirtualItemsSource?.CreateSnapshot(false, _LastLayoutPass.InnerSummary) ?? default(ScrollSlice);

				_LastLayoutPass.ScrollBarModel = summary;
				_Box.OnLayoutPassCompleted(_LastLayoutPass, true);
				return true;
			}

			/// <summary>
			/// Lets the next measure scroll for new items and starts a new user-action generation,
			/// so forced scroll bars are reconsidered.
			/// </summary>
			internal void OnCollectionChanged()
			{
				_CollectionChangedRecently = true;
				_Box._UserActionGeneration++;
				this.InvalidateMeasure();
				this.InvalidateArrange();
			}

			bool _CollectionChangedRecently;
			bool _AutoScrollEngaged;

			/// <summary>
			/// Returns false when nothing is focused or its row is not realized; the caller then
			/// focuses the box.
			/// </summary>
			internal bool ForwardFocusToItem()
			{
				if (_FocusedItem.Item != null)
				{
					var child = _LastLayoutPass.PresentedItems?.FirstOrDefault(presenter => presenter.DataItem == _FocusedItem.Item);
					if (child != null)
					{
						child.Focus();
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Uses the rectangles stored by the last arrange, so the horizontal offset is already
			/// applied.
			/// </summary>
			public HyperGridBoxItem LocateItemFromPosition(Point position)
			{
				foreach (var item in _LastLayoutPass.PresentedItems ?? new HyperGridBoxItem[0])
					if (item.ItemBounds.Contains(position))
						return item;
				return null;
			}
		}

		public class LayoutPassCompletedEventArgs : EventArgs
		{
			public readonly object[] PresentedItems;

			public LayoutPassCompletedEventArgs(object[] presentedItems)
			{
				PresentedItems = presentedItems;
			}
		}

		/// <summary>
		/// IsSelectable starts true, so handlers only need to clear it.
		/// </summary>
		public class IsItemSelectableEventArgs : EventArgs
		{
			public IsItemSelectableEventArgs(object item)
			{
				Item = item;
			}

			public bool IsSelectable { get; set; } = true;
			public readonly object Item;
		}


		/// <summary>
		/// Setting IsHandled marks the original key event handled.
		/// </summary>
		public class PreviewItemKeyDownArgs : EventArgs
		{
			public readonly HyperGridBoxItem Item;
			public readonly KeyPress Shortcut;
			public bool IsHandled { get; set; }

			public PreviewItemKeyDownArgs(HyperGridBoxItem item, KeyPress shortcut)
			{
				Item = item;
				Shortcut = shortcut;
			}
		}

		public class ItemTextInputArgs : EventArgs
		{
			public readonly HyperGridBoxItem Item;
			public readonly string Text;

			public ItemTextInputArgs(HyperGridBoxItem item, string text)
			{
				Item = item;
				Text = text;
			}
		}

		public interface IItemContentPresenter
		{
			void PrepareForMeasure();
			void InvalidateIfNeeded();
		}

		public enum MultiSelectionMode
		{
			None,
			AddRange,
			ReplaceRange,
			Toggle
		}

		/// <summary>
		/// In one pass DoLayoutPass reads InterRowSpacing first, calls AddRow once per realized row
		/// in layout order, then ComputeFinalRowWidthFromAllRows, and Complete last.
		/// </summary>
		protected interface ISharedLayoutContext
		{
			double InterRowSpacing { get; }
			double ComputeFinalRowWidthFromAllRows();
			void AddRow(object content);
			void Complete();
		}
		/// <summary>
		/// Once a bar was demanded in a generation, it stays shown for that generation. Example: in
		/// generation 5 a pass needs the bar, and the bar's own width makes the next pass not need
		/// it; it stays anyway. Only after the generation moves to 6 can a pass that does not need
		/// it hide it.
		/// </summary>
		struct ScrollBarDeadlockBreaker
		{
			int _LastGenerationWhenBarWasShown;

			public bool ShouldShowBar(bool demandedBar, int currentGeneration)
			{
				if (demandedBar)
				{
					_LastGenerationWhenBarWasShown = currentGeneration;
					return true;
				}
				if (_LastGenerationWhenBarWasShown == currentGeneration)
					return true;
				return false;
			}
		}
	}
}
