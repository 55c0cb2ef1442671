using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	/// <summary>
	/// The attached focus role of an element. Written from its callers (BasicFilterBox.StealFocus,
	/// the editor's text area): an element given a target role takes the keyboard focus once it is
	/// loaded, and a text box with FocusTargetWithSelectAll also selects its text.
	/// </summary>
	public static class AdvancedFocusManager
	{
		public static readonly DependencyProperty AdvancedFocusRoleProperty = DependencyProperty.RegisterAttached("AdvancedFocusRole", typeof(AdvancedFocusRole), typeof(AdvancedFocusManager),
			new PropertyMetadata(AdvancedFocusRole.None, OnAdvancedFocusRoleChanged));

		public static AdvancedFocusRole GetAdvancedFocusRole(DependencyObject element) => (AdvancedFocusRole)element.GetValue(AdvancedFocusRoleProperty);

		public static void SetAdvancedFocusRole(DependencyObject element, AdvancedFocusRole role) => element.SetValue(AdvancedFocusRoleProperty, role);

		static void OnAdvancedFocusRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var element = d as FrameworkElement;
			var role = (AdvancedFocusRole)e.NewValue;
			if (element == null || (role != AdvancedFocusRole.FocusTarget && role != AdvancedFocusRole.FocusTargetWithSelectAll))
				return;
			if (element.IsLoaded)
				TakeFocus(element);
			else
			{
				RoutedEventHandler handler = null;
				handler = (s, a) =>
				{
					element.Loaded -= handler;
					TakeFocus(element);
				};
				element.Loaded += handler;
			}
		}

		static void TakeFocus(FrameworkElement element)
		{
			var role = GetAdvancedFocusRole(element);
			if (role != AdvancedFocusRole.FocusTarget && role != AdvancedFocusRole.FocusTargetWithSelectAll)
				return;
			Keyboard.Focus(element);
			if (role == AdvancedFocusRole.FocusTargetWithSelectAll && element is TextBox textBox)
				textBox.SelectAll();
		}
	}
}
