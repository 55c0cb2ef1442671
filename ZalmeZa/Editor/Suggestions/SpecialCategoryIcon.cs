/*
 * Lists icons for code suggestion categories, tagged with IconEnum under the group Editor/Code
 * Suggestions.
 */
using MeldeTia.Settings;

namespace ZalmeZa.Editor.Suggestions
{
	[IconEnum("Editor/Code Suggestions", 0)]
	public enum SpecialCategoryIcon
	{
		None,
		File,
		Folder,
		Bulb,
		Reference,
		Warning,
		Snippet,
		Package,
		Event,
		UpOrange,
		GreenLED,
		Filter,
		Lock,
		HardwareBreakpoint,
	}
}
