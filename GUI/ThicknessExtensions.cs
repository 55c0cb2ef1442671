/*
 * Extension sums of a Thickness's opposite sides: Thickness(1,2,3,4) gives a VerticalSum of 6 and
 * a HorizontalSum of 4.
 */
using System.Windows;
using System.Windows.Controls;


static internal class ThicknessExtensions
{
  static public double VerticalSum(this Thickness a1)
  {
    return a1.Top + a1.Bottom;
  }

  static public double HorizontalSum(this Thickness a1)
  {
    return a1.Left + a1.Right;
  }
}
