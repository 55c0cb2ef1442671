/*
 * A button that opens a ContextMenu or Popup, supplied through DropDown, below itself when its
 * inner ToggleButton becomes checked. It unchecks that toggle again when the drop-down closes.
 * ToggleButton_Checked records the toggle in _ToggleButton and makes it ignore clicks while the
 * drop-down is open. Both Closed handlers route to OnDropDownClosed, which restores the toggle. An
 * inner button either checks the toggle or raises InnerButtonClicked, depending on
 * InnerButtonShowsPopup. The mouse-over and mouse-down brushes are registered without metadata, so
 * they stay null until set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace Dravidor.GUI.WPF.Controls.Basic
{
    public partial class DropDownButton : UserControl
    {
        public DropDownButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Identifies the MouseOverForeground dependency property.
        /// </summary>
        public static readonly DependencyProperty MouseOverForegroundProperty =
            DependencyProperty.Register("MouseOverForeground", typeof(Brush), typeof(DropDownButton));

        /// <summary>
        /// Identifies the MouseOverBackground dependency property.
        /// </summary>
        public static readonly DependencyProperty MouseOverBackgroundProperty =
            DependencyProperty.Register("MouseOverBackground", typeof(Brush), typeof(DropDownButton));

        public static readonly DependencyProperty MouseOverBorderProperty =
            DependencyProperty.Register("MouseOverBorder", typeof(Brush), typeof(DropDownButton));

        public static readonly DependencyProperty MouseDownBackgroundProperty =
            DependencyProperty.Register("MouseDownBackground", typeof(Brush), typeof(DropDownButton));

        public Brush MouseOverBackground
        {
            get { return (Brush)GetValue(MouseOverBackgroundProperty); }
            set { SetValue(MouseOverBackgroundProperty, value); }
        }

        public Brush MouseOverForeground
        {
            get { return (Brush)GetValue(MouseOverForegroundProperty); }
            set { SetValue(MouseOverForegroundProperty, value); }
        }

        public Brush MouseOverBorder
        {
            get { return (Brush)GetValue(MouseOverBorderProperty); }
            set { SetValue(MouseOverBorderProperty, value); }
        }

        public Brush MouseDownBackground
        {
            get { return (Brush)GetValue(MouseDownBackgroundProperty); }
            set { SetValue(MouseDownBackgroundProperty, value); }
        }
        /// <summary>
        /// ToggleButton_Checked opens only a ContextMenu or a Popup; any other value opens nothing
        /// and the toggle stays checked.
        /// </summary>
        public object DropDown
        {
            get { return GetValue(DropDownProperty); }
            set { SetValue(DropDownProperty, value); }
        }

        public static readonly DependencyProperty DropDownProperty =
            DependencyProperty.Register("DropDown", typeof(object), typeof(DropDownButton), new UIPropertyMetadata(null));


        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Stored so that OnDropDownClosed can later uncheck the same toggle that opened the
            // drop-down.
            _ToggleButton = sender as ToggleButton;
            if (DropDown is ContextMenu)
            {
                var cm = (ContextMenu)DropDown;
                cm.PlacementTarget = this;
                cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                // Removing the handler before adding it keeps a single Closed handler, however
                // often the toggle is checked with the same menu.
                cm.Closed -= DropDown_Closed;
                cm.Closed += DropDown_Closed;
                // The toggle receives no clicks while the drop-down is open; OnDropDownClosed
                // turns hit testing back on.
                _ToggleButton.IsHitTestVisible = false;
                cm.IsOpen = true;
            }
            else if(DropDown is System.Windows.Controls.Primitives.Popup)
            {
                var pp = (System.Windows.Controls.Primitives.Popup)DropDown;
                pp.PlacementTarget = this;
                pp.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                // Popup.Closed is a plain EventHandler rather than the routed ContextMenu.Closed,
                // so it needs its own handler with the same effect.
                pp.Closed -= DropDownPopup_Closed;
                pp.Closed += DropDownPopup_Closed;
                _ToggleButton.IsHitTestVisible = false;
                pp.IsOpen = true;
            }
        }

        void DropDownPopup_Closed(object sender, EventArgs e)
        {
            OnDropDownClosed();
        }

        void DropDown_Closed(object sender, RoutedEventArgs e)
        {
            OnDropDownClosed();
        }

        /// <summary>
        /// Unchecks the toggle and restores hit testing so that it can be clicked to open the
        /// drop-down again. It does nothing if no toggle has been checked yet.
        /// </summary>
        void OnDropDownClosed()
        {
            var tb = _ToggleButton;
            if (tb != null)
            {
                tb.IsChecked = false;
                tb.IsHitTestVisible = true;
            }
        }
        ToggleButton _ToggleButton;

        /// <summary>
        /// Raised from OnInnerButtonClicked with this control as sender, and only when
        /// InnerButtonShowsPopup is false.
        /// </summary>
        public event RoutedEventHandler InnerButtonClicked;

        public bool InnerButtonShowsPopup
        {
            get { return (bool)GetValue(InnerButtonShowsPopupProperty); }
            set { SetValue(InnerButtonShowsPopupProperty, value); }
        }
        public bool InnerButtonEnabled
        {
            get { return (bool)GetValue(InnerButtonEnabledProperty); }
            set { SetValue(InnerButtonEnabledProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so it defaults to false, while InnerButtonEnabled defaults
        /// to true.
        /// </summary>
        public static readonly DependencyProperty InnerButtonShowsPopupProperty =
            DependencyProperty.Register("InnerButtonShowsPopup", typeof(bool), typeof(DropDownButton));
        public static readonly DependencyProperty InnerButtonEnabledProperty =
            DependencyProperty.Register("InnerButtonEnabled", typeof(bool), typeof(DropDownButton), new PropertyMetadata(true));

        private void OnInnerButtonClicked(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked on the ancestor toggle raises its Checked event, which is the same
            // path as clicking the toggle itself. If no ToggleButton is found among the logical
            // ancestors, the click does nothing.
            if(InnerButtonShowsPopup)
            {
                var p = VisualTreeExtensions.FindLogicalAncestor<ToggleButton>(sender as FrameworkElement);
                if(p != null)
                    p.IsChecked = true;
            }
            else
                InnerButtonClicked?.Invoke(this, e);
        }
    }
}
