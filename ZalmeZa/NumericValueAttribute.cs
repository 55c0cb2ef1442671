/*
 * Attribute carrying an integer, with a lookup that finds the public static field of T equal to a
 * value and returns that field's attribute value.
 */
using System;
using System.Linq;
using System.Reflection;

public class NumericValueAttribute : Attribute
{
	public readonly int Value;
	public NumericValueAttribute(int value) { Value = value; }
	public static int? GetNumericValue<T>(T symbol)
	{
		foreach (System.Reflection.FieldInfo fi in typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
		{
			if (symbol.Equals(fi.GetValue(null)))
			{
				NumericValueAttribute nva = fi.GetCustomAttributes(typeof(NumericValueAttribute), false)?.FirstOrDefault() as NumericValueAttribute;
				if (nva != null)
					return nva.Value;

				// Stops at the first matching field, so a match without the attribute gives null.
				break;
			}
		}

		return null;
	}
}
