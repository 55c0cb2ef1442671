/*
 * Names the image a common message box shows, with None as zero.
 */
namespace Dravidor.GUI.Portable.Dialogs
{
	public enum CommonMessageBoxImageType
	{
		None,
		Info,
		Question,
		Warning,
		Error,
		Hint
	}
}
