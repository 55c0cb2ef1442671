/*
 * A user control that shows a StatusMessage with a progress bar, an optional cancel button and a
 * details button. FixedProgressBarWidth is also pushed into the nested Controller, which turns it
 * into a first-column width and a bar alignment exposed as change-notifying properties. The
 * details click opens an error message box with the message's details through the owning app host,
 * and the cancel click is forwarded as CancelClicked. StatusGUITypeConverter decides whether the
 * icon part or the data part is visible from the message type and a boolean flag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.GUI.Portable.Controls.Status
{
	public partial class BasicStatusPresenter : UserControl
	{
		public static readonly TypedProperty<bool> ShowCancelButtonForStatusProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<BasicStatusPresenter>(nameof(ShowCancelButtonForStatus), false, PropertyOptions.None);
		public bool ShowCancelButtonForStatus
		{
			get => ShowCancelButtonForStatusProperty.GetValue(this);
			set => ShowCancelButtonForStatusProperty.SetValue(this, value);
		}
		public static readonly TypedProperty<StatusMessage> StatusProperty = DependencyPropertyFactory<StatusMessage>.RegisterFrameworkProperty<BasicStatusPresenter>(nameof(Status), null, PropertyOptions.None);
		public StatusMessage Status
		{
			get => StatusProperty.GetValue(this);
			set => StatusProperty.SetValue(this, value);
		}

		/// <summary>
		/// Default 200. NaN means no fixed width, which switches the first column to Auto and
		/// stretches the bar.
		/// </summary>
		public static readonly TypedProperty<double> FixedProgressBarWidthProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<BasicStatusPresenter>(nameof(FixedProgressBarWidth), 200.0, PropertyOptions.None);
		public double FixedProgressBarWidth
		{
			get => FixedProgressBarWidthProperty.GetValue(this);
			set => FixedProgressBarWidthProperty.SetValue(this, value);
		}

		public static readonly TypedProperty<double> MinimumProgressBarHeightProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<BasicStatusPresenter>(nameof(MinimumProgressBarHeight), 0.0, PropertyOptions.None);
		public double MinimumProgressBarHeight
		{
			get => MinimumProgressBarHeightProperty.GetValue(this);
			set => MinimumProgressBarHeightProperty.SetValue(this, value);
		}
		public static readonly TypedProperty<VerticalAlignment> VerticalProgressBarAlignmentProperty = DependencyPropertyFactory<VerticalAlignment>.RegisterFrameworkProperty<BasicStatusPresenter>(nameof(VerticalProgressBarAlignment), VerticalAlignment.Stretch, PropertyOptions.None);
		public VerticalAlignment VerticalProgressBarAlignment
		{
			get => VerticalProgressBarAlignmentProperty.GetValue(this);
			set => VerticalProgressBarAlignmentProperty.SetValue(this, value);
		}

		public BasicStatusPresenter()
		{
			InitializeComponent();
			// Applies the starting width once, since OnPropertyChanged only runs when a value
			// actually changes.
			Controller.ApplyProgressBarWidth(FixedProgressBarWidth);
		}
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// The controller is updated before the base handler runs.
			if (FixedProgressBarWidthProperty.IsProperty(e.Property))
				Controller.ApplyProgressBarWidth(FixedProgressBarWidth);
			base.OnPropertyChanged(e);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			GridLength _FirstColumnWidth = new GridLength(1, GridUnitType.Star);
			public GridLength FirstColumnWidth
			{
				get { return _FirstColumnWidth; }
				private set { _FirstColumnWidth = value; OnPropertyChanged(nameof(FirstColumnWidth)); }
			}

			System.Windows.HorizontalAlignment _HorizontalProgressBarAlignment;
			public HorizontalAlignment HorizontalProgressBarAlignment
			{
				get { return _HorizontalProgressBarAlignment; }
				private set { _HorizontalProgressBarAlignment = value; OnPropertyChanged(nameof(HorizontalProgressBarAlignment)); }
			}


			/// <summary>
			/// Any non-NaN width, including 200, gives a star first column and a left-aligned bar.
			/// NaN gives an Auto first column and a stretched bar; for example,
			/// FixedProgressBarWidth = NaN yields FirstColumnWidth Auto and alignment Stretch.
			/// </summary>
			internal void ApplyProgressBarWidth(double width)
			{
				if (!double.IsNaN(width))
				{
					FirstColumnWidth = new GridLength(1, GridUnitType.Star);
					HorizontalProgressBarAlignment = System.Windows.HorizontalAlignment.Left;
				}
				else
				{
					FirstColumnWidth = GridLength.Auto;
					HorizontalProgressBarAlignment = System.Windows.HorizontalAlignment.Stretch;
				}
			}
		}

		private void ShowDetails_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The clicked element's DataContext supplies the message. Nothing is shown if the
				// message has no details or no app host is found for this control.
				var pres = (sender as FrameworkElement)?.DataContext as StatusMessage;
				var details = pres?.Details;
				if (details == null)
					return;

				var owner = AppHost.FromElement(this, true);
				if (owner == null)
					return;

				MessageBoxRequest dlg = new MessageBoxRequest(pres.Text, CaretMotion.None, CommonMessageBoxImageType.Error, null)
				{
					ShowDetails = true
				};
				// The lambda ignores its argument and returns the captured details.
				dlg.SetDetails("show details", x => details);
				owner.Messages.Show(dlg, null);
			}
			catch (Exception ex)
			{
				// Exceptions are reported through AppHost instead of escaping the click handler.
				AppHost.ReportException(ex);
			}
		}

		public static readonly TypedProperty<TextWrapping> TextWrappingProperty = DependencyPropertyFactory<TextWrapping>.RegisterFrameworkProperty<BasicStatusPresenter>(nameof(TextWrapping), TextWrapping.NoWrap, PropertyOptions.None);
		public TextWrapping TextWrapping
		{
			get { return TextWrappingProperty.GetValue(this); }
			set { TextWrappingProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<bool> ShowProgressAsIconProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<BasicStatusPresenter>(nameof(ShowProgressAsIcon), false, PropertyOptions.None);
		public bool ShowProgressAsIcon
		{
			get { return ShowProgressAsIconProperty.GetValue(this); }
			set { ShowProgressAsIconProperty.SetValue(this, value); }
		}

		public event EventHandler CancelClicked;

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// Passes on the original sender and event args, unlike ItemizedProgressControl, which
			// sends itself.
			CancelClicked?.Invoke(sender, e);
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();
	}

	public class StatusGUITypeConverter : System.Windows.Data.IMultiValueConverter
	{
		public bool IsIconPart { get; set; }
		/// <summary>
		/// Expects exactly two values: the StatusMessage and a bool. Any other shape yields
		/// Collapsed.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool ok = false;
			if (values.Count() == 2 && values[0] is StatusMessage status)
			{
				if (values[1] is bool v)
				{
					// For a Checkmark message with the flag false, the icon part is Collapsed and
					// the data part Visible. With the flag true it is the reverse. Any other
					// message type shows the icon part and collapses the data part.
					bool iconVisible = status.MessageType == StatusReportType.Checkmark;
					if (IsIconPart)
						ok = !iconVisible || v;     //Either no icon or always show
					else
						ok = iconVisible && !v;    //Only show data when the icon is hidden
				}
			}
			return ok ? Visibility.Visible : Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			// One-way only; converting back is not supported.
			throw new NotSupportedException();
		}
	}
}
