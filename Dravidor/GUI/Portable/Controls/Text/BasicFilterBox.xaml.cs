/*
 * A filter text box that keeps its Text as a dependency property and drives a small view model
 * deciding whether a placeholder hint and a clear button are shown. Any change to Text or to
 * keyboard focus within the control makes the model raise change notifications for both flags, and
 * Text changes also raise TextChanged. Escape and the clear button reset Text to null, and Return
 * raises EnterPressed.
 */
namespace Dravidor.GUI.Portable.Controls.Text
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using ObjectSystem.Keyboard;
	using Dravidor;
	using Dravidor.GUI.Portable.AttachedProperties;
	using GUI.Portable.Controls.HyperGrid;

	/// <summary>
	/// Interaction logic for BasicFilterBox.xaml
	/// </summary>
	public partial class BasicFilterBox : UserControl
	{
		public BasicFilterBox()
		{
			// Model is created before InitializeComponent because property changes made while the
			// XAML loads reach OnPropertyChanged, which calls Model.UpdateHint and would fail on a
			// null Model.
			Model = new ModelImpl(this);
			InitializeComponent();
		}

		public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<BasicFilterBox>("Text", null, PropertyOptions.Required);

		public string Text
		{
			get { return TextProperty.GetValue(this); }
			set { TextProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Stored as the focus role of txtEdit, not in a field: true sets FocusTargetWithSelectAll,
		/// and the getter reports true only for exactly that role, so any other role reads as
		/// false.
		/// </summary>
		public bool StealFocus
		{
			get { return (AdvancedFocusManager.GetAdvancedFocusRole(txtEdit) == AdvancedFocusRole.FocusTargetWithSelectAll); }
			set { AdvancedFocusManager.SetAdvancedFocusRole(txtEdit, value  ? AdvancedFocusRole.FocusTargetWithSelectAll : AdvancedFocusRole.None); }
		}

		public event EventHandler TextChanged;

		public static readonly TypedProperty<string> FilterLabelProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<BasicFilterBox>("FilterLabel", "Filter", PropertyOptions.None);

		public string FilterLabel
		{
			get { return FilterLabelProperty.GetValue(this); }
			set { FilterLabelProperty.SetValue(this, value); }
		}
		/// <summary>
		/// Computes both flags on demand from the owning box and caches nothing, so UpdateHint must
		/// be called whenever Text or focus changes for bindings to refresh.
		/// </summary>
		public class ModelImpl : MeldeTia.Tools.NotifyPropertyChangedImpl
		{
			private readonly BasicFilterBox _Box;

			public ModelImpl(BasicFilterBox box)
			{
				_Box = box;
			}


			public bool ShowFilterHint
			{
				// The hint appears only for an empty (null or "") box without focus; focusing an
				// empty box hides it.
				get { return !_Box.IsKeyboardFocusWithin && string.IsNullOrEmpty(_Box.Text); }
			}

			public bool ShowClearButton
			{
				get { return !string.IsNullOrEmpty(_Box.Text); }
			}

			internal void UpdateHint()
			{
				OnPropertyChanged("ShowFilterHint");
				OnPropertyChanged("ShowClearButton");
			}
		}

		public ModelImpl Model { get; private set; }
		private void Clear_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.Text = null;
			}
			catch (Exception)
			{
			}
		}
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Both Text and IsKeyboardFocusWithin feed ShowFilterHint, so a change to either
			// refreshes the flags.
			if (TextProperty.IsProperty(e.Property) || e.Property == UserControl.IsKeyboardFocusWithinProperty)
				Model.UpdateHint();
			if (TextProperty.IsProperty(e.Property))
				TextChanged?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler EnterPressed;

		private void txtEdit_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				try
				{

					this.Text = null;
				}
				catch (Exception)
				{
				}
			}
			else if (e.Key == Key.Return || e.Key == Key.Return)
				EnterPressed?.Invoke(this, EventArgs.Empty);
		}
	}

}
