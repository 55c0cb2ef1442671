/*
 * Edits a bound Value as text and shows conversion or storage errors next to it. The controller
 * holds the text, the error and the editability for the XAML. Text edits are converted to the type
 * of the binding writer's TargetProperty and stored through TrySetValue, while changes to Value or
 * Converter are turned into a string and pushed into the controller. The _UpdateInProgress counter
 * keeps either direction from re-triggering the other, and a set Converter replaces
 * Convert.ChangeType both ways.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for TextFieldWithError.xaml
	/// </summary>
	public partial class TextFieldWithError : UserControl
	{
		public class ControllerImpl : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;
			void OnPropertyChanged(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
			string _Text;
			public string Text { get { return _Text; } set { _Text = value; OnPropertyChanged("Text"); } }
			string _ErrorText;
			/// <summary>
			/// ErrorText notifies only when the value differs, whereas Text and IsEditable notify
			/// on every set.
			/// </summary>
			public string ErrorText { get { return _ErrorText; } set { if (value == _ErrorText) return; _ErrorText = value; OnPropertyChanged("ErrorText"); } }
			public Visibility EditorVisibility { get { return IsEditable ? Visibility.Visible : Visibility.Hidden; }}
			public Visibility ViewerVisibility { get { return IsEditable ? Visibility.Hidden : Visibility.Visible; } }

			bool _IsEditable = true;
			/// <summary>
			/// EditorVisibility and ViewerVisibility are derived from IsEditable, so their
			/// notifications are raised here; exactly one of the two is Visible.
			/// </summary>
			public bool IsEditable { get { return _IsEditable; } set { _IsEditable = value; OnPropertyChanged("IsEditable"); OnPropertyChanged("EditorVisibility"); OnPropertyChanged("ViewerVisibility"); } }
		}

		public ControllerImpl Controller { get; }
		public TextFieldWithError()
		{
			// The controller is created and subscribed before InitializeComponent, so XAML
			// bindings to Controller find an instance.
			Controller = new ControllerImpl();
			Controller.PropertyChanged += new PropertyChangedEventHandler(Controller_PropertyChanged);
			InitializeComponent();
		}

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(TextFieldWithError), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(TextFieldWithError), new PropertyMetadata(true));
		public static readonly DependencyProperty ConverterProperty = DependencyProperty.Register("Converter", typeof(IValueConverter), typeof(TextFieldWithError));
		/// <summary>
		/// Re-entrancy counter shared by both conversion directions; while it is above zero, the
		/// other handler returns at once.
		/// </summary>
		int _UpdateInProgress;



		public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
		public bool IsEditable
		{
			get { return (bool)GetValue(IsEditableProperty); }
			set { SetValue(IsEditableProperty, value); }
		}
		public IValueConverter Converter
		{
			get { return (IValueConverter)GetValue(ConverterProperty); }
			set { SetValue(ConverterProperty, value); }
		}

		void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only Text edits are pushed back; ErrorText and IsEditable notifications from the
			// same controller are ignored here.
			if (e.PropertyName != "Text")
				return;
			if (_UpdateInProgress > 0)
				return;
			_UpdateInProgress++;
			try
			{
				var converter = Converter;
				var bindingValue = new BindingValueWriter(this.GetBindingExpression(ValueProperty), null);
				object value;
				// Without a converter, text "12" for an int target becomes 12, while "abc" throws
				// FormatException, whose message becomes ErrorText.
				if (converter != null)
					value = converter.ConvertBack(Controller.Text, bindingValue.TargetProperty.PropertyType, null, System.Globalization.CultureInfo.CurrentCulture);
				else
					value = Convert.ChangeType(Controller.Text, bindingValue.TargetProperty.PropertyType);


				if (!bindingValue.TrySetValue(value))
				{
					// A store that TrySetValue rejects gets a fixed message instead of an
					// exception text.
					Controller.ErrorText = "The value could not be stored.";
					return;
				}

				Controller.ErrorText = null;
			}
			catch (Exception ex)
			{
				Controller.ErrorText = ex.Message;
			}
			finally
			{
				_UpdateInProgress--;
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// A Converter change re-renders the current Value, not only a Value change.
			if (e.Property == ValueProperty || e.Property == ConverterProperty)
			{
				if (_UpdateInProgress > 0)
					return;
				_UpdateInProgress++;
				try
				{
					var converter = Converter;
					object value;
					if (converter != null)
						value = converter.Convert(Value, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
					else
						value = Convert.ChangeType(Value, typeof(string));
					Controller.Text = value != null ? value.ToString() : null;
					Controller.ErrorText = null;
				}
				catch (Exception ex)
				{
					// Because the counter is raised, blanking Text here does not push an empty
					// string back into Value.
					Controller.Text = "";
					Controller.ErrorText = ex.Message;
				}
				finally
				{
					_UpdateInProgress--;
				}
			}
			if (e.Property == IsEditableProperty)
			{
				// IsEditable is only mirrored into the controller; non-bool values are ignored.
				object value = e.NewValue;
				if (value is bool)
				{
					bool visible = (bool)value;
					Controller.IsEditable = visible;
				}
			}
		}
	}
}
