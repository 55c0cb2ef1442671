using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class PopupBorder : UserControl
    {
	  /// <summary>
	  /// Whatever element is passed in becomes this control's Content as soon as the control is
	  /// constructed.
	  /// </summary>
	  public PopupBorder(FrameworkElement listBox)
	  {
		Content = listBox;
	  }
	}
}
