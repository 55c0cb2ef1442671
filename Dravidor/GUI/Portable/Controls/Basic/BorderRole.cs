/*
 * Names the roles a border can take, with None as zero value.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
	public enum BorderRole
	{
		None,
		BottomBar,
		HighlightableElement,
		IndentedContents,
		SideBar,
		ThemedOverlay,
	}
}
