/*
 * Names a split button's action: none, showing a popup, or toggling checked.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
	public enum SplitButtonAction
	{
		None, ShowPopup, ToggleChecked
	}
}
