/*
 * A content control with an extra Header dependency property that holds a FrameworkElement and is
 * null by default. The Header accessor forwards to the typed HeaderProperty registered through
 * DependencyPropertyFactory.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class HeaderedPopupRoot : ContentControl
    {
        public FrameworkElement Header { get => HeaderProperty.GetValue(this); set => HeaderProperty.SetValue(this, value); }

        public static readonly TypedProperty<FrameworkElement> HeaderProperty = DependencyPropertyFactory<FrameworkElement>.RegisterFrameworkProperty<HeaderedPopupRoot>(nameof(Header), null, PropertyOptions.None);
    }
}
