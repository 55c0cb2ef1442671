/*
 * A user control that holds arbitrary InnerContent and turns a click on its close control into a
 * CloseRequested event, leaving any actual closing to whoever handles that event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// Interaction logic for BarWithCloseButton.xaml
	/// </summary>
	public partial class BarWithCloseButton : UserControl
	{
		public BarWithCloseButton()
		{
			InitializeComponent();
		}

		public static readonly TypedProperty<object> InnerContentProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<BarWithCloseButton>("InnerContent", null, PropertyOptions.None);

		public object InnerContent
		{
			get { return InnerContentProperty.GetValue(this); }
			set { InnerContentProperty.SetValue(this, value); }
		}

		public event EventHandler CloseRequested;

		/// <summary>
		/// When no one has subscribed, the click does nothing. Otherwise the sender passed to
		/// handlers is the bar itself.
		/// </summary>
		private void Close_Click(object sender, RoutedEventArgs e)
		{
			if (CloseRequested != null)
				CloseRequested(this, EventArgs.Empty);
		}
	}
}
