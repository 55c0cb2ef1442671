/*
 * Attached bool UseLayoutRounding. On each change it uses reflection to set a property named
 * UseLayoutRounding on the target object itself, if its type has one. Any exception from that
 * setter is swallowed.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public static class UseLayoutRoundingProxy
	{
		public static readonly DependencyProperty UseLayoutRoundingProperty = DependencyProperty.RegisterAttached("UseLayoutRounding", typeof(bool), typeof(UseLayoutRoundingProxy), new PropertyMetadata(false, PropagateUseLayoutRounding));

		public static bool GetUseLayoutRounding(DependencyObject d)
		{
			return (bool)d.GetValue(UseLayoutRoundingProperty);
		}

		public static void SetUseLayoutRounding(DependencyObject d, bool value)
		{
			d.SetValue(UseLayoutRoundingProperty, value);
		}

		private static void PropagateUseLayoutRounding(DependencyObject source, DependencyPropertyChangedEventArgs e)
		{
			if (source != null && e.NewValue is bool)
			{
				bool newValue = (bool)e.NewValue;
				try
				{
					// If the type has no such property, the null-conditional call skips the set.
					source.GetType().GetProperty("UseLayoutRounding")?.SetValue(source, newValue);
				}
				catch
				{
				}
			}
		}
	}
}
