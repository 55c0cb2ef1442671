/*
 * A path field with two modes: a default mode with a button, and a custom mode that is entered
 * when that button is clicked. It repeats the key and path settings a FileSelector needs, so the
 * XAML can pass them on, and re-raises the inner selector's MapPath with itself as sender. A
 * nested model works out whether the button shows from IsReadOnly and CustomModeEnabled, and it
 * tells its bindings to update whenever either property changes.
 */
using MeldeTia.Tools;
using System;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;

using System.Windows.Media;
using System.Windows;
using Dravidor.GUI.Portable.FilesAndLists;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	public partial class FileSelectorWithDefault : UserControl
	{
		/// <summary>
		/// Created before InitializeComponent, since property changes applied while the XAML loads
		/// reach OnPropertyChanged, which calls Model.UpdateState.
		/// </summary>
		public ModelImpl Model { get; }
		public FileSelectorWithDefault()
		{
			Model = new ModelImpl(this);
			InitializeComponent();
		}

		public event EventHandler<FileSelectionEventArgs> MapPath;

		public bool IsReadOnly
		{
			get { return IsReadOnlyProperty.GetValue(this);}
			set { IsReadOnlyProperty.SetValue(this, value);}
		}
		public static readonly TypedProperty<bool> IsReadOnlyProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FileSelectorWithDefault>("IsReadOnly", false, PropertyOptions.None);

		public string InitialDirectory
		{
			get { return InitialDirectoryProperty.GetValue(this); }
			set { InitialDirectoryProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> InitialDirectoryProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelectorWithDefault>("InitialDirectory", null, PropertyOptions.None);

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// The button's visibility depends on just these two properties, so only their changes
			// trigger a refresh.
			if (CustomModeEnabledProperty.IsProperty(e.Property) || IsReadOnlyProperty.IsProperty(e.Property))
				Model.UpdateState();
		}

		public Brush DefaultTextBoxBackground
		{
			get { return DefaultTextBoxBackgroundProperty.GetValue(this); }
			set { DefaultTextBoxBackgroundProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<Brush> DefaultTextBoxBackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<FileSelectorWithDefault>("DefaultTextBoxBackground", DefaultTextBoxBackgroundValue, PropertyOptions.None);

		/// <summary>
		/// A property rather than a static field, so the static field initializer that uses it gets
		/// a value even though this is declared after it.
		/// </summary>
		static Brush DefaultTextBoxBackgroundValue { get { return SystemColors.ControlBrush; } }

		public bool CustomModeEnabled
		{
			get { return CustomModeEnabledProperty.GetValue(this); }
			set { CustomModeEnabledProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<bool> CustomModeEnabledProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FileSelectorWithDefault>("CustomModeEnabled", false, PropertyOptions.Required);

		public string DefaultModeLabel
		{
			get { return DefaultModeLabelProperty.GetValue(this); }
			set { DefaultModeLabelProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> DefaultModeLabelProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelectorWithDefault>("DefaultModeLabel", null, PropertyOptions.Required);

		/// <summary>
		/// Not read or written by the shown code; its value comes through bindings.
		/// </summary>
		public string EffectiveText
		{
			get { return EffectiveTextProperty.GetValue(this); }
			set { EffectiveTextProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> EffectiveTextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelectorWithDefault>("EffectiveText", null, PropertyOptions.Required);

		public string FSAccessorKey
		{
			get { return FSAccessorKeyProperty.GetValue(this); }
			set { FSAccessorKeyProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> FSAccessorKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelectorWithDefault>("FSAccessorKey", DefaultProviderKeys.DefaultFSAccessorKey, PropertyOptions.None);

		public bool RequestRelativePaths
		{
			get { return RequestRelativePathsProperty.GetValue(this); }
			set { RequestRelativePathsProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<bool> RequestRelativePathsProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FileSelectorWithDefault>("RequestRelativePaths", false, PropertyOptions.None);

		public AutoPathTransformationTypes AllowedPathTransformations
		{
			get { return AllowedPathTransformationsProperty.GetValue(this); }
			set { AllowedPathTransformationsProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = DependencyPropertyFactory<AutoPathTransformationTypes>.RegisterFrameworkProperty<FileSelectorWithDefault>("AllowedPathTransformations", AutoPathTransformationTypes.SubstituteVariables, PropertyOptions.None);

		public string PathTransformerKey
		{
			get { return PathTransformerKeyProperty.GetValue(this); }
			set { PathTransformerKeyProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> PathTransformerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelectorWithDefault>("PathTransformerKey", DefaultProviderKeys.DefaultPathTransformerKey, PropertyOptions.None);


		public string PersistentDirectoryManagerKey
		{
			get { return PersistentDirectoryManagerKeyProperty.GetValue(this); }
			set { PersistentDirectoryManagerKeyProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<string> PersistentDirectoryManagerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FileSelectorWithDefault>("PersistentDirectoryManagerKey", DefaultProviderKeys.DefaultPersistentDirectoryManagerKey, PropertyOptions.None);

		void Button_Click(object sender, RoutedEventArgs e)
		{
			// Entering custom mode makes IsButtonVisible false by way of OnPropertyChanged and
			// UpdateState, which hides the button.
			CustomModeEnabled = true;
		}

		void FileSelector_MapPath(object sender, FileSelectionEventArgs e)
		{
			// The same args object is passed on, so changes handlers make to Path reach the inner
			// selector.
			MapPath?.Invoke(this, e);
		}
		/// <summary>
		/// Bindings read IsButtonVisible from here; it has no stored state and reads the owner's
		/// properties each time.
		/// </summary>
		public class ModelImpl : NotifyPropertyChangedImpl
		{
			private readonly FileSelectorWithDefault _owner;
			public ModelImpl(FileSelectorWithDefault owner)
			{
				_owner = owner;
			}

			/// <summary>
			/// True only when the control is editable and still in default mode: read-only or
			/// custom mode hides the button.
			/// </summary>
			public bool IsButtonVisible => !_owner.IsReadOnly && !_owner.CustomModeEnabled;
			public void UpdateState()
			{
				// Raises the change notification so bindings read the computed value again; the
				// value is not cached.
				OnPropertyChanged(nameof(IsButtonVisible));
			}
		}
	}
}
