/*
 * Lays its children out left to right in a single row, and hands any leftover width to children
 * with a positive AutoStretchWeight attached value. MeasureOverride records the total weight and
 * the spare width that remains after padding and each child's desired width, item padding and item
 * margin. ArrangeOverride then reads those two fields, so it depends on a measure pass having run
 * first. Each child gets the full row height minus padding and item margins, whatever its own
 * desired height.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// Arranges items horizontally and supports the AutoStretchWeight property for stretching selected items
	/// </summary>
	public class ToolBar : Panel
	{
		/// <summary>
		/// Registered without metadata, so a child that never sets it reads 0 and does not stretch.
		/// </summary>
		public static readonly DependencyProperty AutoStretchWeightProperty = DependencyProperty.RegisterAttached("AutoStretchWeight", typeof(double), typeof(ToolBar));

		public static readonly TypedProperty<Thickness> PaddingProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<ToolBar>("Padding", new Thickness(), PropertyOptions.Persistent | PropertyOptions.Cached);
		public static readonly TypedProperty<Thickness> ItemPaddingProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<ToolBar>("ItemPadding", new Thickness(), PropertyOptions.Persistent | PropertyOptions.Cached);
		public static readonly TypedProperty<Thickness> ItemMarginProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<ToolBar>("ItemMargin", new Thickness(), PropertyOptions.Persistent | PropertyOptions.Cached);

		public Thickness Padding
		{
			get { return PaddingProperty.GetValue(this); }
			set { PaddingProperty.SetValue(this, value); }
		}

		public Thickness ItemPadding
		{
			get { return ItemPaddingProperty.GetValue(this); }
			set { ItemPaddingProperty.SetValue(this, value); }
		}

		public Thickness ItemMargin
		{
			get { return ItemMarginProperty.GetValue(this); }
			set { ItemMarginProperty.SetValue(this, value); }
		}

		public static double GetAutoStretchWeight(DependencyObject d)
		{
			return (double)d.GetValue(AutoStretchWeightProperty);
		}

		public static void SetAutoStretchWeight(DependencyObject d, double value)
		{
			d.SetValue(AutoStretchWeightProperty, value);
		}

		/// <summary>
		/// MeasureOverride writes these and the next ArrangeOverride reads them. A negative budget
		/// means the children already overflow, so none is stretched.
		/// </summary>
		double _TotalAutoStretchWeight, _RemainingAutoStretchBudget;
		protected override Size MeasureOverride(Size availableSize)
		{
			double maxHeight = 0;
			var padding = Padding;
			var itemPadding = ItemPadding;
			var itemMargin = ItemMargin;
			double totalMinimumSize = padding.HorizontalSum();

			double autoStretchWeightSum = 0;

			// The foreach casts each child, so a child that is not a FrameworkElement throws
			// InvalidCastException.
			foreach (FrameworkElement child in Children)
			{
				// Each child is offered the whole available size, not just the width earlier
				// children left over.
				child.Measure(availableSize);
				maxHeight = Math.Max(child.DesiredSize.Height, maxHeight);
				totalMinimumSize += child.DesiredSize.Width + itemPadding.HorizontalSum() + itemMargin.HorizontalSum();

				var stretchWeight = GetAutoStretchWeight(child);
				if (stretchWeight > 0)
					autoStretchWeightSum += stretchWeight;
			}

			_TotalAutoStretchWeight = autoStretchWeightSum;
			_RemainingAutoStretchBudget = availableSize.Width - totalMinimumSize;
			// The panel reports the full available width regardless of what its children need. Its
			// height is the tallest child's height, rounded, plus padding, item padding and item
			// margin.
			return new Size(availableSize.Width, Math.Round(maxHeight) + padding.VerticalSum() + itemPadding.VerticalSum() + itemMargin.VerticalSum());
		}

		protected override Size ArrangeOverride(Size arrangeSize)
		{
			var padding = Padding;
			var itemPadding = ItemPadding;
			var itemMargin = ItemMargin;

			double prevRight = padding.Left;

			foreach (FrameworkElement child in Children)
			{
				var size = child.DesiredSize;

				var stretchWeight = GetAutoStretchWeight(child);
				if (stretchWeight > 0 && _TotalAutoStretchWeight > 0 && _RemainingAutoStretchBudget > 0)
				{
					// Example with no padding or margins: an available width of 300 and children
					// 50 and 70 wide leave a budget of 180. Weights 1 and 2 then add 60 and 120,
					// giving widths of 110 and 190.
					var additionalSpace = _RemainingAutoStretchBudget * (stretchWeight / _TotalAutoStretchWeight);
					size = new Size(size.Width + additionalSpace, size.Height);
				}

				// Item padding widens the child's slot rather than offsetting the child within it,
				// and the slot height ignores the child's desired height.
				Rect rc = new Rect(prevRight + itemMargin.Left, padding.Top + itemMargin.Top, Math.Round(size.Width) + itemPadding.HorizontalSum(), arrangeSize.Height - padding.VerticalSum() - itemMargin.VerticalSum());
				child.Arrange(rc);

				// The advance is cast to int, which drops any fractional part of the rounded width
				// plus the padding and margin sums.
				prevRight += (int)(Math.Round(size.Width) + itemPadding.HorizontalSum() + itemMargin.HorizontalSum());
			}
			return arrangeSize;
		}
	}

	/// <summary>
	/// An empty Border subclass, a separate type for styles to target.
	/// </summary>
	public class ToolWindowContentBorder : Border
	{
	}
}
