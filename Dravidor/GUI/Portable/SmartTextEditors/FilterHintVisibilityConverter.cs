/*
 * Decides whether the filter hint is visible from four bound values: the text, a show-when-focused
 * flag, a contains flag and the focus state.
 */
using System;
using System.Linq;
using System.Windows;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class FilterHintVisibilityConverter : System.Windows.Data.IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (values.Count() != 4)
				return Visibility.Collapsed;

			string text = values[0] as string;
			bool showWhenFocused = (values[1] is bool) && (bool)values[1];
			bool contains = (values[2] is bool) && (bool)values[2];
			bool focused = (values[3] is bool) && (bool)values[3];

			// Entries that are not bool count as false. The hint needs empty text and, when either
			// flag is set, focus. For example, empty text with contains true while unfocused gives
			// Collapsed.
			bool shouldShow = true;
			if (!string.IsNullOrEmpty(text))
				shouldShow = false;
			if (showWhenFocused && !focused)
				shouldShow = false;
			if (contains && !focused)
				shouldShow = false;

			return shouldShow ? Visibility.Visible : Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
