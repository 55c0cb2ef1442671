/*
 * A radio button with text, an image and a recommended flag, whose OnPropertyChanged does two
 * jobs. On runtimes whose major Environment.Version is below 4, it restores the IsChecked binding
 * after a local value has replaced it. Before rebinding, it writes the new value back through the
 * saved binding. Whenever IsRecommended changes, it updates Suffix, a plain property that raises
 * INotifyPropertyChanged so bindings see the new text.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// Interaction logic for RadioButtonWithImage.xaml
	/// </summary>
	public partial class RadioButtonWithImage : RadioButton, INotifyPropertyChanged
	{
		/// <summary>
		/// This is evaluated once per process. When it is false, the IsChecked handling in
		/// OnPropertyChanged is skipped entirely.
		/// </summary>
		private static bool NeedsVersionWorkaround = Environment.Version.Major < 4;
		public RadioButtonWithImage()
		{
			InitializeComponent();
		}

		public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<RadioButtonWithImage>("Text", null, PropertyOptions.None);
		public string Text
		{
			get { return TextProperty.GetValue(this); }
			set { TextProperty.SetValue(this, value); }
		}

		private string _Suffix;
		public string Suffix
		{
			get { return _Suffix; }
			// Suffix is not a dependency property, so this manual PropertyChanged call is what
			// lets a binding to it refresh.
			set { _Suffix = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Suffix")); }
		}

		public static readonly TypedProperty<bool> IsRecommendedProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<RadioButtonWithImage>("IsRecommended", false, PropertyOptions.None);
		public bool IsRecommended
		{
			get { return IsRecommendedProperty.GetValue(this); }
			set { IsRecommendedProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<ImageSource> ImageProperty = DependencyPropertyFactory<ImageSource>.RegisterFrameworkProperty<RadioButtonWithImage>("Image", null, PropertyOptions.None);
		public ImageSource Image
		{
			get { return ImageProperty.GetValue(this); }
			set { ImageProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<int> ImageSizeProperty = DependencyPropertyFactory<int>.RegisterFrameworkProperty<RadioButtonWithImage>("ImageSize", 32, PropertyOptions.None);
		public int ImageSize
		{
			get { return ImageSizeProperty.GetValue(this); }
			set { ImageSizeProperty.SetValue(this, value); }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// This flag is set while the workaround runs, because SetBinding changes IsChecked and
		/// would otherwise re-enter this method.
		/// </summary>
		private bool _BindingFixInProgress;
		/// <summary>
		/// Wraps the last IsChecked binding seen, and is kept after that binding is removed so the
		/// binding can be restored.
		/// </summary>
		private BindingValueWriter _IsCheckedBinding;
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (NeedsVersionWorkaround && e.Property == ToggleButton.IsCheckedProperty && !_BindingFixInProgress)
			{
				try
				{
					_BindingFixInProgress = true;
					var binding = GetBindingExpression(ToggleButton.IsCheckedProperty);
					// A saved binding with no live expression means IsChecked was overwritten
					// locally. In that case the new value is pushed through the old binding, and
					// then the binding is reapplied. Otherwise the current expression, which may
					// be null, is simply remembered.
					if (_IsCheckedBinding?.IsBound == true && binding == null)
					{
						_IsCheckedBinding.TrySetValue(e.NewValue);
						this.SetBinding(ToggleButton.IsCheckedProperty, _IsCheckedBinding.Binding.ParentBinding);
					}
					else
						_IsCheckedBinding = new BindingValueWriter(binding, null);
				}
				finally
				{
					_BindingFixInProgress = false;
				}
			}

			// True sets Suffix to " (recommended)" and false clears it to null.
			if (IsRecommendedProperty.IsProperty(e.Property))
			{
				if (IsRecommended)
					Suffix = " (recommended)";
				else
					Suffix = null;
			}
		}
	}
}
