/*
 * ComboBoxLikeDropDown is a content control that acts like a combo box's drop-down without holding
 * items. Turning IsDropDownOpen on captures the mouse for the control's subtree and raises
 * DropDownOpened. Turning it off releases that capture and raises DropDownClosed. While captured,
 * a mouse press whose original source is the control itself, which includes presses outside its
 * subtree, closes the drop-down. It reports itself as never editable through IEditableMarker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.ComboBoxes;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
    public class ComboBoxLikeDropDown : ContentControl, IEditableMarker
    {
        /// <summary>
        /// Width limit and selection-box content are plain dependency properties exposed for
        /// templates and bindings; MaxPopupWidth defaults to NaN rather than a number.
        /// </summary>
        public static readonly TypedProperty<double> MaxPopupWidthProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<ComboBoxLikeDropDown>(nameof(MaxPopupWidth), double.NaN, PropertyOptions.None);
        public static readonly TypedProperty<bool> IsDropDownOpenProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<ComboBoxLikeDropDown>(nameof(IsDropDownOpen), false, PropertyOptions.Required);
        public static readonly TypedProperty<object> SelectionBoxContentProperty
            = DependencyPropertyFactory<object>.RegisterFrameworkProperty<ComboBoxLikeDropDown>(nameof(SelectionBoxContent), null, PropertyOptions.None);
        public static readonly TypedProperty<bool> SelectionBoxContentIsClickableProperty
            = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<ComboBoxLikeDropDown>(nameof(SelectionBoxContentIsClickable), false, PropertyOptions.None);

        public event EventHandler DropDownOpened;
        public event EventHandler DropDownClosed;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (IsDropDownOpenProperty.IsProperty(e.Property))
            {
                if (e.NewValue is bool b)
                {
                    if (b)
                    {
                        // With SubTree capture, elements inside the control still get their own
                        // mouse input, while presses elsewhere are delivered to this control.
                        Mouse.Capture(this, CaptureMode.SubTree);
                        DropDownOpened?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        // Releases capture only if this control still holds it, so capture taken
                        // by another element is left alone.
                        if (Mouse.Captured == this)
                            Mouse.Capture(null);
                        DropDownClosed?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Presses on child content keep the drop-down open because their original source is the
        /// child. Presses outside the subtree, or directly on the control's own surface, close it.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (Mouse.Captured == this)
            {
                if (e.OriginalSource == this)
                    IsDropDownOpen = false;
            }
        }

        public double MaxPopupWidth
        {
            get => MaxPopupWidthProperty.GetValue(this);
            set => MaxPopupWidthProperty.SetValue(this, value);
        }

        /// <summary>
        /// Always false; this control never offers text editing.
        /// </summary>
        public bool IsEditable => false;

        public bool IsDropDownOpen
        {
            get => IsDropDownOpenProperty.GetValue(this);
            set => IsDropDownOpenProperty.SetValue(this, value);
        }

        public object SelectionBoxContent
        {
            get => SelectionBoxContentProperty.GetValue(this);
            set => SelectionBoxContentProperty.SetValue(this, value);
        }

        public bool SelectionBoxContentIsClickable
        {
            get => SelectionBoxContentIsClickableProperty.GetValue(this);
            set => SelectionBoxContentIsClickableProperty.SetValue(this, value); 
        }
    }
}
