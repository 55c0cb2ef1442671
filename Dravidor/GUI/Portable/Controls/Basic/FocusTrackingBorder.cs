/*
 * A Border subclass with an empty constructor and no added members.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
    using System.Windows.Controls;

	public class FocusTrackingBorder : Border
	{
		public FocusTrackingBorder()
		{
		}
	}
}
