/*
 * A filter text box that edits an IFilterController's text filter and feeds finished filters into
 * the controller's suggestion manager. Each text change records the controller's current
 * TextFilter and a timestamp. A periodic tick adds that filter as a suggestion once it has stayed
 * unchanged past the manager's AutoAddTimeout, and pressing Return adds it at once.
 * ComputedPropertyCollection follows the Controller property and the controller's Suggestions to
 * expose ShowComboBox for binding. The clear and remove buttons reset the filter or drop a stored
 * suggestion.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Filters;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for AdvancedFilterTextBox.xaml
	/// </summary>
	public partial class AdvancedFilterTextBox : UserControl, IResizable
	{
		/// <summary>
		/// Holds values derived from dependency properties; OnPropertyChanged passes it every
		/// property change so it can track the current controller.
		/// </summary>
		readonly ComputedPropertyCollection computedProperties = new ComputedPropertyCollection();
		public ComputedPropertyCollection ComputedProperties => computedProperties;

		public static readonly TypedProperty<Thickness> TextBoxPaddingProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<AdvancedFilterTextBox>("TextBoxPadding", new Thickness(2, 3, 2, 3), PropertyOptions.None);

		public AdvancedFilterTextBox()
		{
			InitializeComponent();
			_FilterTimer = new DispatcherVisibilityTimer(this, 1000, FilterTimerTick, null);
			// Both inputs share one key handler, so Return records a suggestion whether the text
			// box or the combo box has focus.
			LayoutMetrics.AttachKeyDownPreview(txtBox, txtBox_PreviewKeyDown);
			LayoutMetrics.AttachKeyDownPreview(comboBox, txtBox_PreviewKeyDown);
		}

		/// <summary>
		/// Adds the last recorded filter as a suggestion once it is older than AutoAddTimeout
		/// milliseconds, then clears it so later ticks skip it until the text changes again.
		/// Example: with a timeout of 3000 and the text last changed 3500 ms before a tick, 3500
		/// &gt; 3000, so the filter is added. Any exception is swallowed.
		/// </summary>
		void FilterTimerTick()
		{
			try
			{
				var manager = Controller?.Suggestions;
				if (manager != null && manager.SuggestedFilters != null && !string.IsNullOrEmpty(_LastKnownFilter))
					if ((DateTime.Now - _LastKnownFilterTime).TotalMilliseconds > manager.AutoAddTimeout)
						{
						manager.AddSuggestion(_LastKnownFilter, SuggestionAddReason.TimeThreshold);
						_LastKnownFilter = null;
						}
			}
			catch
			{
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Forwarded after the base call; the collection acts only on Controller changes.
			ComputedProperties?.ProcessPropertyChange(e);
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
		}

		public Brush HoverFill
		{
			get { return HoverFillProperty.GetValue(this); }
			set { HoverFillProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<Brush> HoverFillProperty =
		    DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedFilterTextBox>("HoverFill", null, PropertyOptions.None);

		public Brush HoverBorder
		{
			get { return HoverBorderProperty.GetValue(this); }
			set { HoverBorderProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<Brush> HoverBorderProperty =
		    DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<AdvancedFilterTextBox>("HoverBorder", null, PropertyOptions.None);

		public static readonly TypedProperty<IFilterController> ControllerProperty =
			DependencyPropertyFactory<IFilterController>.RegisterFrameworkProperty<AdvancedFilterTextBox>("Controller", null, PropertyOptions.None);

		public IFilterController Controller
		{
			get { return ControllerProperty.GetValue(this); }
			set { ControllerProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Tracks the controller and its suggestion manager and moves the PropertyChanged
		/// subscriptions when either is replaced, so ShowComboBox stays current. ShowComboBox is
		/// true only while the controller exposes a non-null Suggestions.
		/// </summary>
		public class ComputedPropertyCollection : NotifyPropertyChangedImpl
		{
			public bool ShowComboBox => _EffectiveSuggestions != null;

			internal void ProcessPropertyChange(DependencyPropertyChangedEventArgs e)
			{
				if (ControllerProperty.IsProperty(e.Property))
					SetEffectiveController(e.NewValue as IFilterController);
			}

			void SetEffectiveController(IFilterController controller)
			{
				if (_EffectiveController == controller)
					return;

				// Unsubscribe before replacing, so the old controller can no longer push its
				// Suggestions into this collection.
				if (_EffectiveController != null)
					_EffectiveController.PropertyChanged -= _EffectiveController_PropertyChanged;

				_EffectiveController = controller;
				SetEffectiveSuggestions(controller?.Suggestions);

				if (_EffectiveController != null)
					_EffectiveController.PropertyChanged += _EffectiveController_PropertyChanged;
			}

			void SetEffectiveSuggestions(IFilterSuggestionManager value)
			{
				if (_EffectiveSuggestions == value)
					return;

				if (_EffectiveSuggestions != null)
					_EffectiveSuggestions.PropertyChanged -= _EffectiveSuggestions_PropertyChanged;

				_EffectiveSuggestions = value;

				OnPropertyChanged(nameof(ShowComboBox));

				if (_EffectiveSuggestions != null)
					_EffectiveSuggestions.PropertyChanged += _EffectiveSuggestions_PropertyChanged;
			}

			void _EffectiveController_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
				case nameof(IFilterController.Suggestions):
					SetEffectiveSuggestions(_EffectiveController?.Suggestions);
					break;
				}
			}

			/// <summary>
			/// Any manager property change re-raises ShowComboBox so bindings re-read it, even when
			/// the manager itself has not changed.
			/// </summary>
			void _EffectiveSuggestions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				OnPropertyChanged(nameof(ShowComboBox));
			}

			IFilterController _EffectiveController;
			IFilterSuggestionManager _EffectiveSuggestions;
		}

		public Thickness TextBoxPadding
		{
			get { return TextBoxPaddingProperty.GetValue(this); }
			set { TextBoxPaddingProperty.SetValue(this, value); }
		}




		public static readonly TypedProperty<AutoFocusMode> AutoFocusModeProperty =
			DependencyPropertyFactory<AutoFocusMode>.RegisterFrameworkProperty<AdvancedFilterTextBox>("AutoFocusMode", Portable.AttachedProperties.AutoFocusMode.None, PropertyOptions.None);


		public AutoFocusMode AutoFocusMode
		{
			get { return AutoFocusModeProperty.GetValue(this); }
			set { AutoFocusModeProperty.SetValue(this, value); }
		}


		public static readonly TypedProperty<bool> ShowHintWhenFocusedProperty =
			DependencyPropertyFactory<bool>.RegisterFrameworkProperty<AdvancedFilterTextBox>("ShowHintWhenFocused", false, PropertyOptions.None);


		public bool ShowHintWhenFocused
		{
			get { return ShowHintWhenFocusedProperty.GetValue(this); }
			set { ShowHintWhenFocusedProperty.SetValue(this, value); }
		}

		#region IResizable

		/// <summary>
		/// Maps the interface member onto the element's own MinWidth.
		/// </summary>
		double IResizable.MinWidth => MinWidth;

		#endregion





		public void FocusOnTextBox()
		{
			txtBox.Focus();
		}

		void Clear_Click(object sender, RoutedEventArgs e)
		{
			var controller = Controller;
			if (controller != null)
				controller.TextFilter = null;
		}

		/// <summary>
		/// On Return, the controller acts first, then the last recorded filter is added with reason
		/// ReturnPressed. The key is not marked handled, and exceptions are swallowed.
		/// </summary>
		private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Return)
				{
					Controller?.OnEnterPressed();
					var manager = Controller?.Suggestions;
					if (manager != null && manager.SuggestedFilters != null && !string.IsNullOrEmpty(_LastKnownFilter))
					{
						manager.AddSuggestion(_LastKnownFilter, SuggestionAddReason.ReturnPressed);
					}
				}
			}
			catch
			{
			}
		}

		void RemoveFilter_Click(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext is taken as the suggestion string; any other data
			// context is ignored.
			string suggestion = (sender as FrameworkElement)?.DataContext as string;
			if (suggestion != null)
			{
				var manager = Controller?.Suggestions;
				if (manager != null && manager.SuggestedFilters != null)
					manager.RemoveSuggestion(suggestion);
			}
		}

		/// <summary>
		/// Records the controller's TextFilter rather than the box's own text, and restarts the age
		/// that FilterTimerTick compares to AutoAddTimeout.
		/// </summary>
		private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			_LastKnownFilter = Controller?.TextFilter;
			_LastKnownFilterTime = DateTime.Now;
		}

		string _LastKnownFilter;
		DateTime _LastKnownFilterTime;
		readonly DispatcherVisibilityTimer _FilterTimer;
	}
}
