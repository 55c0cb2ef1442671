/*
 * Names four kinds of setting text suggestion: variables, environment variables, files, folders.
 */
namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public enum SettingTextSuggestionType
	{
		Variable,
		EnvVariable,
		File,
		Folder
	}
}
