/*
 * Attached WorkaroundMode property. Each time its value changes on a Window, the new mode is
 * passed to StickyWindowHelper.ApplyWorkaroundMode. On any other element the value is only stored.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.AttachedProperties.Internal
{
	class WindowOrderWorkaround
	{
		/// <summary>
		/// The default is None, so the callback fires only when a different value is set; a window
		/// that never sets the property never reaches the helper.
		/// </summary>
		public static readonly DependencyProperty WorkaroundModeProperty = DependencyProperty.RegisterAttached("WorkaroundMode", typeof(WindowOrderWorkaroundMode), typeof(WindowOrderWorkaround), new PropertyMetadata(WindowOrderWorkaroundMode.None, OnValidateWindowPresentationChanged));

		private static void OnValidateWindowPresentationChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			var wnd = d as Window;
			if (wnd != null)
			{
				if (args.NewValue is WindowOrderWorkaroundMode)
				{
					var mode = (WindowOrderWorkaroundMode)args.NewValue;
					StickyWindowHelper.ApplyWorkaroundMode(wnd, mode);
				}
			}
		}

		public static WindowOrderWorkaroundMode GetWorkaroundMode(DependencyObject d)
		{
			return (WindowOrderWorkaroundMode)d.GetValue(WorkaroundModeProperty);
		}

		public static void SetWorkaroundMode(DependencyObject d, WindowOrderWorkaroundMode value)
		{
			d.SetValue(WorkaroundModeProperty, value);
		}
	}
}
