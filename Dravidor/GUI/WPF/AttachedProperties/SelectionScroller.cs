/*
 * Attached properties that keep a ListBox's selected item scrolled into view. Setting
 * SelectionScrollMode disposes the ListBox's previous hidden ScrollerImpl and, unless the mode is
 * None, stores a new one that listens for selection, visibility, load and item changes.
 * AutoScrolledItem hands an item to that stored instance. ScrollerImpl remembers the last
 * requested item, so a scroll skipped while the box was hidden can be replayed once it is visible
 * and loaded. In CenterView mode it first tries to centre the item through the template's
 * PART_ScrollViewer, then falls back to ListBox.ScrollIntoView.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public class SelectionScroller
	{
		public static readonly DependencyProperty SelectionScrollModeProperty = DependencyProperty.RegisterAttached("SelectionScrollMode", typeof(SelectionScrollingMode), typeof(SelectionScroller), new PropertyMetadata(SelectionScrollingMode.None, OnScrollSelectionIntoViewChanged));

		public static SelectionScrollingMode GetSelectionScrollMode(DependencyObject d)
		{
			return (SelectionScrollingMode)d.GetValue(SelectionScrollModeProperty);
		}

		public static void SetSelectionScrollMode(DependencyObject d, SelectionScrollingMode value)
		{
			d.SetValue(SelectionScrollModeProperty, value);
		}

		public static readonly DependencyProperty AutoScrolledItemProperty = DependencyProperty.RegisterAttached("AutoScrolledItem", typeof(object), typeof(SelectionScroller), new PropertyMetadata(null, OnAutoScrolledItemChanged));

		public static object GetAutoScrolledItem(DependencyObject d)
		{
			return d.GetValue(AutoScrolledItemProperty);
		}

		public static void SetAutoScrolledItem(DependencyObject d, object value)
		{
			d.SetValue(AutoScrolledItemProperty, value);
		}

		/// <summary>
		/// Private slot for the current ScrollerImpl, so a mode change can find and dispose it and
		/// AutoScrolledItem can reach the live instance.
		/// </summary>
		private static readonly DependencyProperty AutoScrollerInstanceProperty = DependencyProperty.RegisterAttached("AutoScrollerInstance", typeof(ScrollerImpl), typeof(SelectionScroller), new PropertyMetadata(null));

		private static void OnScrollSelectionIntoViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			if (args.NewValue is SelectionScrollingMode)
			{
				var newMode = (SelectionScrollingMode)args.NewValue;
				var isb = d as ListBox;
				if (isb != null)
				{
					var oldScrollerImpl = d.GetValue(AutoScrollerInstanceProperty) as IDisposable;
					// Disposing first detaches the old handlers; otherwise two instances would
					// react to the same box.
					oldScrollerImpl?.Dispose();
					d.SetValue(AutoScrollerInstanceProperty, newMode != SelectionScrollingMode.None ? new ScrollerImpl(isb, newMode) : null);
				}
			}
		}
		private static void OnAutoScrolledItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			// A null item is ignored, and with no stored ScrollerImpl (mode None or not a ListBox)
			// the item is dropped. Setting the same item again raises no change, so it does not
			// re-scroll.
			if (args.NewValue != null)
			{
				var scrollerImpl = d.GetValue(AutoScrollerInstanceProperty) as ScrollerImpl;
				scrollerImpl?.ScrollItemIntoView(args.NewValue);
			}
		}

		class ScrollerImpl : IDisposable
		{
			ListBox _Box;
			private readonly SelectionScrollingMode _Mode;
			object _PendingSelection;
			public ScrollerImpl(ListBox lb, SelectionScrollingMode mode)
			{
				_Box = lb;
				_Mode = mode;
				_Box.SelectionChanged += _Box_SelectionChanged;
				_Box.IsVisibleChanged += _Box_IsVisibleChanged;
				_Box.ItemContainerGenerator.ItemsChanged += ItemContainerGenerator_ItemsChanged;
				_Box.Loaded += _Box_Loaded;
			}

			private void ItemContainerGenerator_ItemsChanged(object sender, System.Windows.Controls.Primitives.ItemsChangedEventArgs e)
			{
				// Adding or removing items can move the selected item's container, so the current
				// selection is scrolled again.
				if(_Box.SelectedItem!=null)
					ScrollItemIntoView(_Box.SelectedItem);
			}

			private void _Box_Loaded(object sender, RoutedEventArgs e)
			{
				// Loaded and IsVisibleChanged both replay the remembered item, but only once the
				// box is both visible and loaded.
				if (_Box.IsVisible && _Box.IsLoaded && _PendingSelection != null)
					DoScrollIntoView(_PendingSelection);
			}

			private void _Box_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				if (_Box.IsVisible && _Box.IsLoaded && _PendingSelection != null)
					DoScrollIntoView(_PendingSelection);
			}

			public void ScrollItemIntoView(object item)
			{
				// The item is stored before the checks, so a request skipped while the pointer is
				// over the box or the box is hidden can be replayed later; null clears it.
				_PendingSelection = item;
				if (!_Box.IsMouseOver && _Box.IsVisible && item != null)
					DoScrollIntoView(item);
			}

			private void _Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
			{
				// Only a single newly added item is followed; multi-item additions or pure
				// deselection clear the pending item.
				if (e.AddedItems?.Count == 1)
					ScrollItemIntoView(e.AddedItems[0]);
				else
					ScrollItemIntoView(null);
			}

			private void DoScrollIntoView(object item)
			{
				var container = _Box.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;

				if (_Mode == SelectionScrollingMode.CenterView)
				{
					try
					{
						var scroller = _Box.Template.FindName("PART_ScrollViewer", _Box) as ScrollViewer;
						if (scroller != null)
						{
							// The arithmetic treats ViewportHeight and VerticalOffset as item
							// counts, as in item-based scrolling.
							var viewportItemCount = (int)scroller.ViewportHeight;
							var selectionIndex = _Box.Items.IndexOf(item);

							if (selectionIndex >= 0)
							{
								// Example: viewport 10, index 23 gives offset 23 - 5 = 18, applied
								// only if the current offset differs by more than 10 / 4 = 2.
								// Index 3 gives -2, which is clamped to 0.
								var newOffset = selectionIndex - viewportItemCount / 2;
								if (newOffset < 0)
									newOffset = 0;

								if (Math.Abs((int)scroller.VerticalOffset - newOffset) > viewportItemCount / 4)
									scroller.ScrollToVerticalOffset(newOffset);
							}
						}
						// The centering scroll may have generated the container, so it is looked
						// up again.
						if (container == null)
							container = _Box.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
					}
					catch (Exception ex)
					{
						// The exception is reported and execution falls through to the
						// ScrollIntoView fallback.
						StickyWindowHelper.ReportToCurrent(ex, "failed to scroll item into view");
					}
				}

				// With no container, or one not visible, ListBox.ScrollIntoView brings the item
				// in; a visible container is left alone.
				if (container?.IsVisible != true)
					_Box?.ScrollIntoView(item);
			}

			public void Dispose()
			{
				// Detaches all four handlers; the box reference and the pending item are kept.
				_Box.SelectionChanged -= _Box_SelectionChanged;
				_Box.IsVisibleChanged -= _Box_IsVisibleChanged;
				_Box.Loaded -= _Box_Loaded;
				_Box.ItemContainerGenerator.ItemsChanged -= ItemContainerGenerator_ItemsChanged;
			}
		}
	}
}
