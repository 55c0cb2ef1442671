/*
 * A toggle button that carries an icon and an inactive opacity as dependency properties. Toggling
 * is plain ToggleButton behaviour, and the two values matter only to a template that binds them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class FavoriteItemButton : ToggleButton
	{
		public static readonly TypedProperty<ImageSource> IconProperty = DependencyPropertyFactory<ImageSource>.RegisterFrameworkProperty<FavoriteItemButton>("Icon", null, PropertyOptions.None);

		public ImageSource Icon
		{
			get { return IconProperty.GetValue(this); }
			set { IconProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Defaults to 0.4. Nothing in this class applies the value itself.
		/// </summary>
		public static readonly TypedProperty<double> InactiveOpacityProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<FavoriteItemButton>("InactiveOpacity", 0.4, PropertyOptions.None);

		public double InactiveOpacity
		{
			get { return InactiveOpacityProperty.GetValue(this); }
			set { InactiveOpacityProperty.SetValue(this, value); }
		}
	}
}
