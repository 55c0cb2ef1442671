/*
 * A user control that carries two framework dependency properties registered through
 * DependencyPropertyFactory: Role, which defaults to BorderRole.None, and Flag, which defaults to
 * false. The property accessors only forward to the typed property objects.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
  public class BorderWithRole : UserControl
  {
    public BorderRole Role { get => RoleProperty.GetValue(this); set => RoleProperty.SetValue(this, value); }

    public bool Flag { get => FlagProperty.GetValue(this); set => FlagProperty.SetValue(this, value); }

    public static readonly TypedProperty<BorderRole> RoleProperty = DependencyPropertyFactory<BorderRole>.RegisterFrameworkProperty<BorderWithRole>(nameof(Role), BorderRole.None, PropertyOptions.None);
    public static readonly TypedProperty<bool> FlagProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<BorderWithRole>(nameof(Flag), false, PropertyOptions.None);
  }
}
