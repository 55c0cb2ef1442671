/*
 * WPF value converters that turn bound values into Visibility, opacity, bool or FontWeight for
 * one-way bindings in XAML. Each class stands alone: Convert maps the value, and sometimes the
 * binding's ConverterParameter, to a result, steered by public flags set in markup. ConvertBack
 * always throws NotImplementedException, so none of them works with a two-way binding. Values of
 * an unexpected type are not rejected; they fall into the non-matching branch.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// The element is Visible when the value is a bool equal to VisibleWhenTrue. That flag defaults
	/// to false, so unless it is set, a false value shows the element. Anything that is not a bool,
	/// null included, takes the other branch: Collapsed, or Hidden when CollapsedOtherwise is
	/// false.
	/// </summary>
	public class BoolToVisibilityConverter : IValueConverter
	{
		public bool VisibleWhenTrue { get; set; }
		public bool CollapsedOtherwise { get; set; } = true;

		public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		{
			var visible = value is bool && (bool) value == VisibleWhenTrue;
			if (visible)
				return Visibility.Visible;
			else
				return CollapsedOtherwise ? Visibility.Collapsed : Visibility.Hidden;
		}

		public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class BoolToOpacityConverter : IValueConverter
	{
		public bool Invert { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The result is dimmed only when the value is a bool equal to Invert, so with the
			// default false, a false value dims. The ConverterParameter is parsed as a double for
			// the opacity, with 0.75 when it is missing or unparsable. Every other value,
			// non-bools included, gives full opacity 1.
			if(value is bool && (bool)value == Invert)
			{
				double d;
				if (!double.TryParse(parameter?.ToString(), out d))
					d = 0.75;
				return d;
			}
			return 1d;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class ObjectToOpacityConverter : IValueConverter
	{
		public bool Invert { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// With Invert false a null value is dimmed; with Invert true any non-null value is.
			// The dim level comes from the parameter, as in BoolToOpacityConverter.
			if (Invert ? (value != null) : (value == null))
			{
				double d;
				if (!double.TryParse(parameter?.ToString(), out d))
					d = 0.75;
				return d;
			}
			return 1d;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class ObjectToVisibilityConverter : IValueConverter
	{
		public bool VisibleWhenNull { get; set; }
		public bool CollapsedOtherwise{ get; set; } = true;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// This parses as (value == null) == VisibleWhenNull, so by default any non-null value
			// is shown.
			if (value == null == VisibleWhenNull)
				return Visibility.Visible;
			else
				return CollapsedOtherwise ? Visibility.Collapsed : Visibility.Hidden;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class CollectionToVisibilityConverter : IValueConverter
	{
		public bool VisibleWhenEmpty { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only IList values are counted; null or a non-list enumerable counts as empty.
			// Example: a list of 3 with VisibleWhenEmpty false gives Visible. The fallback is
			// always Collapsed, never Hidden.
			if ((((value as System.Collections.IList)?.Count ?? 0) > 0) != VisibleWhenEmpty)
				return Visibility.Visible;
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class ObjectToBoolConverter : IValueConverter
	{
		public bool TrueWhenNull { get; set; }
		public bool TreatEmptyStringAsNull { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Any value whose ToString() returns an empty string is treated as null here, not only
			// strings.
			if (TreatEmptyStringAsNull && value?.ToString() == "")
				value = null;
			return value == null == TrueWhenNull;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class StringToVisibilityConverter : IValueConverter
	{
		public StringToVisibilityConverterMode MatchMode { get; set; }
		public bool OtherwiseHidden { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool equals;
			// In List mode the parameter is a pipe-separated list, and wrapping both sides in
			// pipes lets only whole entries match, so "a|b" matches "b" but not "ab". A non-string
			// parameter falls back to plain text equality, where null and the empty string compare
			// equal.
			if (MatchMode == StringToVisibilityConverterMode.List && parameter is string)
				equals = ("|" + (string)parameter + "|").Contains("|" + value + "|");
			else 
				equals = (value?.ToString() ?? "") == (parameter?.ToString() ?? "");
			if(MatchMode == StringToVisibilityConverterMode.Inverted)
				equals = !equals;
			if(equals)
				return Visibility.Visible;
			else
				return OtherwiseHidden ? Visibility.Hidden : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class StringToBoolConverter : IValueConverter
	{
		public StringToVisibilityConverterMode MatchMode { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool equals;
			if (MatchMode == StringToVisibilityConverterMode.List && parameter is string)
				equals = ("|" + (string)parameter + "|").Contains("|" + value + "|");
			else
				equals = (value?.ToString() ?? "") == (parameter?.ToString() ?? "");
			if (MatchMode == StringToVisibilityConverterMode.Inverted)
				equals = !equals;
			return equals;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class StringToFontWeightConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Null is not mapped to an empty string here, so a null value matches only a null
			// parameter, which yields Bold, and not an empty one.
			return (value?.ToString() == parameter?.ToString()) ? FontWeights.Bold : FontWeights.Normal;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
	public class BoolToFontWeightConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool v = (value is bool) && (bool)value;
			return v ? FontWeights.Bold : FontWeights.Normal;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

}
