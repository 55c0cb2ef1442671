/*
 * Names two file dialog kinds, Open being the zero value, and Save.
 */
namespace Dravidor.GUI.Portable.Services
{
	public enum FileDialogType
	{
		Open,
		Save,
	}
}
