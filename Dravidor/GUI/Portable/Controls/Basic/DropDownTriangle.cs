/*
 * A Button subclass with an empty constructor and no added members.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    using System.Windows.Controls;

	public class DropDownTriangle : Button
	{
		public DropDownTriangle()
		{
		}
	}
}
