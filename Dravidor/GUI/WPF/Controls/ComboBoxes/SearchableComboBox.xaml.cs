/*
 * Wraps the inner combo box cbItems so that, while its dropdown is open, it lists only the items
 * that pass a text filter, and otherwise shows the full item source. Matching is left to the
 * FilterItem event: each item is offered with the current filter text and counts only if a handler
 * sets Match, so with no handler the filtered list is empty. The nested controller keeps
 * FilteredItems in step with ItemsSource and the filter text, and it is reached through the filter
 * TextBox's DataContext. Selection changes made while the dropdown is open are not raised; on
 * close, one SelectionChanged is raised if the selection differs from the one saved at open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Controls.Basic;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	/// <summary>
	/// Interaction logic for SearchableComboBox.xaml
	/// </summary>
	public partial class SearchableComboBox : UserControl
	{
		public class ControllerImpl
		{
			IEnumerable _AllItems;
			public IEnumerable AllItems
			{
				get { return _AllItems; }
				// Unhooks the previous collection before hooking the new one, so a replaced source
				// stops feeding this filter; the list is then rebuilt from scratch.
				set
				{
					if (_AllItems is INotifyCollectionChanged) (_AllItems as INotifyCollectionChanged).CollectionChanged -= Controller_CollectionChanged;
					_AllItems = value;
					if (value is INotifyCollectionChanged) (value as INotifyCollectionChanged).CollectionChanged += Controller_CollectionChanged;
					ApplyFilter();
				}
			}

			/// <summary>
			/// Plain additions are filtered and appended one by one, so inserted items land at the
			/// end of FilteredItems whatever their index in the source; removals, replacements,
			/// moves and resets fall through to a full rebuild.
			/// </summary>
			void Controller_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				//Processing insertions separately to avoid performance degradation in the default WPF control
				if (e.Action == NotifyCollectionChangedAction.Add && e.OldItems == null && e.NewItems != null)
				{
					foreach (var item in e.NewItems)
						if (_Owner.FilterMatches(item, _Filter))
							FilteredItems.Add(item);
				}
				else
					ApplyFilter();
			}

			string _Filter;
			public string Filter
			{
				get { return _Filter; }
				// Any assignment rebuilds FilteredItems, even when the text is unchanged.
				set
				{
					_Filter = value;
					ApplyFilter();
				}
			}
			void ApplyFilter()
			{
				FilteredItems.Clear();
				foreach (var item in _AllItems.EnsureNotNull())
					if (_Owner.FilterMatches(item, _Filter))
						FilteredItems.Add(item);
			}

			/// <summary>
			/// One instance lives as long as the controller, so cbItems can stay bound to it while
			/// it is cleared and refilled.
			/// </summary>
			public ObservableCollection<object> FilteredItems { get; } = new ObservableCollection<object>();

			SearchableComboBox _Owner;
			public ControllerImpl(SearchableComboBox owner)
			{
				_Owner = owner;
			}
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// Match starts false, so an item is excluded unless a FilterItem handler sets it; with
		/// several handlers the last one to write wins.
		/// </summary>
		bool FilterMatches(object item, string filter)
		{
			FilterItemEventArgs args = new FilterItemEventArgs { Filter = filter, Item = item, Match = false };
			FilterItem?.Invoke(this, args);
			return args.Match;
		}

		public class FilterItemEventArgs : EventArgs
		{
			public object Item;
			public string Filter;
			public bool Match;
		}

		public event EventHandler<FilterItemEventArgs> FilterItem;

		public SearchableComboBox()
		{
			InitializeComponent();
			Controller = new ControllerImpl(this);
		}

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		object _SelectionBeforeDropDown;   //Needed to fix WPF's own behavior that changes the selected item and then the filter if you select an item from the dropdown list 
		bool _DropDownOpen;

		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(SearchableComboBox));
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ItemsSourceProperty)
			{
				// After the source is replaced, the close handler puts the full list back into
				// cbItems and resets the dropdown state. The saved selection is null at this
				// point, so if cbItems has a selection, SelectionChanged is raised with null
				// sender and arguments.
				Controller.AllItems = (IEnumerable)e.NewValue;
				ComboBoxWithMargins_DropDownClosed(null, null);
			}
		}

		public DataTemplate ItemTemplate
		{
			get { return (DataTemplate)GetValue(ItemTemplateProperty); }
			set { SetValue(ItemTemplateProperty, value); }
		}
		public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(SearchableComboBox));

		public DataTemplateSelector ItemTemplateSelector
		{
			get { return cbItems.ItemTemplateSelector; }
			set { cbItems.ItemTemplateSelector = value; }
		}
		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(SearchableComboBox), new FrameworkPropertyMetadata
		{
			BindsTwoWayByDefault = true,
			DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
		});

		public bool IsDropDownOpen
		{
			get { return (bool)GetValue(IsDropDownOpenProperty); }
			set { SetValue(IsDropDownOpenProperty, value); }
		}
		public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(SearchableComboBox), new FrameworkPropertyMetadata
		{
			BindsTwoWayByDefault = true,
			DefaultValue = false,
			DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
		});

		void ComboBoxWithMargins_DropDownOpened(object sender, EventArgs e)
		{
			// The selection is saved before the source swap so the close handler can detect the
			// net change; _DropDownOpen holds back SelectionChanged until then.
			_SelectionBeforeDropDown = cbItems.SelectedItem;
			_DropDownOpen = true;
			cbItems.ItemsSource = Controller.FilteredItems;
			var el = cbItems.PopupHeader;

			//Tentative workaround for [WPF88] WPF Combobox captures mouse when its dropdown is opened 
			var owner = (el?.Parent as Control)?.Parent;
			if (owner != null)
				FocusManager.SetFocusedElement(owner, el);
		}
		void ComboBoxWithMargins_DropDownClosed(object sender, EventArgs e)
		{
			// The full source is restored while _DropDownOpen is still true, so selection changes
			// caused by the swap are not forwarded. Only then is the flag cleared, and the
			// comparison raises one event for the net change, with null arguments.
			cbItems.ItemsSource = Controller.AllItems;
			_DropDownOpen = false;
			if(cbItems.SelectedItem != _SelectionBeforeDropDown)
				cbItems_SelectionChanged(sender, null);

			_SelectionBeforeDropDown = null;
		}

		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
		/// <summary>
		/// Forwards cbItems' own selection events only while the dropdown is closed; the close
		/// handler and the ItemsSource change also call this with null arguments.
		/// </summary>
		private void cbItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if(!_DropDownOpen)
				SelectionChanged?.Invoke(sender, e);
		}

		public FrameworkElement PopupFooter
		{
			get { return cbItems.PopupFooter; }
			set { cbItems.PopupFooter = value; }
		}

		public DataTemplate ItemSuffixTemplate
		{
			get { return cbItems.ItemSuffixTemplate; }
			set { cbItems.ItemSuffixTemplate = value; }

		}

		public bool LimitPopupWidth
		{
			get { return cbItems.LimitPopupWidth; }
			set { cbItems.LimitPopupWidth = value; }
		}

		/// <summary>
		/// Handlers are attached straight to cbItems, so they receive cbItems as the sender.
		/// </summary>
		public event EventHandler DropDownOpened
		{
			add { cbItems.DropDownOpened += value; }
			remove { cbItems.DropDownOpened -= value; }
		}

		public void SetAutomationID(string id)
		{
			AutomationProperties.SetAutomationId(this, id);
		}

		/// <summary>
		/// Points the filter text box at the controller, so bindings on it resolve against
		/// ControllerImpl rather than the inherited data context.
		/// </summary>
		private void FixFilterDataContext(object sender, RoutedEventArgs e)
		{
			(sender as TextBox).DataContext = Controller;
		}
	}
}
