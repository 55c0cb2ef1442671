/*
 * Turns an enum value into display text, using the Name of a DisplayInfoAttribute on the enum
 * member when it has one and ToString otherwise; non-enum values also go through ToString, and
 * null stays null.
 */
using MeldeTia.Tools;
using System;
using System.Linq;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class EnumValueConverter : IValueConverter
	{
		public static string TryFetchAnnotation(object value)
		{
			if (value != null && value.GetType().IsEnum)
			{
				try
				{
					// The field is looked up by the name ToString returns, so a combined flags
					// value ("A, B") or an undefined number finds no field and yields no
					// annotation.
					var fi = value.GetType().GetField(value.ToString());
					if (fi != null)
					{
						if ((fi.GetCustomAttributes(typeof(DisplayInfoAttribute), false)?.FirstOrDefault()) is DisplayInfoAttribute attr)
							return attr.Name;
					}
				}
				catch
				{
				}
			}

			return null;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var annotation = TryFetchAnnotation(value);
			if (annotation != null)
				return annotation;
			if (value == null)
				return null;
			return value.ToString();

		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
