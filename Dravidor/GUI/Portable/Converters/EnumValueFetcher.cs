/*
 * Supplies the array of values for an enum-typed binding source, leaving out members marked with
 * HideFromListAttribute. Each enum type's array is built once and then cached in this converter
 * instance.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class EnumValueFetcher : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null or non-enum input gives an empty array, not null.
			if (value == null)
				return new string[0];
			var type = value.GetType();
			if (!type.IsEnum)
				return new string[0];

			Array result;
			if (_ValueDict.TryGetValue(type, out result))
				return result;
			// The assignment stores the newly built array in the cache and returns it in one step.
			return (_ValueDict[type] = GetEnumValues(type));
		}

		private Array GetEnumValues(Type enumType)
		{
			var values = new List<object>();
			foreach (var val in Enum.GetValues(enumType))
			{
				try
				{
					// The member is found by its ToString name; if the lookup throws, the catch
					// skips the Add and the value is left out.
					var fi = enumType.GetField(val.ToString());
					if (fi != null)
					{
						if ((fi.GetCustomAttributes(typeof(HideFromListAttribute), false)?.FirstOrDefault()) is HideFromListAttribute)
							continue;
					}
					values.Add(val);
				}
				catch
				{
				}
			}
			return values.ToArray();
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		Dictionary<Type, Array> _ValueDict = new Dictionary<Type, Array>();
	}
}
