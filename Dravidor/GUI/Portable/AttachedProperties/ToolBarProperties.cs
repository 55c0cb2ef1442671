/*
 * Declares an attached bool property, FillRemainingWidth, that defaults to false and can be set on
 * any DependencyObject; nothing in this class acts on the value itself.
 */
using System.Windows;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	public class ToolBarProperties
	{
		#region FillRemainingWidth

		public static readonly DependencyProperty FillRemainingWidthProperty = DependencyProperty.RegisterAttached("FillRemainingWidth", typeof(bool), typeof(ToolBarProperties), new PropertyMetadata(false));

		public static bool GetFillRemainingWidth(DependencyObject obj) => (bool)obj.GetValue(FillRemainingWidthProperty);

		public static void SetFillRemainingWidth(DependencyObject obj, bool value) => obj.SetValue(FillRemainingWidthProperty, value);

		#endregion
	}
}
