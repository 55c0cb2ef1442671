/*
 * Maps an enum value to a theme brush in a multi-binding. values[0] is the enum, values[1] an
 * ILayerOwner whose Layer is an AppHost, and values[2] the fallback, returned when there is no
 * host, the lookup throws or it yields null.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Converters
{
	public class EnumToBrushConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Fewer than three inputs give null, not the fallback.
			if (values.Count() < 3)
				return null;

			if (values[0] != null)
			{
				if (values[1] is ILayerOwner layerOwner && layerOwner?.Layer is AppHost host)
					try { return host.ThemeStyler.GetBrush3((Enum)values[0]) ?? values[2]; }
					catch { }
			}

			return values[2];
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
