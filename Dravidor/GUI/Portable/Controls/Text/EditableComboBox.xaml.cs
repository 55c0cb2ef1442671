/*
 * A user control that pairs a text box with a combo box defined in its XAML and exposes their
 * text, items, selection, template and drop-down state as its own dependency properties. The
 * private handlers wired in XAML raise the control's own events again with the control as sender,
 * so subscribers never see the inner controls. Choosing a non-null item copies that item's string
 * form into Text; clearing the selection leaves the typed text as it is.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Controls.Text
{
	public partial class EditableComboBox : UserControl
	{
		public EditableComboBox()
		{
			InitializeComponent();
		}


		public string Text
		{
			get { return TextProperty.GetValue(this); }
			set { TextProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<EditableComboBox>("Text", null, PropertyOptions.Required);

		public System.Collections.IEnumerable ItemsSource
		{
			get { return ItemsSourceProperty.GetValue(this); }
			set { ItemsSourceProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<System.Collections.IEnumerable> ItemsSourceProperty = DependencyPropertyFactory<System.Collections.IEnumerable>.RegisterFrameworkProperty<EditableComboBox>("ItemsSource", null, PropertyOptions.None);

		public object SelectedItem
		{
			get { return SelectedItemProperty.GetValue(this); }
			set { SelectedItemProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<object> SelectedItemProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<EditableComboBox>("SelectedItem", null, PropertyOptions.Required);

		public DataTemplate ItemTemplate
		{
			get { return ItemTemplateProperty.GetValue(this); }
			set { ItemTemplateProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<DataTemplate> ItemTemplateProperty = DependencyPropertyFactory<DataTemplate>.RegisterFrameworkProperty<EditableComboBox>("ItemTemplate", null, PropertyOptions.None);

		public event EventHandler<TextChangedEventArgs> TextChanged;

		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

		public event EventHandler DropDownOpened;
		public event EventHandler DropDownClosed;

		public Thickness TextBoxMargin
		{
			get { return TextBoxMarginProperty.GetValue(this); }
			set { TextBoxMarginProperty.SetValue(this, value); }
		}
		/// <summary>
		/// The default leaves a right margin of 16 and no margin on the other three sides.
		/// </summary>
		public static readonly TypedProperty<Thickness> TextBoxMarginProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<EditableComboBox>("TextBoxMargin", new Thickness(0, 0, 16, 0), PropertyOptions.None);

		public bool IsDropDownOpen
		{
			get { return IsDropDownOpenProperty.GetValue(this); }
			set { IsDropDownOpenProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<bool> IsDropDownOpenProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<EditableComboBox>("IsDropDownOpen", false, PropertyOptions.Required);

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only non-null selections overwrite Text, so setting SelectedItem to null keeps
			// whatever the user typed.
			if (SelectedItemProperty.IsProperty(e.Property))
			{
				if (e.NewValue != null)
					Text = e.NewValue?.ToString();
			}
		}

		/// <summary>
		/// Each forwarding handler passes the original event arguments through, replacing only the
		/// sender.
		/// </summary>
		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextChanged?.Invoke(this, e);
		}

		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SelectionChanged?.Invoke(this, e);
		}

		private void ComboBox_DropDownOpened(object sender, EventArgs e)
		{
			DropDownOpened?.Invoke(this, e);
		}

		private void ComboBox_DropDownClosed(object sender, EventArgs e)
		{
			DropDownClosed?.Invoke(this, e);
		}
	}
}
