/*
 * Stores a foreground and background brush pair for each enum value, plus a default pair.
 */
using System;
using System.Windows.Media;

public class BrushTable
{
	public readonly BrushPair[] slots;
	public BrushPair defaultPair;
	public readonly Type enumType;

	public BrushTable(Type enumType, int count)
	{
		this.enumType = enumType;
		slots = new BrushPair[count];
	}
	public struct BrushPair
	{
		public readonly Brush foreground;
		public readonly Brush background;
		public double transparency;

		public BrushPair(Brush foreground, Brush background)
		{
			this.foreground = foreground;
			this.background = background;
			transparency = 0;
		}

		/// <summary>
		/// The constructor resets transparency, so these methods copy it explicitly to keep it on
		/// the new pair.
		/// </summary>
		public BrushPair WithForeground(Brush brush)
		{
			return new BrushPair(brush, background) { transparency = transparency };
		}
		public BrushPair WithBackground(Brush brush)
		{
			return new BrushPair(foreground, brush) { transparency = transparency };
		}
	}
}
