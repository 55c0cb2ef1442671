/*
 * Small WPF converters for XAML bindings: bool-driven text decorations, texts and objects, bool
 * inversion, hex and size formatting of integers, and brush or visibility choices driven by one or
 * more bools. Each is configured through its public properties and the binding's converter
 * parameter, and many return null or pass the input through when the inputs don't fit. Only
 * HexNumberConverter and BoolInverter convert back; the others throw NotImplementedException.
 */
using MeldeTia.Tools;
using System;
using System.Windows;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Converters
{
	/// <summary>
	/// Returns Decoration when the bound bool equals TrueValue, so setting TrueValue to false
	/// decorates the false state; every other input, including non-bool values, gives null.
	/// </summary>
	public class BoolToTextDecorationsConverter : IValueConverter
	{
		public TextDecorationCollection Decoration { get; set; }

		public bool TrueValue { get; set; } = true;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is bool)
			{
				bool bval = (bool)value;
				if (bval == TrueValue)
					return Decoration;
			}
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Formats an integer as text: zero as "0", multiples of 1024 as a K count when
	/// UseDecimalForRoundValues is set (4096 becomes "4K"), and anything else as lowercase hex
	/// padded to at least eight digits (255 becomes "0x000000ff").
	/// </summary>
	public class HexNumberConverter : IValueConverter
	{
		public bool UseDecimalForRoundValues { get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Input must be convertible to ulong; ChangeType throws for negative or non-numeric
			// values, and nothing here catches that.
			var u64 = (ulong)System.Convert.ChangeType(value, typeof(ulong));
			if (u64 == 0)
				return "0";
			if (UseDecimalForRoundValues && (u64 & 1023) == 0)
				return string.Format("{0}K", u64 / 1024);
			return string.Format("0x{0:x8}", u64);
		}

		/// <summary>
		/// Parses text back into targetType. A K or M suffix multiplies by 1024 or 1048576 and a 0x
		/// prefix selects hex, so "0x10M" gives 16 × 1048576 = 16777216 and "4k" gives 4096; empty
		/// text or a bare "0x" gives 0.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var s = (value?.ToString() ?? "");
			ulong u64 = 0;
			ulong mul = 1;
			if (s.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
				mul = 1 << 10;
			else if (s.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
				mul = 1 << 20;
			// TrimEnd strips every trailing K or M letter in either case, but the multiplier was
			// chosen from the last letter alone.
			s = s.TrimEnd('K', 'M', 'k', 'm');
			if (s.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
			{
				if (s.Length > 2)
					u64 = ulong.Parse(s.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			else if (s.Length > 0)
				u64 = ulong.Parse(s);
			return System.Convert.ChangeType(u64 * mul, targetType);
		}
	}

	/// <summary>
	/// Negates bools in both directions; values that are not bools pass through unchanged.
	/// </summary>
	public class BoolInverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is bool)
			{
				bool bval = (bool)value;
				return !bval;
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return Convert(value, targetType, parameter, culture);
		}
	}

	/// <summary>
	/// Chooses between two texts from a parameter of the form "false-text|true-text". Input that is
	/// not a bool, or a parameter with fewer than two parts, is returned unchanged.
	/// </summary>
	public class BoolToTextConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is bool)
			{
				bool bval = (bool)value;
				var text = parameter as string;
				if (text != null)
				{
					var tokens = text.Split('|');
					if (tokens.Length >= 2)
					{
						if (!bval)
							return tokens[0];
						return tokens[1];
					}
				}
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Selects a brush from bool inputs. In the general case values[0] picks values[1] when true
	/// and values[2] when false. With five values, a true values[1] picks values[4], else a true
	/// values[0] picks values[3], else values[2] is used.
	/// </summary>
	public class ConditionalBrushSelector : IMultiValueConverter
	{
		/// <summary>
		/// When set, a trailing bool in values acts as an enable switch: it is left out of the
		/// count, and false forces the off brush.
		/// </summary>
		public bool IsGated { get; set; }

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The two-value minimum is checked before any gate value is removed from the count.
			if (values.Count() < 2 || values[0] == null)
				return null;

			int effectiveCount = values.Count();
			bool isEnabled = true;
			if (effectiveCount > 0 && IsGated)
			{
				var lastValue = values.Last();
				if (lastValue is bool)
				{
					isEnabled = (bool)lastValue;
					effectiveCount--;
				}
			}

			// Example with IsGated and six values [true, false, off, first, second, false]: the
			// gate is false, the count drops to 5, and the off brush is returned.
			if (effectiveCount == 5)
			{
				if (values[0] is bool a && values[1] is bool b)
				{
					var off = (values.TryGet(2) as Brush);
					var first = (values.TryGet(3) as Brush);
					var second = (values.TryGet(4) as Brush);
					if (b && isEnabled)
						return second;
					if (a && isEnabled)
						return first;
					return off;
				}
			}

			// Reached for any other count of two or more, and for five values when values[1] is
			// not a bool; only values[1] and values[2] are used.
			if (effectiveCount >= 2)
			{
				if (values[0] is bool a)
				{
					var off = (values.TryGet(2) as Brush);
					var on = (values.TryGet(1) as Brush);
					if (isEnabled && a)
						return on;
					return off;
				}
			}

			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Selects an object from bool inputs with the same rules as ConditionalBrushSelector, but
	/// without gating or the Brush type check. It adds a single-value mode that parses one of two
	/// texts from the parameter into the binding's target type.
	/// </summary>
	public class ConditionalObjectSelector : IMultiValueConverter
	{
		/// <summary>
		/// In single-value mode, chooses by whether the value is non-null instead of requiring a
		/// bool.
		/// </summary>
		public bool CheckForNull { get; set; }

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Single-value mode takes a parameter of the form "first;second": tokens[0] is chosen
			// for true or non-null, tokens[1] otherwise.
			if (values.Count() == 1)
			{
				var strings = parameter as string;
				if (strings != null)
				{
					var tokens = strings.Split(';');
					if (tokens != null && tokens.Length >= 2)
					{
						string result;
						if (CheckForNull)
						{
							result = values[0] != null ? tokens[0] : tokens[1];
						}
						else if (values[0] is bool val)
							result = val ? tokens[0] : tokens[1];
						else
							return null;
						// The chosen text is parsed for double, int, TextDecorationCollection
						// (only "Underline" gives a decoration) and Thickness targets. Any other
						// target type yields null, and text that fails to parse throws.
						if (targetType == typeof(double))
							return double.Parse(result);
						else if (targetType == typeof(int))
							return int.Parse(result);
						else if (targetType == typeof(TextDecorationCollection))
						{
							if (result == "Underline")
								return TextDecorations.Underline;
							return null;
						}
						else if (targetType == typeof(Thickness))
							return new ThicknessConverter().ConvertFromString(result);
						return null;
					}
				}
			}
			// Same order as the brush selector: a true values[1] returns values[4], else a true
			// values[0] returns values[3], else values[2].
			if (values.Count() == 5)
			{
				if (values[0] is bool a && values[1] is bool b)
				{
					var off = values.TryGet(2);
					var first = values.TryGet(3);
					var second = values.TryGet(4);
					if (b)
						return second;
					if (a)
						return first;
					return off;
				}
			}

			if (values.Count() >= 2)
			{
				if (values[0] is bool a)
				{
					var first = values.TryGet(1);
					var second = values.TryGet(2);
					if (!a)
						return second;
					return first;
				}
			}

			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Shows or collapses an element by checking each bound value against a pattern string in the
	/// parameter. A position whose character is '0' expects false, other characters expect true,
	/// and a non-bool value never matches.
	/// </summary>
	public class MultiVisibilityConverter : IMultiValueConverter
	{
		public enum MultiVisibilityMode
		{
			AllMatch,						//0 1 1: no match, 1 1 0: no match, 1 1 1: match
			FirstOrAllOthersMatch,			//0 1 1: no match, 1 1 0: match,    1 1 1: match, 1 0 0: match
			FirstAndAnyOthersMatch,			//0 1 1: no match, 1 1 0: match,    1 1 1: match, 1 0 1: match
		}

		public MultiVisibilityMode ConversionMode { get; set; }

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var val = parameter?.ToString() ?? "";
			var valChars = val.ToCharArray();

			// The starting value is also what an empty values array returns: Visible, except
			// Collapsed in FirstAndAnyOthersMatch.
			bool result = true;
			if (ConversionMode == MultiVisibilityMode.FirstAndAnyOthersMatch)
				result = false;
			for (int i = 0; i < values.Count(); i++)
			{
				var pattern = valChars.TryGet(i) != '0';
				var match = values[i] is bool a && a == pattern;

				// In FirstOrAllOthersMatch a match at position 0 ends the loop as Visible, and a
				// mismatch at position 0 (next check) ends it as Collapsed in every mode. So later
				// values are only examined in the other two modes.
				if (ConversionMode == MultiVisibilityMode.FirstOrAllOthersMatch && i == 0 && match)
				{
					break;
				}
				if (i == 0 && !match)
				{
					result = false;
					break;
				}

				// FirstAndAnyOthersMatch turns Visible at the first later match; AllMatch turns
				// Collapsed at the first mismatch. Example: parameter "10" and values [true, true]
				// in AllMatch: position 0 matches, position 1 expects false and gets true, so the
				// result is Collapsed.
				if (ConversionMode == MultiVisibilityMode.FirstAndAnyOthersMatch)
				{
					if (i > 0 && match)
					{
						result = true;
						break;
					}
				}
				else if (!match)
				{
					result = false;
					break;
				}
			}
			return result ? Visibility.Visible : Visibility.Collapsed;
		}
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
