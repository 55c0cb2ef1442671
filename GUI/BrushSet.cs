/*
 * Builds brush tables sized by an enum's values and sets of font settings indexed by a style
 * enum's values.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;

public class EnumBrushTable<T1> : BrushTable where T1 : struct, Enum
{
	public EnumBrushTable()
		: base(typeof(T1), getMaxIndex() + 1)
	{
	}

	/// <summary>
	/// Largest numeric value among the enum's members; the table gets that plus one slots, so
	/// values 0, 2 and 5 give six slots.
	/// </summary>
	private static int getMaxIndex()
	{
		return typeof(T1).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => Convert.ToInt32(f.GetValue(null))).Max();
	}

	public BrushPair Get(T1 val)
	{
		return slots.TryGet(Convert.ToInt32(val));
	}
}

public class TextStyleSet
{
	public readonly Type targetType;

	/// <summary>
	/// A null field means the control's own font value is used.
	/// </summary>
	public struct StyleRun
	{
		public Typeface typeface;
		public double? fontSize;
		public FontWeight? fontWeight;
		public FontStyle? fontStyle;
		public bool underline;

		public StyleRun(Typeface typeface, double fontSize)
		{
			this.fontSize = fontSize;
			fontStyle = null;
			fontWeight = null;
			this.typeface = typeface;
			underline = false;
		}
	}
	public readonly StyleRun[] runs;

	public TextStyleSet(Type enumType, params StyleRun[] styles)
	{
		targetType = enumType;
		runs = styles;
	}
}
