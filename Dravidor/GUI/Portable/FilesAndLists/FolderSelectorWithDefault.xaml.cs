/*
 * Shows a folder selector next to a default mode, with a button that switches to a custom mode.
 * The button's visibility is read from Model.ButtonVisible, which is computed from IsReadOnly and
 * CustomModeEnabled rather than stored. Because of this, OnPropertyChanged raises its change
 * notification whenever either of those dependency properties changes. The click handler only ever
 * sets CustomModeEnabled to true, which in turn hides the button, and MapPath events from the
 * inner selector are re-raised with this control as sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.SmartTextEditors;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// Interaction logic for FolderSelectorWithDefault.xaml
	/// </summary>
	public partial class FolderSelectorWithDefault : UserControl
	{
		public ModelImpl Model { get; }
		public FolderSelectorWithDefault()
		{
			// Model is created before InitializeComponent so it already exists while the XAML is
			// loaded and its bindings are set up.
			Model = new ModelImpl(this);
			InitializeComponent();
		}

		public bool IsReadOnly { get { return IsReadOnlyProperty.GetValue(this); } set { IsReadOnlyProperty.SetValue(this, value); } }
		/// <summary>
		/// Every dependency property change passes through here, but only the two inputs of
		/// ButtonVisible trigger a refresh. The base call runs first so the control's normal
		/// handling of the change still happens.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (IsReadOnlyProperty.IsProperty(e.Property) || CustomModeEnabledProperty.IsProperty(e.Property))
				Model.UpdateButtonVisibility();
		}
		public static readonly TypedProperty<bool> IsReadOnlyProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FolderSelectorWithDefault>("IsReadOnly", false, PropertyOptions.None);

		public Brush DefaultTextBoxBackground { get { return DefaultTextBoxBackgroundProperty.GetValue(this); } set { DefaultTextBoxBackgroundProperty.SetValue(this, value); } }
		/// <summary>
		/// Read once as the registered default value, so the default is whatever
		/// SystemColors.ControlBrush returns when the property is registered.
		/// </summary>
		private static Brush DefaultTextBoxBackgroundValue { get { return SystemColors.ControlBrush; } }
		public static readonly TypedProperty<Brush> DefaultTextBoxBackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<FolderSelectorWithDefault>("DefaultTextBoxBackground", DefaultTextBoxBackgroundValue, PropertyOptions.None);

		public bool CustomModeEnabled { get { return CustomModeEnabledProperty.GetValue(this); } set { CustomModeEnabledProperty.SetValue(this, value); } }
		public static readonly TypedProperty<bool> CustomModeEnabledProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FolderSelectorWithDefault>("CustomModeEnabled", false, PropertyOptions.Required);

		public string DefaultModeLabel { get { return DefaultModeLabelProperty.GetValue(this); } set { DefaultModeLabelProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> DefaultModeLabelProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelectorWithDefault>("DefaultModeLabel", null, PropertyOptions.Required);

		public string EffectiveText { get { return EffectiveTextProperty.GetValue(this); } set { EffectiveTextProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> EffectiveTextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelectorWithDefault>("EffectiveText", null, PropertyOptions.Required);

		public string FSAccessorKey { get { return FSAccessorKeyProperty.GetValue(this); } set { FSAccessorKeyProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> FSAccessorKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelectorWithDefault>("FSAccessorKey", DefaultProviderKeys.DefaultFSAccessorKey, PropertyOptions.None);

		public bool RequestRelativePaths { get { return RequestRelativePathsProperty.GetValue(this); } set { RequestRelativePathsProperty.SetValue(this, value); } }
		public static readonly TypedProperty<bool> RequestRelativePathsProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<FolderSelectorWithDefault>("RequestRelativePaths", false, PropertyOptions.None);

		public AutoPathTransformationTypes AllowedPathTransformations { get { return AllowedPathTransformationsProperty.GetValue(this); } set { AllowedPathTransformationsProperty.SetValue(this, value); } }
		public static readonly TypedProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = DependencyPropertyFactory<AutoPathTransformationTypes>.RegisterFrameworkProperty<FolderSelectorWithDefault>("AllowedPathTransformations", AutoPathTransformationTypes.SubstituteVariables, PropertyOptions.None);

		public string PathTransformerKey { get { return PathTransformerKeyProperty.GetValue(this); } set { PathTransformerKeyProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> PathTransformerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelectorWithDefault>("PathTransformerKey", DefaultProviderKeys.DefaultPathTransformerKey, PropertyOptions.None);

		public string PersistentDirectoryManagerKey { get { return PersistentDirectoryManagerKeyProperty.GetValue(this); } set { PersistentDirectoryManagerKeyProperty.SetValue(this, value); } }
		public static readonly TypedProperty<string> PersistentDirectoryManagerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<FolderSelectorWithDefault>("PersistentDirectoryManagerKey", DefaultProviderKeys.DefaultPersistentDirectoryManagerKey, PropertyOptions.None);

		/// <summary>
		/// Binding source for the markup; it holds the owning control so its computed properties
		/// can read the control's current dependency property values.
		/// </summary>
		public class ModelImpl : NotifyPropertyChangedImpl
		{
			readonly FolderSelectorWithDefault _control;

			public ModelImpl(FolderSelectorWithDefault control)
			{
				_control = control;
			}

			/// <summary>
			/// True only when the control is editable and still in default mode. IsReadOnly false
			/// and CustomModeEnabled false give true, and either one being true gives false.
			/// </summary>
			public bool ButtonVisible { get { return !_control.IsReadOnly && !_control.CustomModeEnabled; } }

			/// <summary>
			/// Raises PropertyChanged for ButtonVisible so bindings re-read the computed value,
			/// which has no setter of its own to raise it.
			/// </summary>
			public void UpdateButtonVisibility()
			{
				OnPropertyChanged(nameof(ButtonVisible));
			}
		}

		/// <summary>
		/// Switches to custom mode; through OnPropertyChanged this makes ButtonVisible false, so
		/// the button hides once it is clicked.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			CustomModeEnabled = true;
		}

		public event EventHandler<FileSelectionEventArgs> MapPath;

		/// <summary>
		/// Relays the inner selector's MapPath with this control as sender. It passes the same args
		/// object, so any change a handler makes to the path is visible to the original sender.
		/// </summary>
		private void FolderSelector_MapPath(object sender, FileSelectionEventArgs e)
		{
			MapPath?.Invoke(this, e);
		}
	}
}
