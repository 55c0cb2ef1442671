/*
 * A ToggleButton subclass with an empty constructor and no added members.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class ExpandButton : System.Windows.Controls.Primitives.ToggleButton
	{
		public ExpandButton()
		{
		}
	}
}
