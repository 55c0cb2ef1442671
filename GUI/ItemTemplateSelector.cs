/*
 * Picks an item template by where the item appears. It walks the visual tree upward from the
 * container, the container included, and uses ComboBoxItemTemplate if any ancestor is a
 * ComboBoxItem and DefaultTemplate otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public class ItemTemplateSelector : DataTemplateSelector
{
	private DataTemplate _DefaultTemplate;
	private DataTemplate _ComboBoxItemTemplate;

	public DataTemplate DefaultTemplate
	{
		get
		{
			return _DefaultTemplate;
		}
		set
		{
			_DefaultTemplate = value;
		}
	}

	public DataTemplate ComboBoxItemTemplate
	{
		get
		{
			return _ComboBoxItemTemplate;
		}
		set
		{
			_ComboBoxItemTemplate = value;
		}
	}

	public override DataTemplate SelectTemplate(object item, DependencyObject container)
	{
		bool isInDropDown = false;
		for (DependencyObject obj = container; obj != null; obj = VisualTreeHelper.GetParent(obj))
		{
			if (obj is ComboBoxItem)
			{
				isInDropDown = true;
				break;
			}
		}

		// An unset template property is null, and null is then returned as it is.
		if (!isInDropDown)
			return DefaultTemplate;
		return ComboBoxItemTemplate;
	}
}
