/*
 * Applies arithmetic from the converter parameter to a numeric value. The parameter is a
 * ';'-separated list of steps applied left to right, so "-10;/2" turns 50 into (50-10)/2 = 20.
 */
using System;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Converters
{
	public class LengthTransformer : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var expr = parameter as string;
			if (expr != null)
			{
				try
				{
					var res = System.Convert.ToDouble(value);
					foreach (var op in expr.Split(';'))
					{
						// A step with any other first character is ignored, and a parse failure in
						// any step makes the whole conversion return the original value.
						if (op.StartsWith("-"))
							res -= double.Parse(op.Substring(1));
						else if (op.StartsWith("+"))
							res += double.Parse(op.Substring(1));
						else if (op.StartsWith("*"))
							res *= double.Parse(op.Substring(1));
						else if (op.StartsWith("/"))
							res /= double.Parse(op.Substring(1));
					}
					return res;
				}
				catch
				{
				}
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
