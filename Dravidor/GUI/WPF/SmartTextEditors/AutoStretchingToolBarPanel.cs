/*
 * Toolbar panel that stretches one chosen child to take whatever width the other children leave
 * free.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;
using Dravidor.GUI.Portable.AttachedProperties;
using System.Reflection;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public class AutoStretchingToolBarPanel : ToolBarPanel
    {
        FrameworkElement _AutoStretchedElement;
        int _LastCheckedChildCount = -1;

		protected override Size MeasureOverride(Size constraint)
		{
			UIElementCollection children;
			
			if (Environment.Version.Major >= 4)
				children = InternalChildren;
			else
				children = (UIElementCollection)typeof(ToolBarPanel).GetProperty("UIElementCollection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this, new object[0]);

			// The stretched child is looked up again only when the child count changes or the
			// cached child has been removed: the first IResizable child if it is a
			// FrameworkElement, otherwise the first child whose
			// ToolBarProperties.GetFillRemainingWidth is true.
			if(_LastCheckedChildCount != children.Count || (_AutoStretchedElement != null && !children.Contains(_AutoStretchedElement)))
			{
				_AutoStretchedElement = children.OfType<IResizable>().FirstOrDefault() as FrameworkElement ?? children.OfType<FrameworkElement>().FirstOrDefault(ToolBarProperties.GetFillRemainingWidth);
				_LastCheckedChildCount = children.Count;
			}

			var element = _AutoStretchedElement;

			if (element == null)
				return base.MeasureOverride(constraint);

			// Measuring with the child at its minimum exposes the slack: for constraint 500,
			// MinWidth 50 and a first measure of 300, the width becomes 50+200-2=248 before the
			// final measure; slack of 2 or less keeps the minimum.
			element.Width = Math.Max(element.MinWidth, 0);

			Size initialSize = base.MeasureOverride(constraint);
			double remainingWidth = constraint.Width - initialSize.Width;
			if (remainingWidth > 2)
				element.Width = Math.Max((int)(element.MinWidth + remainingWidth - 2), 0);
			return base.MeasureOverride(constraint);
		}

    }
}
