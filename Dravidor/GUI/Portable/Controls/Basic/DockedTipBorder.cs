/*
 * A user control whose Foreground stops inheriting from its parent, through a metadata override
 * made in the static constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
  public class DockedTipBorder : UserControl
  {
    static DockedTipBorder()
    {
      ForegroundProperty.OverrideMetadata(typeof(DockedTipBorder), new FrameworkPropertyMetadata { Inherits = false });
    }
  }
}
