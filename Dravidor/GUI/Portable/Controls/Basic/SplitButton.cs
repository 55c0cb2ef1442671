/*
 * A button split into a primary part and a drop-down part, told apart by where the mouse is
 * released relative to a splitter shape stored when that shape loads. A press followed by a
 * release raises Click for the primary part and then runs that part's SplitButtonAction, either
 * toggling IsChecked or opening the drop-down. The drop-down can be a SplitButtonOptionList shown
 * as a list box, a ContextMenu, or any other UIElement hosted in a popup. IsDropDownOpen tracks
 * the open state in both directions: setting it opens or closes the drop-down, and the control
 * also sets it itself when a drop-down opens or closes. A counter keeps those internal writes from
 * looping back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public partial class SplitButton : ContentControl
	{
		/// <summary>
		/// All of these default to false, except ButtonPartOpacity at 1.0 and the object and
		/// template properties at null. IsChecked and IsDropDownOpen are the two registered with
		/// PropertyOptions.Required.
		/// </summary>
		public static readonly TypedProperty<bool> IsCheckedProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<SplitButton>("IsChecked", false, PropertyOptions.Required);
		public static readonly TypedProperty<bool> IsPressedProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<SplitButton>("IsPressed", false, PropertyOptions.None);
		public static readonly TypedProperty<object> DropDownProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<SplitButton>("DropDown", null, PropertyOptions.None);
		public static readonly TypedProperty<bool> IsDropDownOpenProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<SplitButton>("IsDropDownOpen", false, PropertyOptions.Required);
		public static readonly TypedProperty<DataTemplate> SingleOptionTemplateProperty = DependencyPropertyFactory<DataTemplate>.RegisterFrameworkProperty<SplitButton>("SingleOptionTemplate", null, PropertyOptions.None);
		public static readonly TypedProperty<bool> AlwaysShowBorderProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<SplitButton>("AlwaysShowBorder", false, PropertyOptions.None);
		public static readonly TypedProperty<double> ButtonPartOpacityProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<SplitButton>("ButtonPartOpacity", 1.0, PropertyOptions.None);
		
		public bool IsChecked
		{
			get { return IsCheckedProperty.GetValue(this); }
			set { IsCheckedProperty.SetValue(this, value); }
		}

		public bool IsPressed
		{
			get { return IsPressedProperty.GetValue(this); }
			set { IsPressedProperty.SetValue(this, value); }
		}

		/// <summary>
		/// PrimaryClickAction holds the enum's default value unless it is set, while the drop-down
		/// part opens the popup by default.
		/// </summary>
		public SplitButtonAction PrimaryClickAction { get; set; }
		public SplitButtonAction DropDownClickAction { get; set; } = SplitButtonAction.ShowPopup;
		/// <summary>
		/// Click fires only for primary-part clicks. Handlers may change ClickAction on the
		/// arguments before that action is carried out.
		/// </summary>
		public event EventHandler<SplitButtonClickEventArgs> Click;
		public event EventHandler<DropDownOpeningEventArgs> DropDownOpening;
		public event EventHandler DropDownClosed;
		public object DropDown
		{
			get { return DropDownProperty.GetValue(this); }
			set { DropDownProperty.SetValue(this, value); }
		}

		public bool IsDropDownOpen
		{
			get { return IsDropDownOpenProperty.GetValue(this); }
			set { IsDropDownOpenProperty.SetValue(this, value); }
		}

		public DataTemplate SingleOptionTemplate
		{
			get { return SingleOptionTemplateProperty.GetValue(this); }
			set { SingleOptionTemplateProperty.SetValue(this, value); }
		}

		public bool AlwaysShowBorder
		{
			get { return AlwaysShowBorderProperty.GetValue(this); }
			set { AlwaysShowBorderProperty.SetValue(this, value); }
		}

		public double ButtonPartOpacity
		{
			get { return ButtonPartOpacityProperty.GetValue(this); }
			set { ButtonPartOpacityProperty.SetValue(this, value); }
		}

		public SplitButton()
		{
			InitializeComponent();
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			// IsPressed records that the press began on this control, so the release that follows
			// counts as a click.
			IsPressed = true;
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			// A release without a preceding press on this control is ignored. Until a splitter has
			// been stored, every click counts as primary; after that, a release at a positive X
			// relative to the splitter is a drop-down click.
			if (IsPressed)
			{
				IsPressed = false;
				HandleClick(_Splitter != null && e.GetPosition(_Splitter).X > 0);
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only outside writes act here. While the control itself is opening or closing a
			// drop-down, the counter is above zero and the change is ignored.
			if (IsDropDownOpenProperty.IsProperty(e.Property) && _ProcessingDropDownEvent == 0)
			{
				if (e.NewValue is bool isOpen)
				{
					if (isOpen)
						ShowDropDown();
					else
						CloseDropDown();
				}
			}
		}

		/// <summary>
		/// Set by Splitter_Loaded, and null until that handler runs.
		/// </summary>
		private Shape _Splitter;

		/// <summary>
		/// When true, the border that wraps a non-option drop-down gets zero padding.
		/// </summary>
		public bool TrimPopupPadding { get; set; }

		/// <summary>
		/// Holds the ContextMenu or Popup most recently opened, and is cleared when that same one
		/// closes, so CloseDropDown can shut it.
		/// </summary>
		object _LastKnownPopup;
		int _ProcessingDropDownEvent; //Prevents reentrancy caused by IsDropDownOpen setter

		private void HandleClick(bool isDropDownClick)
		{
			// The action is chosen from the part that was clicked and stored in the arguments.
			// Whatever value is read back after Click is what runs, including any change a handler
			// made. Actions other than ToggleChecked and ShowPopup do nothing here.
			var args = new SplitButtonClickEventArgs(isDropDownClick, isDropDownClick ? DropDownClickAction : PrimaryClickAction);
			if(!args.IsDropDownClick)
				Click?.Invoke(this, args);
			if (args.ClickAction == SplitButtonAction.ToggleChecked)
				IsChecked = !IsChecked;
			else if (args.ClickAction == SplitButtonAction.ShowPopup)
				ShowDropDown();
		}

		private void CloseDropDown()
		{
			if (_LastKnownPopup is Popup existingPopup && existingPopup.IsOpen)
				existingPopup.IsOpen = false;
		}
		private void ShowDropDown()
		{
			// Any drop-down still open is closed first, before a new one is built.
			CloseDropDown();

			try
			{
				// The counter stays raised for the whole method, so the IsDropDownOpen writes
				// below do not call back into ShowDropDown.
				_ProcessingDropDownEvent++;
				var dropDown = DropDown;

				bool shouldWrap = false;
				// An option list becomes a new SplitButtonOptionListBox on each opening and goes
				// into the popup unwrapped. Any other UIElement is later wrapped in a
				// ContentControl inside a Border.
				if (dropDown is SplitButtonOptionList simpleList)
					dropDown = new SplitButtonOptionListBox(this, simpleList);
				else
					shouldWrap = true;

				// A ContextMenu opens on its own, placed below the button, and is not put into a
				// Popup.
				if (dropDown is ContextMenu contextMenu)
				{
					contextMenu.PlacementTarget = this;
					contextMenu.Placement = PlacementMode.Bottom;
					contextMenu.Closed += (s, ee) =>
					{
						if (_LastKnownPopup == contextMenu)
							_LastKnownPopup = null;
						OnDropDownClosed();
					};
					// Handlers receive the ContextMenu or Popup about to open, not the DropDown
					// value itself.
					DropDownOpening?.Invoke(this, new DropDownOpeningEventArgs(contextMenu));
					IsDropDownOpen = true;
					contextMenu.IsOpen = true;
					_LastKnownPopup = contextMenu;
				}
				else if (dropDown is UIElement elt)
				{
					// Any other UIElement goes into a new Popup built for this opening. A DropDown
					// that is neither a ContextMenu nor a UIElement opens nothing.
					Popup mainPopup;
					ContentControl wrapper = null;
					if (shouldWrap)
					{
						wrapper = new ContentControl { Content = elt };
						var border = new Border { Child = wrapper };
						mainPopup = new Popup { Child = border };
						if (TrimPopupPadding)
							border.Padding = new Thickness(0, 0, 0, 0);
					}
					else
						mainPopup = new Popup { Child = elt };

					mainPopup.PlacementTarget = this;
					// With StaysOpen false, a click outside closes the popup, which then runs the
					// Closed handler.
					mainPopup.StaysOpen = false;
					mainPopup.PopupAnimation = PopupAnimation.Slide;
					mainPopup.Closed += (s, ee) =>
					{
						if (_LastKnownPopup == mainPopup)
							_LastKnownPopup = null;
						// Detaching the content lets the same DropDown element be placed in a new
						// popup next time, since a WPF element can have only one parent.
						mainPopup.Child = null;
						if (wrapper != null)
							wrapper.Content = null;
						OnDropDownClosed();
					};
					DropDownOpening?.Invoke(this, new DropDownOpeningEventArgs(mainPopup));
					// IsDropDownOpen is set before the popup opens. Because the counter is raised,
					// this write does not re-enter ShowDropDown.
					IsDropDownOpen = true;
					mainPopup.IsOpen = true;
					_LastKnownPopup = mainPopup;
				}
			}
			finally
			{
				_ProcessingDropDownEvent--;
			}
		}

		private void OnDropDownClosed()
		{
			try
			{
				_ProcessingDropDownEvent++;
				// The raised counter keeps this write from calling CloseDropDown on a drop-down
				// that is already closed.
				IsDropDownOpen = false;
				DropDownClosed?.Invoke(this, EventArgs.Empty);
			}
			finally
			{
				_ProcessingDropDownEvent--;
			}
		}

		/// <summary>
		/// Handler for the splitter shape's Loaded event. It keeps the shape so mouse releases can
		/// be measured against it.
		/// </summary>
		private void Splitter_Loaded(object sender, RoutedEventArgs e)
		{
			_Splitter = sender as Shape;
		}

		internal void HandleOptionClick(SplitButtonOption option)
		{
			// The counter is zero here, so this write goes through OnPropertyChanged and closes
			// the open popup before the option's own Click handlers run.
			IsDropDownOpen = false;
			option.RaiseClickEvent();
		}
	}
}

/// <summary>
/// ClickAction is settable so Click handlers can replace the action HandleClick chose.
/// </summary>
public class SplitButtonClickEventArgs : EventArgs
{
	public readonly bool IsDropDownClick;
	public Dravidor.GUI.Portable.Controls.Basic.SplitButtonAction ClickAction { get; set; }

	public SplitButtonClickEventArgs(bool isDropDownClick, Dravidor.GUI.Portable.Controls.Basic.SplitButtonAction action)
	{
		IsDropDownClick = isDropDownClick;
		ClickAction = action;
	}
}

public class DropDownOpeningEventArgs : EventArgs
{
	/// <summary>
	/// The ContextMenu or Popup that is about to open.
	/// </summary>
	public readonly object DropDownElement;

	public DropDownOpeningEventArgs(object dropDownElement)
	{
		DropDownElement = dropDownElement;
	}
}
